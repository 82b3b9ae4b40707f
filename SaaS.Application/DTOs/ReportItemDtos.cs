/*
 * Shapes single rows for the trial balance, general ledger, financial statements, receivable and
 * payable aging, and the dashboard customer list. Each class is one report line and holds no
 * logic.
 */
using SaaS.Domain.Enums;

namespace SaaS.Application.DTOs;

public class TrialBalanceItemDto
{
    public int AccountId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public AccountType AccountType { get; set; }
    public AccountCategory AccountCategory { get; set; }
    /// <summary>
    /// Opening, period and closing figures each keep debit and credit in separate columns rather
    /// than as one signed balance.
    /// </summary>
    public decimal OpeningDebit { get; set; }
    public decimal OpeningCredit { get; set; }
    public decimal PeriodDebit { get; set; }
    public decimal PeriodCredit { get; set; }
    public decimal ClosingDebit { get; set; }
    public decimal ClosingCredit { get; set; }
}

public class GeneralLedgerItemDto
{
    public DateTime EntryDate { get; set; }
    public DateTime PostingDate { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public VoucherType VoucherType { get; set; }
    public string? ReferenceNo { get; set; }
    public string? Narration { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    /// <summary>
    /// A running figure per row, so its value depends on the rows before it and on their order.
    /// </summary>
    public decimal RunningBalance { get; set; }
}

public class FinancialStatementItemDto
{
    public string GroupName { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public decimal Amount { get; set; }
}

public class AgingBucketDto
{
    /// <summary>
    /// Partner fields are not tied to Customer or Vendor, so the same bucket row fits either side.
    /// </summary>
    public int PartnerId { get; set; }
    public string PartnerCode { get; set; } = string.Empty;
    public string PartnerName { get; set; } = string.Empty;
    public decimal Current { get; set; }
    public decimal Days1To30 { get; set; }
    public decimal Days31To60 { get; set; }
    public decimal Days61To90 { get; set; }
    public decimal DaysOver90 { get; set; }
}

public class DashboardCustomerSummaryDto
{
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public decimal BalanceDue { get; set; }
    /// <summary>
    /// A free-text string here, not the InvoiceStatus enum.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}
