/*
 * Carries chart-of-accounts and voucher-line data between the application layer and its callers;
 * the classes hold only properties, with strings and lists defaulting to empty rather than null.
 * The read shapes, AccountDto and VoucherLineDto, carry ids, resolved names and base amounts,
 * while CreateVoucherLineDto carries only what a caller supplies.
 */
using SaaS.Domain.Enums;

namespace SaaS.Application.DTOs;

public class AccountDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AccountType AccountType { get; set; }
    public AccountCategory AccountCategory { get; set; }
    public AccountLevel Level { get; set; }
    public int? ParentAccountId { get; set; }
    public string? ParentAccountName { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool AllowDirectPosting { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    /// <summary>
    /// Holds nested AccountDto objects, so one AccountDto can stand for a whole subtree of the
    /// chart; it starts empty, never null.
    /// </summary>
    public List<AccountDto> Children { get; set; } = new();
}

public class VoucherLineDto
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public decimal BaseDebitAmount { get; set; }
    public decimal BaseCreditAmount { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal ExchangeRate { get; set; }
    public string? Narration { get; set; }
    public int? CustomerId { get; set; }
    public int? VendorId { get; set; }
    public int? CostCenterId { get; set; }
}

public class CreateVoucherLineDto
{
    public int AccountId { get; set; }
    public decimal DebitAmount { get; set; }
    public decimal CreditAmount { get; set; }
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// Left unset, this arrives as 0, not the 1.0 that the Voucher and VoucherLine entities default
    /// to.
    /// </summary>
    public decimal ExchangeRate { get; set; }
    public string? Narration { get; set; }
    public int? CustomerId { get; set; }
    public int? VendorId { get; set; }
    public int? CostCenterId { get; set; }
}
