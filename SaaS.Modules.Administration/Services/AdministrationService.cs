/*
 * Provides the administration back end: user accounts, roles with their permissions, branches, and
 * the provisioning of whole tenants. Each method works through the injected database context and
 * reads the caller's tenant and super-admin flag from the tenant context to decide which rows it
 * may see or target. A caller with TenantId 0 gets the same cross-tenant reach as a super admin.
 * Every method that changes data saves first and then writes an audit entry. Reads map entities
 * into DTOs, and user create and update re-read the saved user through GetUserByIdAsync so the
 * result carries names as well as ids.
 */
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Common;
using SaaS.Domain.Constants;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

namespace SaaS.Modules.Administration.Services;

/// <summary>
/// Implements IAdministrationService. It holds no state of its own beyond the four injected
/// services, so its scope follows theirs. Most of its rules come from comparing row TenantIds with
/// _tenantContext.TenantId and from choosing whether to call IgnoreQueryFilters.
/// </summary>
public class AdministrationService : IAdministrationService
{
    /// <summary>
    /// Shared by every method. Queries without IgnoreQueryFilters see only what the context's
    /// global filters allow, while the calls that bypass them reach rows of any tenant.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Supplies TenantId and IsSuperAdmin. These two values decide cross-tenant reach, the default
    /// target tenant for new rows, and which global roles may be edited or assigned.
    /// </summary>
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// Called after each successful save with the entity kind, its public id, a display name, and
    /// before/after objects. For creates the before object is null, and for DeleteRoleAsync the
    /// after object is null.
    /// </summary>
    private readonly IAuditService _auditService;
    /// <summary>
    /// Used only by CreateTenantAsync, to seed the standard chart of accounts for a newly saved
    /// tenant.
    /// </summary>
    private readonly IAccountingService _accountingService;

    public AdministrationService(
        IApplicationDbContext context,
        ITenantContext tenantContext,
        IAuditService auditService,
        IAccountingService accountingService)
    {
        _context = context;
        _tenantContext = tenantContext;
        _auditService = auditService;
        _accountingService = accountingService;
    }

    // --- User Management ---

