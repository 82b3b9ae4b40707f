using SaaS.Domain.Common;

// The six sets that only IApplicationDbContext.cs names; no service reads them yet.

namespace SaaS.Domain.Entities.Core
{
    public class ActivationKey : BaseEntity
    {
    }
}

namespace SaaS.Domain.Entities.Finance
{
    public class Currency : BaseEntity
    {
    }
}

namespace SaaS.Domain.Entities.Inventory
{
    public class Stock : TenantEntity
    {
    }

    public class StockMovement : TenantEntity
    {
    }
}

namespace SaaS.Domain.Entities.Documents
{
    public class SalesOrder : TenantEntity
    {
    }

    public class SalesOrderLine : TenantEntity
    {
    }
}
