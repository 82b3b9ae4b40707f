/*
 * Read-only queries behind the dashboard cards and financial reports: trial balance, general
 * ledger, profit and loss, balance sheet, and customer and vendor aging. Every method takes an
 * optional branchId defaulting to null. Point-in-time reports take asOfDate, while the ledger and
 * profit and loss take a fromDate/toDate range.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SaaS.Application.DTOs;

namespace SaaS.Application.Interfaces
{
    public interface IReportingService
    {
        // Metrics row summaries for home dashboard cards
        Task<DashboardMetricsDto> GetDashboardMetricsAsync(int? branchId = null, CancellationToken cancellationToken = default);

        // Financial Reports
        Task<TrialBalanceReportDto> GetTrialBalanceReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Scoped to one account by its integer id rather than a public Guid, over the given date
        /// range.
        /// </summary>
        Task<GeneralLedgerReportDto> GetGeneralLedgerReportAsync(int accountId, DateTime fromDate, DateTime toDate, int? branchId = null, CancellationToken cancellationToken = default);
        Task<ProfitAndLossReportDto> GetProfitAndLossReportAsync(DateTime fromDate, DateTime toDate, int? branchId = null, CancellationToken cancellationToken = default);
        Task<BalanceSheetReportDto> GetBalanceSheetReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default);

        // Subledger Receivable & Payable Aging tabulations
        Task<List<AgingBucketDto>> GetCustomerAgingReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// Like the customer version above, returns a list of aging bucket DTOs rather than a
        /// single report object.
        /// </summary>
        Task<List<AgingBucketDto>> GetVendorAgingReportAsync(DateTime asOfDate, int? branchId = null, CancellationToken cancellationToken = default);
    }
}
