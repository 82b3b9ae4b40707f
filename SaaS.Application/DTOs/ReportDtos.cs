/*
 * Carries the data for ledger, profit-and-loss, balance-sheet and dashboard reports, plus the
 * input for creating sales invoices and customer receipts. The report types hold line lists filled
 * by callers. Their totals are read-only properties recomputed from those lists on every read, so
 * changing a list changes every total built on it. Balances that are not derived, such as the
 * ledger's opening and closing balances and the dashboard figures, must be set directly.
 */
using System;
using System.Collections.Generic;
using SaaS.Domain.Enums;

namespace SaaS.Application.DTOs
{
    public class GeneralLedgerReportDto
    {
        public int AccountId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        public decimal OpeningBalance { get; set; }
        public List<GeneralLedgerItemDto> Entries { get; set; } = new();
        /// <summary>
        /// Recomputed from Entries on each read, so an empty list gives zero. ClosingBalance is not
        /// derived from these totals and has to be set by whatever fills the report.
        /// </summary>
        public decimal TotalDebit => Entries.Sum(x => x.DebitAmount);
        public decimal TotalCredit => Entries.Sum(x => x.CreditAmount);
        public decimal ClosingBalance { get; set; }
    }

    public class ProfitAndLossReportDto
    {
        public string TenantName { get; set; } = string.Empty;
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }

        public List<FinancialStatementItemDto> OperatingRevenues { get; set; } = new();
        public decimal TotalRevenue => OperatingRevenues.Sum(x => x.Amount);

        public List<FinancialStatementItemDto> CostOfSales { get; set; } = new();
        public decimal TotalCostOfSales => CostOfSales.Sum(x => x.Amount);

        /// <summary>
        /// The derived figures build on each other: revenue 1000 and cost of sales 400 give gross
        /// profit 600, and operating expenses of 250 then leave operating income 350.
        /// </summary>
        public decimal GrossProfit => TotalRevenue - TotalCostOfSales;

        public List<FinancialStatementItemDto> OperatingExpenses { get; set; } = new();
        public decimal TotalOperatingExpenses => OperatingExpenses.Sum(x => x.Amount);

        public decimal OperatingIncome => GrossProfit - TotalOperatingExpenses;

