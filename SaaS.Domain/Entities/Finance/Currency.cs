/*
 * Declares Currency on BaseEntity, so it carries no TenantId.
 */
using SaaS.Domain.Common;

namespace SaaS.Domain.Entities.Finance;

public class Currency : BaseEntity
{
}
