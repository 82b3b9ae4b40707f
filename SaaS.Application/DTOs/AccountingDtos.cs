/*
 * Shapes the data that accounting calls take in and hand back: a new ledger account, a voucher as
 * read back with its totals, audit trail and lines, the smaller shape used to create a voucher,
 * and a bank reconciliation request. Create shapes carry only caller-supplied fields, while
 * VoucherDto adds identifiers, status and who-did-what timestamps. Each voucher shape nests its
 * lines in a list.
 */
using SaaS.Domain.Entities.Finance;
using SaaS.Domain.Enums;

namespace SaaS.Application.DTOs;

public class CreateAccountDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// A new account gets FifthLevel unless the caller sets another level.
    /// </summary>
    public AccountLevel Level { get; set; } = AccountLevel.FifthLevel;
    public AccountType AccountType { get; set; }
    public AccountCategory AccountCategory { get; set; }
    /// <summary>
    /// Null means no parent account was supplied.
    /// </summary>
    public int? ParentAccountId { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public bool AllowDirectPosting { get; set; } = true;
    public bool IsReconcilable { get; set; }
    /// <summary>
    /// Opening balance defaults to zero when the caller gives none.
    /// </summary>
    public decimal OpeningBalance { get; set; }
}

public class VoucherDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public int FiscalYearId { get; set; }
    public int FiscalPeriodId { get; set; }
    public string FiscalPeriodName { get; set; } = string.Empty;
    public VoucherType VoucherType { get; set; }
    public string VoucherNumber { get; set; } = string.Empty;
    public DateTime VoucherDate { get; set; }
    public DateTime? PostingDate { get; set; }
    
    public string CurrencyCode { get; set; } = "USD";
    public decimal ExchangeRate { get; set; } = 1.0m;
    
    public string? ReferenceNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? Payee { get; set; }
    public string? Narration { get; set; }
    
    public VoucherStatus Status { get; set; }
    
    /// <summary>
    /// Totals are stored as given. Nothing in this class sums the Lines to produce them.
    /// </summary>
    public decimal TotalDebit { get; set; }
    public decimal TotalCredit { get; set; }
    public decimal BaseTotalDebit { get; set; }
    public decimal BaseTotalCredit { get; set; }
    
    public string? CreatedBy { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? ApprovedBy { get; set; }
    public DateTime? ApprovedAtUtc { get; set; }
    public string? PostedBy { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    
    /// <summary>
    /// Starts as an empty list, so code can add lines or iterate without a null check.
    /// </summary>
    public List<VoucherLineDto> Lines { get; set; } = new List<VoucherLineDto>();
}

public class CreateVoucherDto
{
    public int BranchId { get; set; }
    public VoucherType VoucherType { get; set; }
    /// <summary>
    /// The default is taken once, when the instance is built, from the local clock with the time
    /// part cut to midnight.
    /// </summary>
    public DateTime VoucherDate { get; set; } = DateTime.Now.Date;
    public string? ReferenceNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? Payee { get; set; }
    public string? Narration { get; set; }
    public string CurrencyCode { get; set; } = "USD";
    public decimal ExchangeRate { get; set; } = 1.0m;
    
    public List<CreateVoucherLineDto> Lines { get; set; } = new List<CreateVoucherLineDto>();
}

public class BankReconciliationDto
{
    public int BankCashAccountId { get; set; }
    public DateTime StatementDate { get; set; } = DateTime.Now.Date;
    public decimal StatementEndingBalance { get; set; }
    public decimal BookBalance { get; set; }
    /// <summary>
    /// Starts empty. The list does not stop the same entry id from appearing twice.
    /// </summary>
    public List<int> ClearedGeneralLedgerEntryIds { get; set; } = new List<int>();
}