    public async Task<List<UserDto>> GetUsersAsync(CancellationToken cancellationToken = default)
    {
        // Roles, branches and the tenant are eager-loaded so the DTO mapping below needs no
        // further queries. AsQueryable lets the filter bypass be applied conditionally.
        var query = _context.Users
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .Include(u => u.UserBranches).ThenInclude(ub => ub.Branch)
            .Include(u => u.Tenant)
            .AsQueryable();

        // A super admin, or a context with TenantId 0, drops the global query filters and sees
        // users of every tenant. Any other caller gets only what the filters allow.
        if (_tenantContext.IsSuperAdmin || _tenantContext.TenantId == 0)
        {
            query = query.IgnoreQueryFilters();
        }

        // Sorting by TenantId first groups the cross-tenant listing by company, then sorts by full
        // name within each group.
        var users = await query.OrderBy(u => u.TenantId).ThenBy(u => u.FullName).ToListAsync(cancellationToken);

        // The mapping runs in memory after ToListAsync. Roles and AssignedBranchNames drop entries
        // whose navigation is null or has an empty name, so they can be shorter than RoleIds and
        // AssignedBranchIds, which keep every link.
        return users.Select(u => new UserDto
        {
            Id = u.Id,
            PublicId = u.PublicId,
            TenantId = u.TenantId,
            TenantName = u.Tenant?.Name,
            TenantCode = u.Tenant?.Code,
            UserName = u.UserName,
            Email = u.Email,
            FullName = u.FullName,
            Title = u.Title,
            IsActive = u.IsActive,
            Roles = u.UserRoles.Select(r => r.Role?.Name ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList(),
            RoleIds = u.UserRoles.Select(r => r.RoleId).ToList(),
            AssignedBranchIds = u.UserBranches.Select(b => b.BranchId).ToList(),
            AssignedBranchNames = u.UserBranches.Select(b => b.Branch?.Name ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList()
        }).ToList();
    }

    /// <summary>
    /// Applies the same includes, filter bypass and mapping as GetUsersAsync, but for one user.
    /// CreateUserAsync and UpdateUserAsync rely on the bypass to read back users they just saved in
    /// another tenant.
    /// </summary>
    public async Task<UserDto?> GetUserByIdAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var query = _context.Users
            .Include(u => u.UserRoles).ThenInclude(ur => ur.Role)
            .Include(u => u.UserBranches).ThenInclude(ub => ub.Branch)
            .Include(u => u.Tenant)
            .AsQueryable();

        if (_tenantContext.IsSuperAdmin || _tenantContext.TenantId == 0)
        {
            query = query.IgnoreQueryFilters();
        }

        var u = await query.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);

        // Returns null both when the id does not exist and when the user is hidden by the query
        // filters for a non-super-admin caller.
        if (u == null) return null;

        return new UserDto
        {
            Id = u.Id,
            PublicId = u.PublicId,
            TenantId = u.TenantId,
            TenantName = u.Tenant?.Name,
            TenantCode = u.Tenant?.Code,
            UserName = u.UserName,
            Email = u.Email,
            FullName = u.FullName,
            Title = u.Title,
            IsActive = u.IsActive,
            Roles = u.UserRoles.Select(r => r.Role?.Name ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList(),
            RoleIds = u.UserRoles.Select(r => r.RoleId).ToList(),
            AssignedBranchIds = u.UserBranches.Select(b => b.BranchId).ToList(),
            AssignedBranchNames = u.UserBranches.Select(b => b.Branch?.Name ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList()
        };
    }

    public async Task<UserDto> CreateUserAsync(CreateUserDto dto, CancellationToken cancellationToken = default)
    {
        // Only a super admin, or a TenantId 0 context, may place the user in another tenant.
        bool canTargetOtherTenant = _tenantContext.IsSuperAdmin || _tenantContext.TenantId == 0;
        // For example, a super admin sending TenantId 5 gets 5. A super admin sending null or 0
        // falls back to the context's own TenantId. An ordinary tenant caller sending 5 still gets
        // their own tenant, because the request value is ignored.
        int targetTenantId = (canTargetOtherTenant && dto.TenantId.HasValue && dto.TenantId.Value > 0) ? dto.TenantId.Value : _tenantContext.TenantId;

        // Check duplicate username/email within TARGET tenant
        bool exists = await _context.Users
            .IgnoreQueryFilters()
            .AnyAsync(u => u.TenantId == targetTenantId && (u.Email == dto.Email.Trim() || u.UserName == dto.UserName.Trim()), cancellationToken);
        
        // Duplicates are matched on trimmed email or trimmed user name within the target tenant
        // only, so the same email may exist in different tenants. The check bypasses query filters
        // so it sees the target tenant's rows even when that tenant differs from the caller's.
        if (exists)
            throw new InvalidOperationException("User with this email or username already exists in this tenant.");

        // Only roles and branches that the target tenant can see may be assigned
        await EnsureAssignableAsync(dto.RoleIds, dto.AssignedBranchIds, targetTenantId, cancellationToken);

        // Uses ASP.NET Core Identity's PasswordHasher directly rather than a UserManager, so the
        // normalized name and email fields are filled in by hand below.
        var hasher = new PasswordHasher<ApplicationUser>();

        // The account is created active with email already confirmed. Only Title is stored
        // untrimmed.
        var user = new ApplicationUser
        {
            Id = Guid.NewGuid(),
            TenantId = targetTenantId,
            UserName = dto.UserName.Trim(),
            NormalizedUserName = dto.UserName.Trim().ToUpperInvariant(),
            Email = dto.Email.Trim(),
            NormalizedEmail = dto.Email.Trim().ToUpperInvariant(),
            FullName = dto.FullName.Trim(),
            Title = dto.Title,
            EmailConfirmed = true,
            IsActive = true
        };
        // The hash is computed after the user object is built because HashPassword takes the user
        // as an argument.
        user.PasswordHash = hasher.HashPassword(user, dto.Password);

        _context.Users.Add(user);
        // The user row is committed before any role or branch link is added. If a later step
        // throws, the account stays saved without those assignments.
        await _context.SaveChangesAsync(cancellationToken);

        // 1. Assign Roles
        if (dto.RoleIds != null && dto.RoleIds.Any())
        {
            // Distinct keeps a repeated role id from producing two identical link rows.
            // EnsureAssignableAsync has already checked these ids against the target tenant.
            foreach (var roleId in dto.RoleIds.Distinct())
            {
                _context.UserRoles.Add(new ApplicationUserRole { UserId = user.Id, RoleId = roleId });
            }
        }
        else
        {
            // With no roles supplied, only a super-admin or TenantId 0 caller gives the new user a
            // default role. The first role named "Tenant Owner" in any tenant is used, and if none
            // exists the user gets no role. Other callers create a user with no roles.
            if (_tenantContext.IsSuperAdmin || _tenantContext.TenantId == 0)
            {
                var tenantOwnerRole = await _context.Roles
                    .IgnoreQueryFilters()
                    .FirstOrDefaultAsync(r => r.Name == "Tenant Owner", cancellationToken);
                if (tenantOwnerRole != null)
                    _context.UserRoles.Add(new ApplicationUserRole { UserId = user.Id, RoleId = tenantOwnerRole.Id });
            }
        }

        // 2. Assign Branch Access
        if (dto.AssignedBranchIds != null && dto.AssignedBranchIds.Any())
        {
            // The first distinct branch id becomes the default. For example, [3, 7, 3] yields
            // branch 3 with IsDefault true and branch 7 with IsDefault false.
            bool isFirstBranch = true;
            foreach (var branchId in dto.AssignedBranchIds.Distinct())
            {
                // The link row carries the target tenant rather than the caller's, matching the
                // tenant stored on the user.
                _context.UserBranches.Add(new UserBranch
                {
                    TenantId = targetTenantId,
                    UserId = user.Id,
                    BranchId = branchId,
                    IsDefault = isFirstBranch
                });
                isFirstBranch = false;
            }
        }

        // A single save commits both the role links and the branch links.
        await _context.SaveChangesAsync(cancellationToken);

        // The audit records the role ids exactly as requested, including duplicates or null, along
        // with the target tenant.
        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "User",
            user.PublicId,
            user.UserName,
            null,
            new { user.UserName, user.Email, Roles = dto.RoleIds, TargetTenant = targetTenantId },
            "Created user account",
            cancellationToken);

        // Re-reading fills in role names, branch names and tenant details. The null-forgiving
        // operator assumes the user just saved is visible to this caller.
        return (await GetUserByIdAsync(user.Id, cancellationToken))!;
    }

    public async Task<UserDto> UpdateUserAsync(UpdateUserDto dto, CancellationToken cancellationToken = default)
    {
        // Roles and branches are loaded so the existing links can be removed below. This lookup
        // does not bypass query filters, so only users visible to the caller are found.
        var user = await _context.Users
            .Include(u => u.UserRoles)
            .Include(u => u.UserBranches)
            .FirstOrDefaultAsync(u => u.Id == dto.Id, cancellationToken);

        if (user == null)
            throw new InvalidOperationException("User not found.");

        // Assignability is checked against the caller's tenant, which is also the tenant written
        // on the new branch links further down.
        await EnsureAssignableAsync(dto.RoleIds, dto.AssignedBranchIds, _tenantContext.TenantId, cancellationToken);

        user.FullName = dto.FullName.Trim();
        // Title is trimmed here, unlike in CreateUserAsync, and a null Title clears the stored
        // value.
        user.Title = dto.Title?.Trim();
        user.IsActive = dto.IsActive;

        // Update password if provided
        if (!string.IsNullOrWhiteSpace(dto.Password))
        {
            // A blank or whitespace password leaves the existing hash untouched.
            var hasher = new PasswordHasher<ApplicationUser>();
            user.PasswordHash = hasher.HashPassword(user, dto.Password);
            // A new SecurityStamp is written whenever the password changes.
            user.SecurityStamp = Guid.NewGuid().ToString();
        }

        // Reset Role Assignments
        _context.UserRoles.RemoveRange(user.UserRoles);
        // Role links are replaced wholesale. The RemoveRange above always runs, so a null or empty
        // RoleIds leaves the user with no roles at all, and there is no Tenant Owner default here.
        if (dto.RoleIds != null && dto.RoleIds.Any())
        {
            foreach (var roleId in dto.RoleIds.Distinct())
            {
                _context.UserRoles.Add(new ApplicationUserRole { UserId = user.Id, RoleId = roleId });
            }
        }

        // Reset Branch Access Assignments
        _context.UserBranches.RemoveRange(user.UserBranches);
        // Branch links are also replaced in full, and a null or empty list removes all branch
        // access. As in creation, the first distinct id becomes the default branch.
        if (dto.AssignedBranchIds != null && dto.AssignedBranchIds.Any())
        {
            bool isFirstBranch = true;
            foreach (var branchId in dto.AssignedBranchIds.Distinct())
            {
                _context.UserBranches.Add(new UserBranch
                {
                    TenantId = _tenantContext.TenantId,
                    UserId = user.Id,
                    BranchId = branchId,
                    IsDefault = isFirstBranch
                });
                isFirstBranch = false;
            }
        }

        // The removals and additions above are committed in one save.
        await _context.SaveChangesAsync(cancellationToken);

        // The audit payload holds the new name, active flag and requested role ids. It records no
        // before values.
        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "User",
            user.PublicId,
            user.UserName,
            null,
            new { user.FullName, user.IsActive, Roles = dto.RoleIds },
            "Updated user profile, roles, and branch assignments",
            cancellationToken);

        // The user is re-read so the returned DTO reflects the replaced assignments with their
        // names.
        return (await GetUserByIdAsync(user.Id, cancellationToken))!;
    }

