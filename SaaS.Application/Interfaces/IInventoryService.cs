/*
 * Declares inventory operations: searching products by text and category, fetching one product by
 * its public Guid, creating products, adjusting stock, transferring stock, and reading stock
 * ledger rows for a product.
 */
using SaaS.Application.DTOs;
using SaaS.Domain.Entities;

namespace SaaS.Application.Interfaces
{
    public interface IInventoryService
    {
        Task<List<ProductDto>> GetProductsAsync(string? searchTerm = null, int? categoryId = null, CancellationToken cancellationToken = default);
        Task<ProductDto> GetProductByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default);
        Task<ProductDto> CreateProductAsync(CreateProductDto dto, CancellationToken cancellationToken = default);
        Task<bool> AdjustStockAsync(StockAdjustmentDto dto, CancellationToken cancellationToken = default);
        Task<bool> TransferStockAsync(StockTransferDto dto, CancellationToken cancellationToken = default);
        /// <summary>
        /// Only productId is required. The warehouse and the from and to dates are optional and
        /// default to null.
        /// </summary>
        Task<List<StockLedger>> GetStockLedgerAsync(int productId, int? warehouseId = null, DateTime? fromDate = null, DateTime? toDate = null, CancellationToken cancellationToken = default);
    }
}
