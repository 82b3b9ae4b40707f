/*
 * Reads and writes products and stock movements through an EF Core database context, stamping each
 * new row with the tenant id from the tenant context. Product reads map entities to ProductDto
 * with category and unit loaded eagerly. Creating a product checks the SKU, links ledger accounts
 * found by code, saves, audits, then rereads the product through GetProductByPublicIdAsync. Stock
 * adjustments and transfers each draw a document number from the sequence service, build a header
 * with lines plus StockLedger rows, commit with a single SaveChangesAsync, then write an audit
 * entry. GetStockLedgerAsync reads those ledger rows back.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Modules.Inventory.Services
{
    /// <summary>
    /// Every write method saves before auditing, so an audit failure after the save leaves the data
    /// committed.
    /// </summary>
    public class InventoryService : IInventoryService
    {
        private readonly IApplicationDbContext _context;
        private readonly ITenantContext _tenantContext;
        private readonly ISequenceService _sequenceService;
        private readonly IAuditService _auditService;

        public InventoryService(
            IApplicationDbContext context,
            ITenantContext tenantContext,
            ISequenceService sequenceService,
            IAuditService auditService)
        {
            _context = context;
            _tenantContext = tenantContext;
            _sequenceService = sequenceService;
            _auditService = auditService;
        }

        /// <summary>
        /// A blank or whitespace search term and a null category each skip their filter, so calling
        /// with no arguments returns every product the context exposes, sorted by name.
        /// </summary>
        public async Task<List<ProductDto>> GetProductsAsync(string? searchTerm = null, int? categoryId = null, CancellationToken cancellationToken = default)
        {
            var query = _context.Products
                .Include(p => p.ProductCategory)
                .Include(p => p.BaseUnit)
                .AsNoTracking();

            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                // The barcode null check keeps products without a barcode from failing that
                // clause; a product matches if any one of name, SKU or barcode contains the term.
                query = query.Where(p => p.Name.Contains(searchTerm) || p.SKU.Contains(searchTerm) || (p.Barcode != null && p.Barcode.Contains(searchTerm)));
            }

            if (categoryId.HasValue)
            {
                query = query.Where(p => p.ProductCategoryId == categoryId.Value);
            }

            // The list is materialised first, so the mapping below runs in memory, where the
            // null-conditional navigation reads guard against a missing category or unit.
            var products = await query.OrderBy(p => p.Name).ToListAsync(cancellationToken);

            return products.Select(p => new ProductDto
            {
                Id = p.Id,
                PublicId = p.PublicId,
                SKU = p.SKU,
                Barcode = p.Barcode,
                Name = p.Name,
                Description = p.Description,
                ProductCategoryId = p.ProductCategoryId,
                CategoryName = p.ProductCategory?.Name,
                BaseUnitId = p.BaseUnitId,
                BaseUnitCode = p.BaseUnit?.Code,
                CostPrice = p.CostPrice,
                SalesPrice = p.SalesPrice,
                ReorderLevel = p.ReorderLevel,
                CurrentStockQuantity = p.CurrentStockQuantity,
                CurrentValuation = p.CurrentValuation,
                ValuationMethod = p.ValuationMethod,
                IsActive = p.IsActive
            }).ToList();
        }

        /// <summary>
        /// Returns null when no product has the given public id. Unlike the list query this one is
        /// not marked AsNoTracking, so the returned entity is tracked by the context.
        /// </summary>
        public async Task<ProductDto?> GetProductByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
        {
            var p = await _context.Products
                .Include(x => x.ProductCategory)
                .Include(x => x.BaseUnit)
                .FirstOrDefaultAsync(x => x.PublicId == publicId, cancellationToken);

            if (p == null) return null;

            return new ProductDto
            {
                Id = p.Id,
                PublicId = p.PublicId,
                SKU = p.SKU,
                Barcode = p.Barcode,
                Name = p.Name,
                Description = p.Description,
                ProductCategoryId = p.ProductCategoryId,
                CategoryName = p.ProductCategory?.Name,
                BaseUnitId = p.BaseUnitId,
                BaseUnitCode = p.BaseUnit?.Code,
                CostPrice = p.CostPrice,
                SalesPrice = p.SalesPrice,
                ReorderLevel = p.ReorderLevel,
                CurrentStockQuantity = p.CurrentStockQuantity,
                CurrentValuation = p.CurrentValuation,
                ValuationMethod = p.ValuationMethod,
                IsActive = p.IsActive
            };
        }

        public async Task<ProductDto> CreateProductAsync(CreateProductDto dto, CancellationToken cancellationToken = default)
        {
            // The SKU is trimmed before both the duplicate check and storage, so " A1 " collides
            // with an existing "A1". The exception message shows the SKU as it was passed in,
            // untrimmed.
            var sku = dto.SKU.Trim();
            var existing = await _context.Products
                .AnyAsync(p => p.SKU == sku, cancellationToken);

            if (existing)
            {
                throw new InvalidOperationException($"Product with SKU '{dto.SKU}' already exists.");
            }

            // Accounts are looked up by fixed codes within the current tenant. A missing account
            // leaves its id null on the product rather than failing the creation.
            var invAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Code == "1131" && a.TenantId == _tenantContext.TenantId, cancellationToken);
            var cogsAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Code == "5110" && a.TenantId == _tenantContext.TenantId, cancellationToken);
            var salesAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Code == "4110" && a.TenantId == _tenantContext.TenantId, cancellationToken);

            // A new product always starts active with zero quantity and zero valuation. Stock
            // enters it only through later movements.
            var product = new Product
            {
                TenantId = _tenantContext.TenantId,
                SKU = sku,
                Barcode = dto.Barcode,
                Name = dto.Name.Trim(),
                Description = dto.Description,
                ProductCategoryId = dto.ProductCategoryId,
                BaseUnitId = dto.BaseUnitId,
                CostPrice = dto.CostPrice,
                SalesPrice = dto.SalesPrice,
                ReorderLevel = dto.ReorderLevel,
                CurrentStockQuantity = 0,
                CurrentValuation = 0,
                InventoryAccountId = invAccount?.Id,
                CostOfSalesAccountId = cogsAccount?.Id,
                SalesAccountId = salesAccount?.Id,
                ValuationMethod = dto.ValuationMethod,
                IsActive = true
            };

            _context.Products.Add(product);
            // Saving first gives the audit entry and the final reread a persisted row to refer to.
            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(
                AuditAction.Create,
                "Product",
                product.PublicId,
                product.SKU,
                null,
                new { product.SKU, product.Name },
                "Created product",
                cancellationToken);

            // Rereads the product so the returned DTO carries the category name and unit code.
            return await GetProductByPublicIdAsync(product.PublicId, cancellationToken);
        }

        public async Task<bool> AdjustStockAsync(StockAdjustmentDto dto, CancellationToken cancellationToken = default)
        {
            // Falls back to branch 1 when the tenant context has no current branch; that branch
            // also stamps every line and ledger row.
            var branchId = _tenantContext.CurrentBranchId ?? 1;

            // The number is drawn per prefix, branch and the year of the adjustment date, not the
            // current year.
            var adjNumber = await _sequenceService.GetNextNumberAsync("ADJ-STK", branchId, dto.AdjustmentDate.Year, cancellationToken);

            var adjustment = new StockAdjustment
            {
                TenantId = _tenantContext.TenantId,
                BranchId = branchId,
                WarehouseId = dto.WarehouseId,
                AdjustmentNumber = adjNumber,
                AdjustmentDate = dto.AdjustmentDate,
                Reason = dto.Reason,
                AdjustmentType = dto.AdjustmentType,
                Status = "Completed"
            };

            foreach (var item in dto.Lines)
            {
                // Lines whose product id does not exist are skipped silently. They add no
                // adjustment line, no ledger row and no stock change.
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == item.ProductId, cancellationToken);
                if (product == null) continue;

                // Book 10 and physical 7 give adjQty −3. At a unit cost of 5 the total is 3 × 5 =
                // 15, and the ledger records QuantityOut 3. Physical 12 would give +2 and
                // QuantityIn 2.
                var adjQty = item.PhysicalCount - item.BookQuantity;
                // The line's unit cost is used only when it is positive; zero or negative falls
                // back to the product's cost price.
                var unitCost = item.UnitCost > 0 ? item.UnitCost : product.CostPrice;
                var totalVal = Math.Abs(adjQty) * unitCost;

                adjustment.Lines.Add(new StockAdjustmentLine
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = branchId,
                    ProductId = item.ProductId,
                    BookQuantity = item.BookQuantity,
                    PhysicalCount = item.PhysicalCount,
                    AdjustedQuantity = adjQty,
                    UnitCost = unitCost,
                    TotalCost = totalVal
                });

                // The movement type comes from the request's adjustment type, so the caller
                // decides how the ledger classifies the row.
                var ledger = new StockLedger
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = branchId,
                    WarehouseId = dto.WarehouseId,
                    ProductId = product.Id,
                    MovementDate = dto.AdjustmentDate,
                    MovementType = dto.AdjustmentType,
                    QuantityIn = adjQty > 0 ? adjQty : 0,
                    QuantityOut = adjQty < 0 ? Math.Abs(adjQty) : 0,
                    UnitCost = unitCost,
                    TotalCost = totalVal,
                    DocumentType = "StockAdjustment",
                    DocumentNumber = adjNumber,
                    Notes = dto.Reason
                };
                _context.StockLedgers.Add(ledger);

                // Quantity is set to the counted figure, not increased by adjQty. Valuation uses
                // the product's cost price rather than the line's unit cost: a count of 7 at cost
                // price 4 stores 28 even if the line used 5.
                product.CurrentStockQuantity = item.PhysicalCount;
                product.CurrentValuation = item.PhysicalCount * product.CostPrice;
            }

            // The header, its lines, the ledger rows and the product changes are all committed in
            // this one save.
            _context.StockAdjustments.Add(adjustment);
            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(
                AuditAction.Update,
                "StockAdjustment",
                adjustment.PublicId,
                adjNumber,
                null,
                new { adjustment.Reason },
                "Stock count adjustment completed",
                cancellationToken);

            // Always returns true; any failure surfaces as an exception instead.
            return true;
        }

        public async Task<bool> TransferStockAsync(StockTransferDto dto, CancellationToken cancellationToken = default)
        {
            // Transfer numbers are sequenced under the source branch and the year of the transfer
            // date.
            var transferNum = await _sequenceService.GetNextNumberAsync("TRF-STK", dto.FromBranchId, dto.TransferDate.Year, cancellationToken);

            var transfer = new StockTransfer
            {
                TenantId = _tenantContext.TenantId,
                FromBranchId = dto.FromBranchId,
                FromWarehouseId = dto.FromWarehouseId,
                ToBranchId = dto.ToBranchId,
                ToWarehouseId = dto.ToWarehouseId,
                TransferNumber = transferNum,
                TransferDate = dto.TransferDate,
                Notes = dto.Notes,
                Status = "Completed"
            };

            foreach (var item in dto.Lines)
            {
                var product = await _context.Products.FirstOrDefaultAsync(p => p.Id == item.ProductId, cancellationToken);
                if (product == null) continue;

                // Lines are valued at the product's current cost price: 4 units at 2.50 give 10 on
                // both ledger rows.
                var transferVal = item.Quantity * product.CostPrice;

                transfer.Lines.Add(new StockTransferLine
                {
                    TenantId = _tenantContext.TenantId,
                    ProductId = item.ProductId,
                    Quantity = item.Quantity,
                    UnitCost = product.CostPrice,
                    TotalCost = transferVal
                });

                // The outgoing row is booked against the source branch and warehouse.
                _context.StockLedgers.Add(new StockLedger
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = dto.FromBranchId,
                    WarehouseId = dto.FromWarehouseId,
                    ProductId = product.Id,
                    MovementDate = dto.TransferDate,
                    MovementType = StockMovementType.Transfer,
                    QuantityIn = 0,
                    QuantityOut = item.Quantity,
                    UnitCost = product.CostPrice,
                    TotalCost = transferVal,
                    DocumentType = "StockTransfer",
                    DocumentNumber = transferNum,
                    Notes = $"Transfer to WH #{dto.ToWarehouseId}"
                });

                // The matching incoming row at the destination shares the same document number,
                // quantity and cost, so the pair nets to zero across warehouses.
                _context.StockLedgers.Add(new StockLedger
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = dto.ToBranchId,
                    WarehouseId = dto.ToWarehouseId,
                    ProductId = product.Id,
                    MovementDate = dto.TransferDate,
                    MovementType = StockMovementType.TransferIn,
                    QuantityIn = item.Quantity,
                    QuantityOut = 0,
                    UnitCost = product.CostPrice,
                    TotalCost = transferVal,
                    DocumentType = "StockTransfer",
                    DocumentNumber = transferNum,
                    Notes = $"Transfer from WH #{dto.FromWarehouseId}"
                });
            }

            // Product quantity and valuation are not touched here, since the transfer only moves
            // stock between locations.
            _context.StockTransfers.Add(transfer);
            await _context.SaveChangesAsync(cancellationToken);

            await _auditService.LogAuditAsync(
                AuditAction.Update,
                "StockTransfer",
                transfer.PublicId,
                transferNum,
                null,
                new { dto.FromWarehouseId, dto.ToWarehouseId },
                "Inter-warehouse stock transfer completed",
                cancellationToken);

            return true;
        }

        /// <summary>
        /// Returns untracked ledger entities with warehouse and product loaded, not DTOs.
        /// </summary>
        public async Task<List<StockLedger>> GetStockLedgerAsync(int productId, int? warehouseId = null, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default)
        {
            var query = _context.StockLedgers
                .Include(s => s.Warehouse)
                .Include(s => s.Product)
                .Where(s => s.ProductId == productId)
                .AsNoTracking();

            if (warehouseId.HasValue)
                query = query.Where(s => s.WarehouseId == warehouseId.Value);
            // Both date bounds are inclusive and compare full DateTime values, so a toDate at
            // midnight excludes later movements on that day.
            if (fromDate.HasValue)
                query = query.Where(s => s.MovementDate >= fromDate.Value);
            if (toDate.HasValue)
                query = query.Where(s => s.MovementDate <= toDate.Value);

            // Ordering by Id after date keeps rows that share a movement date in insertion order,
            // so a transfer's out row precedes its in row.
            return await query.OrderBy(s => s.MovementDate).ThenBy(s => s.Id).ToListAsync(cancellationToken);
        }
    }
}