        public List<FinancialStatementItemDto> OtherIncomeAndExpenses { get; set; } = new();
        /// <summary>
        /// Other items are added rather than subtracted, so an expense here must carry a negative
        /// Amount: operating income 350 with one item of -50 gives net income 300. Cost of sales
        /// and operating expenses are subtracted, so they are expected as positive amounts.
        /// </summary>
        public decimal NetIncome => OperatingIncome + OtherIncomeAndExpenses.Sum(x => x.Amount);
    }

    public class BalanceSheetReportDto
    {
        public string TenantName { get; set; } = string.Empty;
        public DateTime AsOfDate { get; set; }

        public List<FinancialStatementItemDto> CurrentAssets { get; set; } = new();
        public decimal TotalCurrentAssets => CurrentAssets.Sum(x => x.Amount);

        public List<FinancialStatementItemDto> NonCurrentAssets { get; set; } = new();
        public decimal TotalNonCurrentAssets => NonCurrentAssets.Sum(x => x.Amount);

        public decimal TotalAssets => TotalCurrentAssets + TotalNonCurrentAssets;

        public List<FinancialStatementItemDto> CurrentLiabilities { get; set; } = new();
        public decimal TotalCurrentLiabilities => CurrentLiabilities.Sum(x => x.Amount);

        public List<FinancialStatementItemDto> NonCurrentLiabilities { get; set; } = new();
        public decimal TotalNonCurrentLiabilities => NonCurrentLiabilities.Sum(x => x.Amount);

        public decimal TotalLiabilities => TotalCurrentLiabilities + TotalNonCurrentLiabilities;

        public List<FinancialStatementItemDto> Equity { get; set; } = new();
        public decimal TotalEquity => Equity.Sum(x => x.Amount);

        public decimal TotalLiabilitiesAndEquity => TotalLiabilities + TotalEquity;

        /// <summary>
        /// Compares assets with liabilities plus equity within a tolerance of 0.0001. Assets of
        /// 5000 against liabilities of 3000 and equity of 2000 count as balanced, while any gap of
        /// 0.0001 or more does not.
        /// </summary>
        public bool IsBalanced => Math.Abs(TotalAssets - TotalLiabilitiesAndEquity) < 0.0001m;
    }

    public class DashboardLowStockDto
    {
        public string Sku { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Unit { get; set; } = "Units";
        public decimal CurrentStock { get; set; }
        public decimal ReorderLevel { get; set; }
        /// <summary>
        /// The tests run in order, so zero or negative stock is out of stock before the reorder
        /// check runs. Stock 0 with a reorder level of 10 is out of stock, stock 5 with a level of
        /// 5 is low stock, and stock 6 is in stock.
        /// </summary>
        public string StockStatus => CurrentStock <= 0 ? "🔴 Out of Stock" : CurrentStock <= ReorderLevel ? "⚠\uFE0F Low Stock" : "🟢 In Stock";
    }

    public class DashboardMetricsDto
    {
        /// <summary>
        /// These are plain values with no derivation. MonthNetProfit is not computed from
        /// MonthRevenue and MonthExpense, so the code that fills this DTO must keep them
        /// consistent.
        /// </summary>
        public decimal CashInHand { get; set; }
        public decimal BankBalance { get; set; }
        public decimal TotalReceivables { get; set; }
        public decimal TotalPayables { get; set; }
        public decimal InventoryValuation { get; set; }

        public decimal MonthRevenue { get; set; }
        public decimal MonthExpense { get; set; }
        public decimal MonthNetProfit { get; set; }

        public int DraftVouchersCount { get; set; }
        public int PendingApprovalsCount { get; set; }
        public int LowStockItemsCount { get; set; }

        public List<RecentVoucherSummaryDto> RecentVouchers { get; set; } = new();
        public List<DashboardCustomerSummaryDto> TopCustomers { get; set; } = new();
        public List<DashboardLowStockDto> LowStockItems { get; set; } = new();
    }

    public class RecentVoucherSummaryDto
    {
        public Guid PublicId { get; set; }
        public VoucherType VoucherType { get; set; }
        public string VoucherNumber { get; set; } = string.Empty;
        public DateTime VoucherDate { get; set; }
        public decimal Amount { get; set; }
        public VoucherStatus Status { get; set; }
    }
}

namespace SaaS.Application.DTOs
{
    public class CreateSalesInvoiceDto
    {
        public int CustomerId { get; set; }
        public int? WarehouseId { get; set; }
        public DateTime InvoiceDate { get; set; }
        public DateTime DueDate { get; set; }
        public string? CurrencyCode { get; set; }
        /// <summary>
        /// It has no initializer, so it stays zero unless the caller sets it. CurrencyCode may
        /// likewise be left null.
        /// </summary>
        public decimal ExchangeRate { get; set; }
        public string? CustomerReference { get; set; }
        public string? Notes { get; set; }
        public string? TermsAndConditions { get; set; }
        public List<CreateSalesInvoiceLineDto> Lines { get; set; } = new();
    }

    // =========================================================================
    // CUSTOMER RECEIPT DTOS
    // =========================================================================

    public class CreateCustomerReceiptDto
    {
        public int CustomerId { get; set; }
        public int BankCashAccountId { get; set; }
        /// <summary>
        /// Defaults to the local date at the moment the DTO is constructed, and PaymentMethod
        /// defaults to bank transfer, so a caller that sets neither gets those values.
        /// </summary>
        public DateTime ReceiptDate { get; set; } = DateTime.Now.Date;
        public SaaS.Domain.Enums.PaymentMethod PaymentMethod { get; set; } = SaaS.Domain.Enums.PaymentMethod.BankTransfer;
        public decimal TotalAmount { get; set; }
        public string? ReferenceNo { get; set; }
        public string? ChequeNumber { get; set; }
        public DateTime? ChequeDate { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// Each item names one sales invoice and the part of the receipt applied to it. TotalAmount
        /// is a separate field and is not computed from these amounts.
        /// </summary>
        public List<ReceiptAllocationItemDto> Allocations { get; set; } = new();
    }

    public class ReceiptAllocationItemDto
    {
        public int SalesInvoiceId { get; set; }
        public decimal Amount { get; set; }
    }
}
