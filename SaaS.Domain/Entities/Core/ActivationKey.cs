/*
 * Declares ActivationKey on BaseEntity, so it carries no TenantId.
 */
using SaaS.Domain.Common;

namespace SaaS.Domain.Entities.Core;

public class ActivationKey : BaseEntity
{
}
