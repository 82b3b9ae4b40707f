/*
 * Carries a trial balance with one item per row and derives its column totals and a balanced flag
 * from those items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaaS.Application.DTOs;

public class TrialBalanceReportDto
{
    public string TenantName { get; set; } = string.Empty;
    public string? BranchName { get; set; }
    public DateTime AsOfDate { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    
    public List<TrialBalanceItemDto> Items { get; set; } = new List<TrialBalanceItemDto>();
    
    /// <summary>
    /// Each total sums Items again on every read. An empty list gives 0.
    /// </summary>
    public decimal TotalOpeningDebit => Items.Sum(x => x.OpeningDebit);
    public decimal TotalOpeningCredit => Items.Sum(x => x.OpeningCredit);
    
    public decimal TotalPeriodDebit => Items.Sum(x => x.PeriodDebit);
    public decimal TotalPeriodCredit => Items.Sum(x => x.PeriodCredit);
    
    public decimal TotalClosingDebit => Items.Sum(x => x.ClosingDebit);
    public decimal TotalClosingCredit => Items.Sum(x => x.ClosingCredit);
    
    /// <summary>
    /// Closing totals within 0.0001 count as balanced, so a debit of 100.00005 against a credit of
    /// 100 passes.
    /// </summary>
    public bool IsBalanced => Math.Abs(TotalClosingDebit - TotalClosingCredit) < 0.0001m;
}
