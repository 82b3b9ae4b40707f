/*
 * Declares Stock and StockMovement as tenant-owned entities with shared base fields.
 */
using SaaS.Domain.Common;

namespace SaaS.Domain.Entities.Inventory;

public class Stock : TenantEntity
{
}

public class StockMovement : TenantEntity
{
}
