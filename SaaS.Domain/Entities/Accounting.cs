/*
 * Defines the ledger model: fiscal years split into periods, a chart of accounts, vouchers with
 * their lines, and general ledger entries. A Voucher belongs to a fiscal year and period and owns
 * its lines. Each GeneralLedgerEntry points back to both a voucher and one voucher line, and it
 * copies the voucher's number, type and reference so it can be read on its own. Amounts appear
 * twice throughout, once in the document's currency and once in base terms. Every class here is
 * tenant-owned through TenantEntity.
 */
using SaaS.Domain.Common;
using SaaS.Domain.Enums;

namespace SaaS.Domain.Entities;

public class FiscalYear : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Closed and locked are two independent flags, with ClosedAtUtc and ClosedBy recording who
    /// closed the year.
    /// </summary>
    public bool IsClosed { get; set; }
    public bool IsLocked { get; set; }
    public DateTime? ClosedAtUtc { get; set; }
    public string? ClosedBy { get; set; }
    public List<FiscalPeriod> Periods { get; set; } = new();
}

public class FiscalPeriod : TenantEntity
{
    public int FiscalYearId { get; set; }
    public FiscalYear? FiscalYear { get; set; }
    public int PeriodNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    /// <summary>
    /// Period state is an enum, with LockReason, LockedAtUtc and LockedBy kept beside it.
    /// </summary>
    public PeriodStatus Status { get; set; }
    public string? LockReason { get; set; }
    public DateTime? LockedAtUtc { get; set; }
    public string? LockedBy { get; set; }
}

public class Account : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AccountType AccountType { get; set; }
    public AccountCategory AccountCategory { get; set; }
    public AccountLevel Level { get; set; }
    /// <summary>
    /// The parent link makes the chart a tree; a null ParentAccountId marks a top-level account.
    /// </summary>
    public int? ParentAccountId { get; set; }
    public Account? ParentAccount { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public bool AllowDirectPosting { get; set; }
    public bool IsReconcilable { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool IsActive { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
}

public class Voucher : TenantEntity
{
    public int? BranchId { get; set; }
    public Branch? Branch { get; set; }
    /// <summary>
    /// FiscalYearId is a bare id, while FiscalPeriodId also has a navigation, so the year is
    /// reached by id only.
    /// </summary>
    public int FiscalYearId { get; set; }
    public int FiscalPeriodId { get; set; }
    public FiscalPeriod? FiscalPeriod { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public VoucherType VoucherType { get; set; }
    public DateTime VoucherDate { get; set; }
    public DateTime? PostingDate { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0 rather than the decimal default of 0.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1.0m;
    public string? ReferenceNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? Payee { get; set; }
    public string? Narration { get; set; }
    public VoucherStatus Status { get; set; }
    /// <summary>
    /// Totals are stored values, not computed here, kept in both document and base forms.
    /// </summary>
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal BaseTotalDebit { get; set; }
    public decimal BaseTotalCredit { get; set; }
    /// <summary>
    /// Each workflow step (submit, approve, post, cancel) keeps its own who-and-when pair alongside
    /// Status.
    /// </summary>
    public string? SubmittedBy { get; set; }
    public DateTime? SubmittedAtUtc { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAtUtc { get; set; }
    public string? PostedBy { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    public string? CancelledBy { get; set; }
    public DateTime? CancelledAtUtc { get; set; }
    public string? CancellationReason { get; set; }
    /// <summary>
    /// Points at the voucher this one reverses; null for an ordinary voucher.
    /// </summary>
    public int? ReversalOfVoucherId { get; set; }
    public List<VoucherLine> Lines { get; set; } = new();
}

public class VoucherLine : TenantEntity
{
    public int VoucherId { get; set; }
    public int? BranchId { get; set; }
    public int AccountId { get; set; }
    public Account? Account { get; set; }
    public int LineNumber { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal BaseDebitAmount { get; set; }
    public decimal BaseCreditAmount { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// Each line carries its own currency and rate, defaulting to 1.0 like the voucher's.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1.0m;
    public string? Narration { get; set; }
    public int? CustomerId { get; set; }
    public int? VendorId { get; set; }
    public int? CostCenterId { get; set; }
}

public class GeneralLedgerEntry : TenantEntity
{
    public int? BranchId { get; set; }
    public int FiscalYearId { get; set; }
    public int FiscalPeriodId { get; set; }
    public int VoucherId { get; set; }
    /// <summary>
    /// Ties the entry to a single voucher line, not just to the voucher.
    /// </summary>
    public int VoucherLineId { get; set; }
    public int AccountId { get; set; }
    public Account? Account { get; set; }
    public DateTime EntryDate { get; set; }
    public DateTime PostingDate { get; set; }
    public VoucherType VoucherType { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public string? ReferenceNo { get; set; }
    public string? Narration { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal BaseDebitAmount { get; set; }
    public decimal BaseCreditAmount { get; set; }
    /// <summary>
    /// Stored on each entry rather than computed when read.
    /// </summary>
    public decimal RunningBalance { get; set; }
}
