/*
 * Describes users, roles, permissions, branches and tenants for administration. Users and roles
 * are keyed by Guid, like the Identity-based ApplicationUser and ApplicationRole, while tenants
 * and branches use int ids. Permissions travel as plain string keys. RoleDetailDto pairs the keys
 * a role holds with the full permission list grouped by module, each item flagged IsAssigned, so
 * one object carries both the granted set and the whole catalogue.
 */
namespace SaaS.Application.DTOs;

public class UserDto
{
    /// <summary>
    /// A Guid, like ApplicationUser's Identity key; PublicId is a second, distinct Guid.
    /// </summary>
    public Guid Id { get; set; }
    public Guid PublicId { get; set; }
    public int TenantId { get; set; }
    public string? TenantName { get; set; }
    public string? TenantCode { get; set; }
    public string? UserName { get; set; }
    public string? Email { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public bool IsActive { get; set; }
    public List<string> Roles { get; set; } = new();
    /// <summary>
    /// Role names and role ids come as two separate lists; nothing in the type ties an entry in one
    /// to the same index in the other.
    /// </summary>
    public List<Guid> RoleIds { get; set; } = new();
    public List<int> AssignedBranchIds { get; set; } = new();
    public List<string> AssignedBranchNames { get; set; } = new();
}

public class CreateUserDto
{
    /// <summary>
    /// Nullable, unlike the non-null TenantId on UserDto, so a caller may leave the tenant unset.
    /// </summary>
    public int? TenantId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string? Title { get; set; }
    /// <summary>
    /// Non-null here but nullable on UpdateUserDto, so an update may carry no password at all.
    /// </summary>
    public string Password { get; set; } = string.Empty;
    public List<Guid> RoleIds { get; set; } = new();
    public List<int> AssignedBranchIds { get; set; } = new();
}

public class UpdateUserDto
{
    public Guid Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string? Title { get; set; }
    public bool IsActive { get; set; }
    public string? Password { get; set; }
    public List<Guid> RoleIds { get; set; } = new();
    public List<int> AssignedBranchIds { get; set; } = new();
}

public class RoleDto
{
    public Guid Id { get; set; }
    public Guid PublicId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsSystemRole { get; set; }
    public int UserCount { get; set; }
    public int PermissionCount { get; set; }
    public List<string> Permissions { get; set; } = new();
}

public class RoleDetailDto
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public bool IsSystemRole { get; set; }
    public List<string> AssignedPermissions { get; set; } = new();
    public List<PermissionModuleGroupDto> ModuleGroups { get; set; } = new();
}

public class CreateRoleDto
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Permission keys as plain strings, like RolePermission.PermissionName; the list starts empty,
    /// never null.
    /// </summary>
    public List<string> SelectedPermissions { get; set; } = new();
}

public class UpdateRolePermissionsDto
{
    /// <summary>
    /// Name and Description are nullable here, though CreateRoleDto holds a non-null Name.
    /// </summary>
    public Guid RoleId { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public List<string> SelectedPermissions { get; set; } = new();
}

public class BranchDto
{
    public int Id { get; set; }
    public Guid PublicId { get; set; }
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

public class CreateBranchDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Address { get; set; }
    public string? City { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? TaxNumber { get; set; }
}

public class CreateTenantDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? TaxNumber { get; set; }
    /// <summary>
    /// Every field but Code and Name is nullable, including the admin credentials below, so a
    /// tenant can be described without a first admin user.
    /// </summary>
    public string? BaseCurrencyCode { get; set; }
    public string? BaseCurrencySymbol { get; set; }
    public string? TimeZone { get; set; }
    public int? SubscriptionPlanId { get; set; }
    public string? ThemePreset { get; set; }
    public string? AdminEmail { get; set; }
    public string? AdminPassword { get; set; }
    public string? AdminUserName { get; set; }
    public string? AdminFullName { get; set; }
}

public class TenantLookupDto
{
    public int Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}

public class PermissionModuleGroupDto
{
    public string ModuleName { get; set; } = string.Empty;
    public string ModuleIcon { get; set; } = string.Empty;
    public List<PermissionItemDto> Permissions { get; set; } = new();
}

public class PermissionItemDto
{
    public string PermissionKey { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsAssigned { get; set; }
}
