/*
 * Describes customers, vendors, sales invoices and purchase bills for the application layer. Each
 * party and document has a read shape with ids, resolved names and balances, and a create shape
 * with only the fields a caller supplies. Create shapes take OpeningBalance where read shapes
 * return CurrentBalance. Create lines take percentages, while read lines also carry
 * DiscountAmount, TaxAmount and LineTotal. Invoices and bills point to a voucher through a
 * nullable VoucherId.
 */
using SaaS.Domain.Enums;

namespace SaaS.Application.DTOs;

public class CustomerDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }
    public string? TaxNumber { get; set; }
    /// <summary>
    /// Only customers carry a credit limit and separate billing and shipping addresses; VendorDto
    /// has a single Address.
    /// </summary>
    public decimal CreditLimit { get; set; }
    public int PaymentTermDays { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class CreateCustomerDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }
    public string? TaxNumber { get; set; }
    public decimal CreditLimit { get; set; }
    public int PaymentTermDays { get; set; }
    public decimal OpeningBalance { get; set; }
}

public class VendorDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public int PaymentTermDays { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class CreateVendorDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public int PaymentTermDays { get; set; }
    public decimal OpeningBalance { get; set; }
}

public class SalesInvoiceDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public int CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string CustomerCode { get; set; } = string.Empty;
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal ExchangeRate { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    /// <summary>
    /// BalanceDue is a plain stored value, not derived from GrandTotal and PaidAmount inside this
    /// class.
    /// </summary>
    public decimal BalanceDue { get; set; }
    public InvoiceStatus Status { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// Null when no voucher is linked to the invoice.
    /// </summary>
    public int? VoucherId { get; set; }
    public List<SalesInvoiceLineDto> Lines { get; set; } = new();
}

public class SalesInvoiceLineDto
{
    public int Id { get; set; }
    /// <summary>
    /// ProductId and ItemDescription are both nullable, so a line may name a product, give free
    /// text, or both.
    /// </summary>
    public int? ProductId { get; set; }
    public string? ProductSKU { get; set; }
    public string? ItemDescription { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// Discount and tax each come as both a percentage and an amount, so the rate and its result
    /// sit side by side.
    /// </summary>
    public decimal DiscountPercentage { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxPercentage { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Has no Id, SKU or amount fields; DiscountAmount, TaxAmount and LineTotal appear only on
/// SalesInvoiceLineDto.
/// </summary>
public class CreateSalesInvoiceLineDto
{
    public int? ProductId { get; set; }
    public string? ItemDescription { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal TaxPercentage { get; set; }
}

public class PurchaseBillDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public int BranchId { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public int VendorId { get; set; }
    public string VendorName { get; set; } = string.Empty;
    public string VendorCode { get; set; } = string.Empty;
    public string BillNumber { get; set; } = string.Empty;
    /// <summary>
    /// An optional second number, kept apart from the non-null BillNumber.
    /// </summary>
    public string? VendorInvoiceNo { get; set; }
    public DateTime BillDate { get; set; }
    public DateTime DueDate { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal ExchangeRate { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal BalanceDue { get; set; }
    public BillStatus Status { get; set; }
    public string? Notes { get; set; }
    public int? VoucherId { get; set; }
    public List<PurchaseBillLineDto> Lines { get; set; } = new();
}

/// <summary>
/// Unlike sales invoice lines, bill lines have no per-line discount fields, though PurchaseBillDto
/// still has a DiscountAmount.
/// </summary>
public class PurchaseBillLineDto
{
    public int Id { get; set; }
    public int? ProductId { get; set; }
    public string? ProductSKU { get; set; }
    public string? ItemDescription { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxPercentage { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
}

public class CreatePurchaseBillLineDto
{
    public int? ProductId { get; set; }
    public string? ItemDescription { get; set; }
    /// <summary>
    /// Quantity and UnitPrice are plain decimals with no range enforced here; zero or negative
    /// values pass through the type unchanged.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxPercentage { get; set; }
}
