/*
 * Exposes Entity Framework DbSet properties for currencies, stock levels, stock movements, sales
 * orders and their lines, and activation keys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SaaS.Domain.Entities.Core;
using SaaS.Domain.Entities.Documents;
using SaaS.Domain.Entities.Finance;
using SaaS.Domain.Entities.Inventory;

namespace SaaS.Application.Interfaces;

public partial interface IApplicationDbContext
{
    DbSet<Currency> Currencies { get; }
    DbSet<Stock> Stocks { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<SalesOrder> SalesOrders { get; }
    DbSet<SalesOrderLine> SalesOrderLines { get; }
    DbSet<ActivationKey> ActivationKeys { get; }
}
