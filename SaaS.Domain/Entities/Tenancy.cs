/*
 * Defines tenants, their plans, modules, branches and warehouses, and the Identity-based users and
 * roles with their branch and permission links. Tenant derives from BaseEntity and carries no
 * TenantId of its own, while several other types here are tenant-owned. ApplicationUser and
 * ApplicationRole extend ASP.NET Core Identity types keyed by Guid, and RolePermission attaches
 * string permission names to a role. Audit entries and sequence counters are also stored per
 * tenant.
 */
using Microsoft.AspNetCore.Identity;
using SaaS.Domain.Common;
using SaaS.Domain.Enums;

namespace SaaS.Domain.Entities;

public class Tenant : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? TaxNumber { get; set; }
    /// <summary>
    /// Defaults to PKR and its symbol when a tenant is built without setting them.
    /// </summary>
    public string BaseCurrencyCode { get; set; } = "PKR";
    public string BaseCurrencySymbol { get; set; } = "₨";
    public string TimeZone { get; set; } = string.Empty;
    public TenantStatus Status { get; set; }
    /// <summary>
    /// A plain, non-nullable int, so every tenant holds some plan id.
    /// </summary>
    public int SubscriptionPlanId { get; set; }
    public SubscriptionPlan? SubscriptionPlan { get; set; }
    public string? ThemePreset { get; set; }
    public List<TenantModule> Modules { get; set; } = new();
}

public class SubscriptionPlan : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class TenantModule : TenantEntity
{
    public string ModuleName { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    public DateTime? EnabledAtUtc { get; set; }
}

public class Branch : TenantEntity
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? TaxNumber { get; set; }
    public bool IsActive { get; set; }
    public bool IsHeadOffice { get; set; }
}

public class Warehouse : TenantEntity
{
    /// <summary>
    /// Nullable, so a warehouse need not belong to a branch.
    /// </summary>
    public int? BranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool IsActive { get; set; }
}

public class UserBranch : TenantEntity
{
    public Guid UserId { get; set; }
    public int BranchId { get; set; }
    public Branch? Branch { get; set; }
    /// <summary>
    /// Marks an assignment as a default branch for the user.
    /// </summary>
    public bool IsDefault { get; set; }
}

public class ApplicationUser : IdentityUser<Guid>
{
    public int TenantId { get; set; }
    public Tenant? Tenant { get; set; }
    /// <summary>
    /// A second Guid, separate from the Identity key Id, generated when the object is created.
    /// </summary>
    public Guid PublicId { get; set; } = Guid.NewGuid();
    public string FullName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public bool IsActive { get; set; }
    public List<ApplicationUserRole> UserRoles { get; set; } = new();
    public List<UserBranch> UserBranches { get; set; } = new();
}

public class ApplicationRole : IdentityRole<Guid>
{
    /// <summary>
    /// Nullable, so a role can exist without a tenant.
    /// </summary>
    public int? TenantId { get; set; }
    public Guid PublicId { get; set; } = Guid.NewGuid();
    public string? Description { get; set; }
    public bool IsSystemRole { get; set; }
    public List<ApplicationUserRole> UserRoles { get; set; } = new();
    public List<RolePermission> Permissions { get; set; } = new();
}

public class ApplicationUserRole : IdentityUserRole<Guid>
{
    /// <summary>
    /// Adds a navigation to the role on Identity's user-role link.
    /// </summary>
    public ApplicationRole? Role { get; set; }
}

/// <summary>
/// Not a BaseEntity: it has its own int Id, no tenant and no creation stamp, and it links to a role
/// by Guid.
/// </summary>
public class RolePermission
{
    public int Id { get; set; }
    public Guid RoleId { get; set; }
    public string PermissionName { get; set; } = string.Empty;
}

public class UserSession : TenantEntity
{
}

public class AuditLog : TenantEntity
{
    public int? BranchId { get; set; }
    public Guid? UserId { get; set; }
    public string? UserName { get; set; }
    public AuditAction Action { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public Guid? EntityPublicId { get; set; }
    public string? EntityIdentifier { get; set; }
    /// <summary>
    /// Separate from the inherited CreatedAtUtc.
    /// </summary>
    public DateTime TimestampUtc { get; set; }
    /// <summary>
    /// Old and new values are kept as JSON text.
    /// </summary>
    public string? OldValuesJson { get; set; }
    public string? NewValuesJson { get; set; }
    public string? Reason { get; set; }
}

public class SequenceNumber : TenantEntity
{
    public string SequenceType { get; set; } = string.Empty;
    public int? BranchId { get; set; }
    /// <summary>
    /// A counter for each SequenceType, optional branch and optional fiscal year number; LastNumber
    /// holds the last number reached.
    /// </summary>
    public int? FiscalYear { get; set; }
    public int LastNumber { get; set; }
}
