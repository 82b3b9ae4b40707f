/*
 * Shapes the data for inventory and purchasing calls: products as read and as created, stock
 * adjustments that list one line per counted product, stock transfer lines, purchase bills, and
 * vendor payments split across bills. Read shapes add ids, category and unit names and stock
 * figures. Create shapes carry only caller input. A payment's Allocations tie parts of its amount
 * to individual purchase bills by id.
 */
using SaaS.Domain.Entities.Finance;
using SaaS.Domain.Entities.Inventory;
using SaaS.Domain.Enums;

namespace SaaS.Application.DTOs;

public class ProductDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
    public string SKU { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ProductCategoryId { get; set; }
    public string? CategoryName { get; set; }
    public int? BaseUnitId { get; set; }
    public string? BaseUnitCode { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SalesPrice { get; set; }
    public decimal ReorderLevel { get; set; }
    /// <summary>
    /// Quantity and valuation are carried as given. This class does not compute them from stock
    /// records.
    /// </summary>
    public decimal CurrentStockQuantity { get; set; }
    public decimal CurrentValuation { get; set; }
    public ValuationMethod ValuationMethod { get; set; }
    public bool IsActive { get; set; }
}

public class CreateProductDto
{
    public string SKU { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ProductCategoryId { get; set; }
    public int? BaseUnitId { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SalesPrice { get; set; }
    public decimal ReorderLevel { get; set; }
    /// <summary>
    /// New products use WeightedAverage unless the caller picks another method.
    /// </summary>
    public ValuationMethod ValuationMethod { get; set; } = ValuationMethod.WeightedAverage;
}

public class StockAdjustmentDto
{
    public int WarehouseId { get; set; }
    public DateTime AdjustmentDate { get; set; } = DateTime.Now.Date;
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// Unless set, the adjustment is typed as AdjustmentIn.
    /// </summary>
    public StockMovementType AdjustmentType { get; set; } = StockMovementType.AdjustmentIn;
    public List<StockAdjustmentLineItemDto> Lines { get; set; } = new List<StockAdjustmentLineItemDto>();
}

public class StockAdjustmentLineItemDto
{
    public int ProductId { get; set; }
    /// <summary>
    /// Both the counted and the recorded quantity are kept. The difference between them is not
    /// computed here, so a line with 8 counted against 10 recorded just holds both numbers.
    /// </summary>
    public decimal PhysicalCount { get; set; }
    public decimal BookQuantity { get; set; }
    public decimal UnitCost { get; set; }
}

public class StockTransferLineItemDto
{
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
}

public class CreatePurchaseBillDto
{
    public int VendorId { get; set; }
    /// <summary>
    /// Null means no warehouse was chosen for the bill.
    /// </summary>
    public int? WarehouseId { get; set; }
    public string? VendorInvoiceNo { get; set; }
    public DateTime BillDate { get; set; }
    public DateTime DueDate { get; set; }
    /// <summary>
    /// The null-forgiving initializer leaves this null at run time despite the non-nullable type.
    /// The same holds for Lines, so both must be assigned before use.
    /// </summary>
    public string CurrencyCode { get; set; } = null!;
    /// <summary>
    /// Defaults to 0 here, not the 1.0 used by the voucher shapes.
    /// </summary>
    public decimal ExchangeRate { get; set; }
    public string? Notes { get; set; }
    public List<CreatePurchaseBillLineDto> Lines { get; set; } = null!;
}

public class CreateVendorPaymentDto
{
    public int VendorId { get; set; }
    public int BankCashAccountId { get; set; }
    public DateTime PaymentDate { get; set; } = DateTime.Now.Date;
    public PaymentMethod PaymentMethod { get; set; } = PaymentMethod.BankTransfer;
    /// <summary>
    /// TotalAmount is held apart from Allocations. Nothing here checks that the allocated amounts
    /// add up to it.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public string? ReferenceNo { get; set; }
    public string? ChequeNumber { get; set; }
    public DateTime? ChequeDate { get; set; }
    public string? Notes { get; set; }
    public List<PaymentAllocationItemDto> Allocations { get; set; } = new List<PaymentAllocationItemDto>();
}

public class PaymentAllocationItemDto
{
    public int PurchaseBillId { get; set; }
    public decimal Amount { get; set; }
}