    /// <summary>
    /// Throws unless every distinct id in each non-null list belongs to tenantId. A null list is
    /// skipped, and an empty list passes because 0 matches equal 0 distinct ids.
    /// </summary>
    private async Task EnsureAssignableAsync(List<Guid>? roleIds, List<int>? branchIds, int tenantId, CancellationToken cancellationToken)
    {
        // The super admin's own role (what TenantContext.IsSuperAdmin reads) only a super admin hands on
        if (roleIds != null && await _context.Roles.CountAsync(r => roleIds.Contains(r.Id) && (r.TenantId == tenantId || (r.TenantId == null && (r.Name != "SaaS Super Admin" || _tenantContext.IsSuperAdmin))), cancellationToken) != roleIds.Distinct().Count())
            throw new InvalidOperationException("One or more roles are not available to this tenant.");
        // Branches bypass query filters so a super admin can assign another tenant's branches; the
        // explicit TenantId test takes the place of the filter. For example, ids [4, 4, 9] where
        // only 4 belongs to the tenant give 1 match against 2 distinct ids, so the call throws.
        if (branchIds != null && await _context.Branches.IgnoreQueryFilters().CountAsync(b => branchIds.Contains(b.Id) && b.TenantId == tenantId, cancellationToken) != branchIds.Distinct().Count())
            throw new InvalidOperationException("One or more branches are not available to this tenant.");
    }

