/*
 * Carries bank and cash account data and transfer requests, both between bank or cash accounts and
 * between warehouses. The read shape exposes only a masked account number, while the create shape
 * takes the full number, IBAN and SWIFT code.
 */
namespace SaaS.Application.DTOs;

public class BankCashAccountDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public int AccountId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    /// <summary>
    /// A free-text string, not an enum, so the type checks no values.
    /// </summary>
    public string AccountType { get; set; } = string.Empty;
    public string? BankName { get; set; }
    public string? AccountNumberMasked { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class CreateBankCashAccountDto
{
    public int? BranchId { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountType { get; set; } = string.Empty;
    public string? BankName { get; set; }
    public string? BranchName { get; set; }
    public string? AccountNumber { get; set; }
    public string? IBAN { get; set; }
    public string? SwiftCode { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal OpeningBalance { get; set; }
}

public class BankTransferDto
{
    public int FromBankCashAccountId { get; set; }
    public int ToBankCashAccountId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to today's local date at midnight, taken from DateTime.Now when the object is
    /// built, not when it is sent.
    /// </summary>
    public DateTime TransferDate { get; set; } = DateTime.Now.Date;
    public string? ReferenceNo { get; set; }
    public string? Notes { get; set; }
}

public class StockTransferDto
{
    public int FromBranchId { get; set; }
    public int FromWarehouseId { get; set; }
    public int ToBranchId { get; set; }
    public int ToWarehouseId { get; set; }
    public DateTime TransferDate { get; set; } = DateTime.Now.Date;
    public string? Notes { get; set; }
    public List<StockTransferLineItemDto> Lines { get; set; } = new();
}
