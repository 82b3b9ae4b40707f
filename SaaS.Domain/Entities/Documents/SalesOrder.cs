/*
 * Declares sales order and line types as tenant-owned entities.
 */
using SaaS.Domain.Common;

namespace SaaS.Domain.Entities.Documents;

public class SalesOrder : TenantEntity
{
}

public class SalesOrderLine : TenantEntity
{
}