    /// <summary>
    /// Flips the active flag and reports whether a visible user was found. Because the lookup does
    /// not bypass query filters, a user outside the caller's visible rows yields false.
    /// </summary>
    public async Task<bool> ToggleUserStatusAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Id == userId, cancellationToken);
        if (user == null) return false;

        // No check stops callers from deactivating their own account.
        user.IsActive = !user.IsActive;
        // The flag is saved before the audit, and the audit message embeds the new value.
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "User",
            user.PublicId,
            user.UserName,
            null,
            new { user.IsActive },
            $"Toggled user active status to {user.IsActive}",
            cancellationToken);

        return true;
    }

    // --- Role & Permission Management ---

    public async Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default)
    {
        // The list holds the shared global roles, whose TenantId is null, plus the caller's own
        // roles. System roles sort before custom roles, then by name.
        var roles = await _context.Roles
            .Include(r => r.UserRoles)
            .Include(r => r.Permissions)
            .Where(r => r.TenantId == null || r.TenantId == _tenantContext.TenantId)
            .OrderBy(r => r.IsSystemRole ? 0 : 1)
            .ThenBy(r => r.Name)
            .ToListAsync(cancellationToken);

        // UserCount and PermissionCount come from the loaded collections, so UserCount counts
        // every user link to the role regardless of the user's tenant.
        return roles.Select(r => new RoleDto
        {
            Id = r.Id,
            PublicId = r.PublicId,
            Name = r.Name,
            Description = r.Description,
            IsSystemRole = r.IsSystemRole,
            UserCount = r.UserRoles.Count,
            PermissionCount = r.Permissions.Count,
            Permissions = r.Permissions.Select(p => p.PermissionName).ToList()
        }).ToList();
    }

    /// <summary>
    /// A role is found only if it is global or belongs to the caller's tenant. Otherwise the method
    /// returns null.
    /// </summary>
    public async Task<RoleDetailDto?> GetRoleByIdAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        var r = await _context.Roles
            .Include(r => r.Permissions)
            .FirstOrDefaultAsync(r => r.Id == roleId && (r.TenantId == null || r.TenantId == _tenantContext.TenantId), cancellationToken);

        if (r == null) return null;

        // The set is case-insensitive, so stored names differing only by case collapse to one. The
        // same set drives the IsAssigned flags in BuildPermissionGroups.
        var assignedSet = r.Permissions.Select(p => p.PermissionName).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // AssignedPermissions can include names that the fixed catalog in BuildPermissionGroups
        // does not list. Such names appear only in this flat list.
        return new RoleDetailDto
        {
            Id = r.Id,
            Name = r.Name,
            Description = r.Description,
            IsSystemRole = r.IsSystemRole,
            AssignedPermissions = assignedSet.ToList(),
            ModuleGroups = BuildPermissionGroups(assignedSet)
        };
    }

    public async Task<RoleDto> CreateRoleAsync(CreateRoleDto dto, CancellationToken cancellationToken = default)
    {
        var name = dto.Name.Trim();
        // A new name may not repeat a global role or one of the tenant's own roles. Matching uses
        // ==, so case sensitivity follows the database collation.
        if (await _context.Roles.AnyAsync(r => (r.TenantId == null || r.TenantId == _tenantContext.TenantId) && r.Name == name, cancellationToken))
            throw new InvalidOperationException($"A role named '{name}' already exists.");

        // Custom roles always belong to the caller's tenant and are never system roles. Both Id
        // and PublicId are generated here.
        var role = new ApplicationRole
        {
            Id = Guid.NewGuid(),
            PublicId = Guid.NewGuid(),
            TenantId = _tenantContext.TenantId,
            Name = name,
            NormalizedName = name.ToUpperInvariant(),
            Description = dto.Description?.Trim(),
            IsSystemRole = false
        };

        _context.Roles.Add(role);
        // The role is saved before its permissions are added.
        await _context.SaveChangesAsync(cancellationToken);

        // Assign selected permissions
        if (dto.SelectedPermissions != null && dto.SelectedPermissions.Any())
        {
            // Each distinct requested name is kept only if Permissions.AllPermissions contains it,
            // and unknown names are dropped without an error. With nothing requested, no second
            // save happens.
            foreach (var perm in dto.SelectedPermissions.Distinct())
            {
                if (Permissions.AllPermissions.Contains(perm))
                {
                    _context.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionName = perm });
                }
            }
            await _context.SaveChangesAsync(cancellationToken);
        }

        // The audit logs the requested permission names, including any that were dropped.
        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "Role",
            role.PublicId,
            role.Name,
            null,
            new { role.Name, Permissions = dto.SelectedPermissions },
            "Created custom role and assigned permissions",
            cancellationToken);

        // The result comes from reloading the full role list and picking the new role, which
        // yields the same counts and ordering data as GetRolesAsync.
        var createdList = await GetRolesAsync(cancellationToken);
        return createdList.First(r => r.Id == role.Id);
    }

    public async Task<bool> UpdateRolePermissionsAsync(UpdateRolePermissionsDto dto, CancellationToken cancellationToken = default)
    {
        // A tenant may edit its own roles, and a super admin may also edit global roles. Any other
        // role id returns false.
        var role = await _context.Roles
            .Include(r => r.Permissions)
            .FirstOrDefaultAsync(r => r.Id == dto.RoleId && (r.TenantId == _tenantContext.TenantId || (r.TenantId == null && _tenantContext.IsSuperAdmin)), cancellationToken);

        if (role == null) return false;

        // A tenant changes its own roles; the shared global roles only the super admin changes. The name of system roles stays locked
        if (!role.IsSystemRole && !string.IsNullOrWhiteSpace(dto.Name))
        {
            role.Name = dto.Name.Trim();
            role.NormalizedName = dto.Name.Trim().ToUpperInvariant();
        }
        // Description is always overwritten, so a null in the request clears it.
        role.Description = dto.Description?.Trim();

        // Clear existing permissions
        _context.RolePermissions.RemoveRange(role.Permissions);

        // Assign new selected permissions
        if (dto.SelectedPermissions != null && dto.SelectedPermissions.Any())
        {
            // Permissions are replaced in full: all existing rows are removed above, and only
            // requested names found in Permissions.AllPermissions are re-added. An empty or null
            // list leaves the role with no permissions.
            foreach (var perm in dto.SelectedPermissions.Distinct())
            {
                if (Permissions.AllPermissions.Contains(perm))
                {
                    _context.RolePermissions.Add(new RolePermission { RoleId = role.Id, PermissionName = perm });
                }
            }
        }

        // The removals and additions are committed together in one save.
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "Role",
            role.PublicId,
            role.Name,
            null,
            new { role.Name, Permissions = dto.SelectedPermissions },
            "Updated role permissions matrix",
            cancellationToken);

        return true;
    }

    public async Task<bool> DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default)
    {
        // Only roles owned by the caller's tenant qualify, so global roles always return false
        // here, even for a super admin.
        var role = await _context.Roles
            .Include(r => r.UserRoles)
            .Include(r => r.Permissions)
            .FirstOrDefaultAsync(r => r.Id == roleId && r.TenantId == _tenantContext.TenantId, cancellationToken);

        if (role == null) return false;
        // A system role that the tenant owns still cannot be deleted. The method throws here
        // rather than returning false.
        if (role.IsSystemRole)
            throw new InvalidOperationException("Built-in system roles cannot be deleted.");

        // A role still linked to any user cannot be deleted, and the message reports how many
        // links exist. Callers must first move those users to another role through
        // UpdateUserAsync.
        if (role.UserRoles.Any())
            throw new InvalidOperationException($"Cannot delete role '{role.Name}' because it is assigned to {role.UserRoles.Count} active user(s).");

        // Permission rows are removed explicitly along with the role, and both deletions go out in
        // one save.
        _context.RolePermissions.RemoveRange(role.Permissions);
        _context.Roles.Remove(role);
        await _context.SaveChangesAsync(cancellationToken);

        // The deleted role's name goes in the before slot of the audit, and the after slot is
        // null.
        await _auditService.LogAuditAsync(
            AuditAction.Delete,
            "Role",
            role.PublicId,
            role.Name,
            new { role.Name },
            null,
            "Deleted custom role",
            cancellationToken);

        return true;
    }

    // --- Branch Management ---

    public async Task<List<BranchDto>> GetBranchesAsync(CancellationToken cancellationToken = default)
    {
        // No filter bypass is used, so the result is whatever the context's query filters expose,
        // ordered by name.
        var branches = await _context.Branches
            .OrderBy(b => b.Name)
            .ToListAsync(cancellationToken);

        return branches.Select(b => new BranchDto
        {
            Id = b.Id,
            PublicId = b.PublicId,
            Code = b.Code,
            Name = b.Name,
            Address = b.Address,
            City = b.City,
            Phone = b.Phone,
            Email = b.Email,
            TaxNumber = b.TaxNumber,
            IsActive = b.IsActive,
            IsHeadOffice = b.IsHeadOffice
        }).ToList();
    }

    public async Task<BranchDto> CreateBranchAsync(CreateBranchDto dto, CancellationToken cancellationToken = default)
    {
        // Code uniqueness is checked against the branches visible to the caller, using the trimmed
        // code.
        if (await _context.Branches.AnyAsync(b => b.Code == dto.Code.Trim(), cancellationToken))
            throw new InvalidOperationException($"Branch with code '{dto.Code}' already exists.");

        // The branch is assigned to the caller's tenant. It is created active and never as head
        // office, so this method cannot create a head office.
        var branch = new Branch
        {
            TenantId = _tenantContext.TenantId,
            Code = dto.Code.Trim(),
            Name = dto.Name.Trim(),
            Address = dto.Address,
            City = dto.City,
            Phone = dto.Phone,
            Email = dto.Email,
            TaxNumber = dto.TaxNumber,
            IsActive = true,
            IsHeadOffice = false
        };

        _context.Branches.Add(branch);
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "Branch",
            branch.PublicId,
            branch.Code,
            null,
            new { branch.Code, branch.Name },
            "Created company branch",
            cancellationToken);

        // The DTO is built after SaveChangesAsync, by which point a store-generated key has been
        // written back to branch.Id.
        return new BranchDto
        {
            Id = branch.Id,
            PublicId = branch.PublicId,
            Code = branch.Code,
            Name = branch.Name,
            Address = branch.Address,
            City = branch.City,
            Phone = branch.Phone,
            Email = branch.Email,
            TaxNumber = branch.TaxNumber,
            IsActive = branch.IsActive,
            IsHeadOffice = branch.IsHeadOffice
        };
    }

    public async Task<bool> ToggleBranchStatusAsync(int branchId, CancellationToken cancellationToken = default)
    {
        var branch = await _context.Branches.FirstOrDefaultAsync(b => b.Id == branchId, cancellationToken);
        // A head-office branch cannot be toggled. The method returns false for it, the same as for
        // a missing branch, and writes no audit entry.
        if (branch == null || branch.IsHeadOffice) return false;

        branch.IsActive = !branch.IsActive;
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Update,
            "Branch",
            branch.PublicId,
            branch.Code,
            null,
            new { branch.IsActive },
            $"Toggled branch status to {branch.IsActive}",
            cancellationToken);

        return true;
    }

    // --- Super Admin Company Tenant Management ---

    public async Task<bool> CreateTenantAsync(CreateTenantDto dto, CancellationToken cancellationToken = default)
    {
        string codeUpper = dto.Code.Trim().ToUpperInvariant();
        // Tenant codes are stored in upper case and checked for duplicates across all tenants. For
        // example, " acme " becomes "ACME" and clashes with an existing "ACME".
        if (await _context.Tenants.IgnoreQueryFilters().AnyAsync(t => t.Code == codeUpper, cancellationToken))
            throw new InvalidOperationException($"Company code '{codeUpper}' is already registered.");

        // The plan comes from the request if given, otherwise from the plan coded "PRO".
        // FirstOrDefaultAsync yields 0 when no such plan exists.
        int planId = dto.SubscriptionPlanId ?? await _context.SubscriptionPlans.IgnoreQueryFilters().Where(p => p.Code == "PRO").Select(p => p.Id).FirstOrDefaultAsync(cancellationToken);
        // A plan id of 0, whether sent explicitly or left by the lookup above, falls back to the
        // first plan returned. If no plans exist at all, planId stays 0.
        if (planId == 0)
            planId = await _context.SubscriptionPlans.IgnoreQueryFilters().Select(p => p.Id).FirstOrDefaultAsync(cancellationToken);

        // Blank settings take fixed defaults: currency "PKR" with the symbol "₨", the Windows time
        // zone id "Pakistan Standard Time", and the "theme-corporate" preset. A supplied currency
        // code is upper-cased.
        var tenant = new Tenant
        {
            Code = codeUpper,
            Name = dto.Name.Trim(),
            TaxNumber = dto.TaxNumber?.Trim(),
            BaseCurrencyCode = string.IsNullOrWhiteSpace(dto.BaseCurrencyCode) ? "PKR" : dto.BaseCurrencyCode.Trim().ToUpperInvariant(),
            BaseCurrencySymbol = string.IsNullOrWhiteSpace(dto.BaseCurrencySymbol) ? "₨" : dto.BaseCurrencySymbol.Trim(),
            TimeZone = string.IsNullOrWhiteSpace(dto.TimeZone) ? "Pakistan Standard Time" : dto.TimeZone.Trim(),
            Status = TenantStatus.Active,
            SubscriptionPlanId = planId,
            ThemePreset = string.IsNullOrWhiteSpace(dto.ThemePreset) ? "theme-corporate" : dto.ThemePreset.Trim()
        };

        _context.Tenants.Add(tenant);
        // The tenant is saved first so tenant.Id is available for the module rows, the
        // chart-of-accounts seeding and the admin user. Each step below saves separately, so a
        // failure partway through leaves the earlier steps committed.
        await _context.SaveChangesAsync(cancellationToken);

        // Seven modules are enabled for every new tenant. Their names are written as module rows
        // on the tenant.
        var modules = new[] { "Core Accounting", "Sales", "Purchases", "Inventory", "Banking", "Reporting", "Administration" };
        foreach (var mod in modules)
        {
            _context.TenantModules.Add(new TenantModule { TenantId = tenant.Id, ModuleName = mod, IsEnabled = true });
        }
        await _context.SaveChangesAsync(cancellationToken);

        // Seeding runs after the module rows are committed and before any admin user is created.
        await _accountingService.SeedStandardChartOfAccountsAsync(tenant.Id, cancellationToken);

        // An admin user is created only when both email and password are non-blank. If either is
        // missing, the tenant is provisioned with no users.
        if (!string.IsNullOrWhiteSpace(dto.AdminEmail) && !string.IsNullOrWhiteSpace(dto.AdminPassword))
        {
            // The user name defaults to the trimmed email when no user name is given.
            string adminUserName = !string.IsNullOrWhiteSpace(dto.AdminUserName) ? dto.AdminUserName.Trim() : dto.AdminEmail.Trim();
            var hasher = new PasswordHasher<ApplicationUser>();
            // No duplicate check is needed for this user, because the tenant was just created and
            // has no other users yet.
            var adminUser = new ApplicationUser
            {
                Id = Guid.NewGuid(),
                TenantId = tenant.Id,
                UserName = adminUserName,
                NormalizedUserName = adminUserName.ToUpperInvariant(),
                Email = dto.AdminEmail.Trim(),
                NormalizedEmail = dto.AdminEmail.Trim().ToUpperInvariant(),
                FullName = !string.IsNullOrWhiteSpace(dto.AdminFullName) ? dto.AdminFullName.Trim() : "Tenant Administrator",
                Title = "Company Owner / Administrator",
                EmailConfirmed = true,
                IsActive = true
            };
            adminUser.PasswordHash = hasher.HashPassword(adminUser, dto.AdminPassword);
            _context.Users.Add(adminUser);
            await _context.SaveChangesAsync(cancellationToken);

            // As in CreateUserAsync, the first role named "Tenant Owner" in any tenant is linked,
            // and the admin gets no role if none exists.
            var tenantOwnerRole = await _context.Roles.IgnoreQueryFilters().FirstOrDefaultAsync(r => r.Name == "Tenant Owner", cancellationToken);
            if (tenantOwnerRole != null)
            {
                _context.UserRoles.Add(new ApplicationUserRole { UserId = adminUser.Id, RoleId = tenantOwnerRole.Id });
                await _context.SaveChangesAsync(cancellationToken);
            }
        }

        // The entity id passed to the audit is a freshly generated Guid that is not stored on the
        // tenant.
        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "Tenant",
            Guid.NewGuid(),
            tenant.Name,
            null,
            new { tenant.Code, tenant.Name, AdminEmail = dto.AdminEmail },
            "Super Admin provisioned new company with Tenant Admin",
            cancellationToken);

        return true;
    }

    public async Task<List<TenantLookupDto>> GetTenantLookupsAsync(CancellationToken cancellationToken = default)
    {
        // Lists every tenant regardless of query filters, ordered by name. The projection runs in
        // the database, so only Id, Code and Name are read.
        return await _context.Tenants
            .IgnoreQueryFilters()
            .OrderBy(t => t.Name)
            .Select(t => new TenantLookupDto { Id = t.Id, Code = t.Code, Name = t.Name })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds a fixed catalog of seven module groups, marking each entry with whether the given set
    /// contains its key. The set's comparer decides matching, and GetRoleByIdAsync passes a
    /// case-insensitive one.
    /// </summary>
    private static List<PermissionModuleGroupDto> BuildPermissionGroups(HashSet<string> assigned)
    {
        return new List<PermissionModuleGroupDto>
        {
            new PermissionModuleGroupDto
            {
                // These keys are literals separate from Permissions.AllPermissions, which create
                // and update filter against. A key listed here but absent there can be shown but
                // never saved as assigned.
                ModuleName = "General Ledger & Accounting",
                ModuleIcon = "calculator",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Vouchers.View", DisplayName = "View Vouchers & Ledger", Description = "Inspect journal entries, cash/bank vouchers, and general ledger accounts.", IsAssigned = assigned.Contains("Vouchers.View") },
                    new() { PermissionKey = "Vouchers.Create", DisplayName = "Create Journal Vouchers", Description = "Draft new journal vouchers and financial adjustments.", IsAssigned = assigned.Contains("Vouchers.Create") },
                    new() { PermissionKey = "Vouchers.EditDraft", DisplayName = "Edit Draft Entries", Description = "Modify draft and unposted accounting entries.", IsAssigned = assigned.Contains("Vouchers.EditDraft") },
                    new() { PermissionKey = "Vouchers.Approve", DisplayName = "Approve Vouchers (Checker)", Description = "Review and approve pending draft vouchers.", IsAssigned = assigned.Contains("Vouchers.Approve") },
                    new() { PermissionKey = "Vouchers.Post", DisplayName = "Post Vouchers to GL", Description = "Final post transactions into the permanent General Ledger.", IsAssigned = assigned.Contains("Vouchers.Post") },
                    new() { PermissionKey = "Vouchers.Cancel", DisplayName = "Cancel Draft Vouchers", Description = "Void and cancel draft entries before ledger posting.", IsAssigned = assigned.Contains("Vouchers.Cancel") },
                    new() { PermissionKey = "Vouchers.Reverse", DisplayName = "Reverse Posted Entries", Description = "Generate balanced offset reversal transactions for posted vouchers.", IsAssigned = assigned.Contains("Vouchers.Reverse") },
                    new() { PermissionKey = "Accounts.Manage", DisplayName = "Manage Chart of Accounts", Description = "Add, edit, and organize 5-level Chart of Accounts hierarchy.", IsAssigned = assigned.Contains("Accounts.Manage") },
                    new() { PermissionKey = "FiscalYears.Manage", DisplayName = "Manage Fiscal Periods", Description = "Open, lock, and close accounting periods and fiscal years.", IsAssigned = assigned.Contains("FiscalYears.Manage") }
                }
            },
            new PermissionModuleGroupDto
            {
                ModuleName = "Sales & Receivables",
                ModuleIcon = "shopping-cart",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Sales.View", DisplayName = "View Sales Invoices & Receipts", Description = "View sales orders, customer tax invoices, and receipts.", IsAssigned = assigned.Contains("Sales.View") },
                    new() { PermissionKey = "Sales.Create", DisplayName = "Create Sales Invoices", Description = "Draft new customer sales invoices with tax calculations.", IsAssigned = assigned.Contains("Sales.Create") },
                    new() { PermissionKey = "Sales.Approve", DisplayName = "Approve Sales Orders", Description = "Authorize credit terms, special discounts, and draft invoices.", IsAssigned = assigned.Contains("Sales.Approve") },
                    new() { PermissionKey = "Sales.Post", DisplayName = "Post Invoices & Receipts", Description = "Post invoices to accounts receivable and record customer payments.", IsAssigned = assigned.Contains("Sales.Post") },
                    new() { PermissionKey = "Customers.Manage", DisplayName = "Manage Customers & Credit Limits", Description = "Maintain customer accounts, credit limits, and contact profiles.", IsAssigned = assigned.Contains("Customers.Manage") }
                }
            },
            new PermissionModuleGroupDto
            {
                ModuleName = "Purchases & Payables",
                ModuleIcon = "truck",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Purchases.View", DisplayName = "View Purchase Bills", Description = "Access purchase bills, vendor orders, and payment records.", IsAssigned = assigned.Contains("Purchases.View") },
                    new() { PermissionKey = "Purchases.Create", DisplayName = "Create Purchase Bills", Description = "Draft vendor bills, landed costs, and purchase receipts.", IsAssigned = assigned.Contains("Purchases.Create") },
                    new() { PermissionKey = "Purchases.Approve", DisplayName = "Approve Vendor Bills", Description = "Authorize purchase orders and pending supplier invoices.", IsAssigned = assigned.Contains("Purchases.Approve") },
                    new() { PermissionKey = "Purchases.Post", DisplayName = "Post Bills & Payables", Description = "Finalize purchase bills and process vendor payment disbursements.", IsAssigned = assigned.Contains("Purchases.Post") },
                    new() { PermissionKey = "Vendors.Manage", DisplayName = "Manage Vendors & Suppliers", Description = "Create and update supplier master files and payment terms.", IsAssigned = assigned.Contains("Vendors.Manage") }
                }
            },
            new PermissionModuleGroupDto
            {
                ModuleName = "Inventory & Warehouses",
                ModuleIcon = "archive",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Inventory.View", DisplayName = "View Stock & Valuation", Description = "Monitor real-time inventory balances and valuation.", IsAssigned = assigned.Contains("Inventory.View") },
                    new() { PermissionKey = "Inventory.Manage", DisplayName = "Manage Products & Categories", Description = "Define items, SKU codes, barcodes, and units of measure.", IsAssigned = assigned.Contains("Inventory.Manage") },
                    new() { PermissionKey = "Inventory.Adjust", DisplayName = "Stock Adjustments & Counts", Description = "Record physical stock adjustments, damage write-offs, and variances.", IsAssigned = assigned.Contains("Inventory.Adjust") },
                    new() { PermissionKey = "Inventory.Transfer", DisplayName = "Inter-Warehouse Transfers", Description = "Execute stock movements across branches and warehouses.", IsAssigned = assigned.Contains("Inventory.Transfer") }
                }
            },
            new PermissionModuleGroupDto
            {
                ModuleName = "Banking & Cash",
                ModuleIcon = "building-library",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Banking.View", DisplayName = "View Bank & Cash Registers", Description = "View bank ledger accounts, cash registers, and transaction histories.", IsAssigned = assigned.Contains("Banking.View") },
                    new() { PermissionKey = "Banking.Transfer", DisplayName = "Fund & Bank Transfers", Description = "Execute internal money transfers between bank and cash accounts.", IsAssigned = assigned.Contains("Banking.Transfer") },
                    new() { PermissionKey = "Banking.Reconcile", DisplayName = "Bank Reconciliation", Description = "Perform bank statement reconciliation and match uncleared cheques.", IsAssigned = assigned.Contains("Banking.Reconcile") }
                }
            },
            new PermissionModuleGroupDto
            {
                ModuleName = "Financial Reporting & BI",
                ModuleIcon = "chart-bar",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Reports.View", DisplayName = "View Financial Reports", Description = "Run Balance Sheet, Profit & Loss, Trial Balance, and Aging Reports.", IsAssigned = assigned.Contains("Reports.View") },
                    new() { PermissionKey = "Reports.Export", DisplayName = "Export Reports (PDF/Excel)", Description = "Export financial reports to formal PDF printouts and Excel spreadsheets.", IsAssigned = assigned.Contains("Reports.Export") }
                }
            },
            new PermissionModuleGroupDto
            {
                ModuleName = "System Administration",
                ModuleIcon = "cog",
                Permissions = new List<PermissionItemDto>
                {
                    new() { PermissionKey = "Users.Manage", DisplayName = "Manage Users & Branch Access", Description = "Create users, assign branches, reset passwords, and lock accounts.", IsAssigned = assigned.Contains("Users.Manage") },
                    new() { PermissionKey = "Roles.Manage", DisplayName = "Manage Roles & Permissions", Description = "Create custom roles and customize granular permission matrix.", IsAssigned = assigned.Contains("Roles.Manage") },
                    new() { PermissionKey = "AuditLog.View", DisplayName = "View Audit Trail", Description = "Inspect tamper-evident system logs and user audit records.", IsAssigned = assigned.Contains("AuditLog.View") },
                    new() { PermissionKey = "Subscriptions.Manage", DisplayName = "Manage SaaS Subscription", Description = "Manage company billing, tier upgrades, and feature subscriptions.", IsAssigned = assigned.Contains("Subscriptions.Manage") }
                }
            }
        };
    }
}
