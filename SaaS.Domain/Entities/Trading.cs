/*
 * Entity classes for trading: customers and vendors, the sales invoices and purchase bills raised
 * against them with their lines, and the customer receipts and vendor payments that settle them.
 * Each class derives from TenantEntity, so AppDbContext gives every one of them its tenant query
 * filter. A header holds its lines in a list, while each line and each allocation row points back
 * by a plain id with no navigation to its parent. Every decimal here is stored through the double
 * conversion that AppDbContext applies to all decimal properties.
 */
using SaaS.Domain.Common;
using SaaS.Domain.Enums;

namespace SaaS.Domain.Entities;

/// <summary>
/// Declares no members; its columns all come from TenantEntity, and it still gets a DbSet and the
/// tenant filter in AppDbContext.
/// </summary>
public class CustomerGroup : TenantEntity
{
}

public class Customer : TenantEntity
{
    /// <summary>
    /// Code and Name start as empty strings, so a new customer never holds null text; the Excel
    /// export sorts customers by Code.
    /// </summary>
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? BillingAddress { get; set; }
    public string? ShippingAddress { get; set; }
    public string? TaxNumber { get; set; }
    /// <summary>
    /// CreditLimit and CurrentBalance are the values the Excel export writes to the Customers sheet
    /// as Credit Limit and Balance.
    /// </summary>
    public decimal CreditLimit { get; set; }
    public int PaymentTermDays { get; set; }
    public int? ReceivableAccountId { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class SalesInvoice : TenantEntity
{
    public int? BranchId { get; set; }
    public Branch? Branch { get; set; }
    public int CustomerId { get; set; }
    /// <summary>
    /// Navigation for CustomerId; it stays null unless a query loads it, as the Excel export does
    /// with Include, which is why readers use Customer?.Name.
    /// </summary>
    public Customer? Customer { get; set; }
    public int? WarehouseId { get; set; }
    public int? FiscalPeriodId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime InvoiceDate { get; set; }
    public DateTime DueDate { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1.0 so that a new invoice converts one-to-one until a rate is set.
    /// </summary>
    public decimal ExchangeRate { get; set; } = 1.0m;
    public string? CustomerReference { get; set; }
    public string? Notes { get; set; }
    public string? TermsAndConditions { get; set; }
    /// <summary>
    /// InvoiceStatus gives Posted and Confirmed the same number, so either name stores 2.
    /// </summary>
    public InvoiceStatus Status { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal BalanceDue { get; set; }
    public int? VoucherId { get; set; }
    public string? PostedBy { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new invoice without a null check.
    /// </summary>
    public List<SalesInvoiceLine> Lines { get; set; } = new();
}

public class SalesInvoiceLine : TenantEntity
{
    /// <summary>
    /// Plain foreign key to the header; the line has no navigation back to its SalesInvoice.
    /// </summary>
    public int SalesInvoiceId { get; set; }
    public int? BranchId { get; set; }
    /// <summary>
    /// ProductId is nullable, so a line may carry only ItemDescription text with no product behind
    /// it.
    /// </summary>
    public int? ProductId { get; set; }
    public Product? Product { get; set; }
    public string? ItemDescription { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal DiscountPercentage { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxPercentage { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Settles sales invoices through Allocations, each row naming one SalesInvoiceId and the amount
/// put against it.
/// </summary>
public class CustomerReceipt : TenantEntity
{
    public int? BranchId { get; set; }
    public int CustomerId { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public DateTime ReceiptDate { get; set; }
    /// <summary>
    /// PaymentMethod declares only Cash and BankTransfer; the cheque fields are nullable and can
    /// stay empty for either.
    /// </summary>
    public PaymentMethod PaymentMethod { get; set; }
    public int BankCashAccountId { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AllocatedAmount { get; set; }
    public decimal UnallocatedAmount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? Notes { get; set; }
    public bool IsPosted { get; set; }
    public int? VoucherId { get; set; }
    public List<CustomerReceiptAllocation> Allocations { get; set; } = new();
}

public class CustomerReceiptAllocation : TenantEntity
{
    public int CustomerReceiptId { get; set; }
    public int? BranchId { get; set; }
    public int SalesInvoiceId { get; set; }
    public decimal AllocatedAmount { get; set; }
    public DateTime AllocationDate { get; set; }
}

public class VendorGroup : TenantEntity
{
}

public class Vendor : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ContactPerson { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Address { get; set; }
    public string? TaxNumber { get; set; }
    public int PaymentTermDays { get; set; }
    public int? PayableAccountId { get; set; }
    public decimal OpeningBalance { get; set; }
    public decimal CurrentBalance { get; set; }
    public bool IsActive { get; set; }
}

public class PurchaseBill : TenantEntity
{
    public int? BranchId { get; set; }
    public Branch? Branch { get; set; }
    public int VendorId { get; set; }
    public Vendor? Vendor { get; set; }
    public int? WarehouseId { get; set; }
    public int? FiscalPeriodId { get; set; }
    public string BillNumber { get; set; } = string.Empty;
    public string? VendorInvoiceNo { get; set; }
    public DateTime BillDate { get; set; }
    public DateTime DueDate { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal ExchangeRate { get; set; } = 1.0m;
    public string? Notes { get; set; }
    /// <summary>
    /// BillStatus uses the same numbers as InvoiceStatus, so both document kinds share one status
    /// scale.
    /// </summary>
    public BillStatus Status { get; set; }
    public decimal SubTotal { get; set; }
    public decimal DiscountAmount { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal GrandTotal { get; set; }
    public decimal PaidAmount { get; set; }
    public decimal BalanceDue { get; set; }
    public int? VoucherId { get; set; }
    public string? PostedBy { get; set; }
    public DateTime? PostedAtUtc { get; set; }
    public List<PurchaseBillLine> Lines { get; set; } = new();
}

/// <summary>
/// Unlike SalesInvoiceLine, a bill line carries no discount fields, only quantity, price, tax and
/// total.
/// </summary>
public class PurchaseBillLine : TenantEntity
{
    public int PurchaseBillId { get; set; }
    public int? BranchId { get; set; }
    public int? ProductId { get; set; }
    public Product? Product { get; set; }
    public string? ItemDescription { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal TaxPercentage { get; set; }
    public decimal TaxAmount { get; set; }
    public decimal LineTotal { get; set; }
}

/// <summary>
/// Mirrors CustomerReceipt for the purchase side: Allocations tie this payment to PurchaseBill ids
/// by amount.
/// </summary>
public class VendorPayment : TenantEntity
{
    public int? BranchId { get; set; }
    public int VendorId { get; set; }
    public string PaymentNumber { get; set; } = string.Empty;
    public DateTime PaymentDate { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public int BankCashAccountId { get; set; }
    public decimal TotalAmount { get; set; }
    public decimal AllocatedAmount { get; set; }
    public decimal UnallocatedAmount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? Notes { get; set; }
    public bool IsPosted { get; set; }
    public int? VoucherId { get; set; }
    public List<VendorPaymentAllocation> Allocations { get; set; } = new();
}

public class VendorPaymentAllocation : TenantEntity
{
    public int VendorPaymentId { get; set; }
    public int? BranchId { get; set; }
    public int PurchaseBillId { get; set; }
    public decimal AllocatedAmount { get; set; }
    public DateTime AllocationDate { get; set; }
}
