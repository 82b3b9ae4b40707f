/*
 * Models inventory: units, categories, products, a stock ledger of movements, and transfer and
 * adjustment documents with their lines. A Product keeps its current quantity and valuation as
 * stored totals. StockLedger records each movement by warehouse, with quantity in, quantity out
 * and cost. Ledger rows name their source document only through the loose DocumentType, DocumentId
 * and DocumentNumber fields.
 */
using SaaS.Domain.Common;
using SaaS.Domain.Enums;

namespace SaaS.Domain.Entities;

public class UnitOfMeasure : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class ProductCategory : TenantEntity
{
    public string Name { get; set; } = string.Empty;
}

public class Product : TenantEntity
{
    public string SKU { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int? ProductCategoryId { get; set; }
    public ProductCategory? ProductCategory { get; set; }
    public int? BaseUnitId { get; set; }
    public UnitOfMeasure? BaseUnit { get; set; }
    public decimal CostPrice { get; set; }
    public decimal SalesPrice { get; set; }
    public decimal ReorderLevel { get; set; }
    /// <summary>
    /// Running totals stored on the product itself, apart from the ledger rows.
    /// </summary>
    public decimal CurrentStockQuantity { get; set; }
    public decimal CurrentValuation { get; set; }
    /// <summary>
    /// Optional ledger accounts per product for inventory, cost of sales and sales.
    /// </summary>
    public int? InventoryAccountId { get; set; }
    public int? CostOfSalesAccountId { get; set; }
    public int? SalesAccountId { get; set; }
    public ValuationMethod ValuationMethod { get; set; }
    /// <summary>
    /// Service items share this class; within it, this flag is the only thing marking them.
    /// </summary>
    public bool IsServiceItem { get; set; }
    public bool IsActive { get; set; }
}

public class StockLedger : TenantEntity
{
    public int? BranchId { get; set; }
    public int WarehouseId { get; set; }
    public Warehouse? Warehouse { get; set; }
    public int ProductId { get; set; }
    public Product? Product { get; set; }
    public DateTime MovementDate { get; set; }
    public StockMovementType MovementType { get; set; }
    /// <summary>
    /// In and out are two columns, so direction comes from the column, not from the sign.
    /// </summary>
    public decimal QuantityIn { get; set; }
    public decimal QuantityOut { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
    public string? DocumentType { get; set; }
    public int? DocumentId { get; set; }
    public string? DocumentNumber { get; set; }
    public string? Notes { get; set; }
}

public class StockTransfer : TenantEntity
{
    public int FromBranchId { get; set; }
    public int FromWarehouseId { get; set; }
    public int ToBranchId { get; set; }
    public int ToWarehouseId { get; set; }
    public string TransferNumber { get; set; } = string.Empty;
    public DateTime TransferDate { get; set; }
    public string? Notes { get; set; }
    /// <summary>
    /// A plain string rather than an enum, as on StockAdjustment.
    /// </summary>
    public string Status { get; set; } = string.Empty;
    public List<StockTransferLine> Lines { get; set; } = new();
}

public class StockTransferLine : TenantEntity
{
    public int StockTransferId { get; set; }
    public int ProductId { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
}

public class StockAdjustment : TenantEntity
{
    public int BranchId { get; set; }
    public int WarehouseId { get; set; }
    public string AdjustmentNumber { get; set; } = string.Empty;
    public DateTime AdjustmentDate { get; set; }
    public string? Reason { get; set; }
    /// <summary>
    /// Reuses StockMovementType to say what kind of adjustment this is.
    /// </summary>
    public StockMovementType AdjustmentType { get; set; }
    public string Status { get; set; } = string.Empty;
    public List<StockAdjustmentLine> Lines { get; set; } = new();
}

public class StockAdjustmentLine : TenantEntity
{
    public int StockAdjustmentId { get; set; }
    /// <summary>
    /// The line repeats the BranchId of its header.
    /// </summary>
    public int BranchId { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// Book quantity, physical count and adjusted quantity are all stored; the class does not
    /// derive one from the others.
    /// </summary>
    public decimal BookQuantity { get; set; }
    public decimal PhysicalCount { get; set; }
    public decimal AdjustedQuantity { get; set; }
    public decimal UnitCost { get; set; }
    public decimal TotalCost { get; set; }
}
