/*
 * Resolves the current caller's tenant, branch, user, role and settings from the HTTP request. For
 * the tenant values, a SaaS Super Admin's session choices come first. A branch chosen in the
 * session is used when CanAccessBranch allows it. Token claims, request items and fixed defaults
 * fill the rest. Every property is recomputed from IHttpContextAccessor on each read, so results
 * follow the current request. With no HttpContext, as on the desktop, there are no claims and
 * defaults apply, except that TenantId returns 1 and CanAccessBranch allows every branch.
 */
using Microsoft.AspNetCore.Http;
using System.Security.Claims;
using SaaS.Application.Interfaces;

namespace SaaS.Infrastructure.Services;

public class TenantContext : ITenantContext
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public TenantContext(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    /// <summary>
    /// User is null when there is no request, and each claim lookup below then falls to its
    /// default.
    /// </summary>
    private ClaimsPrincipal? User => _httpContextAccessor.HttpContext?.User;

    public int TenantId
    {
        get
        {
            // 1. Check Session for Super Admin workspace switch
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session != null)
            {
                // Super admin is recognized by role membership or by the first role claim. Only
                // that role reads ActiveTenantId; other users go straight to their claim.
                var role = User?.IsInRole("SaaS Super Admin") == true ? "SaaS Super Admin" : UserRole;
                if (role == "SaaS Super Admin")
                {
                    var activeTenantId = session.GetInt32("ActiveTenantId");
                    // A stored zero or negative id is ignored, and resolution goes on to the
                    // TenantId claim.
                    if (activeTenantId.HasValue && activeTenantId.Value > 0)
                    {
                        return activeTenantId.Value;
                    }
                }
            }

            // 2. Fall back to JWT claim
            var claim = User?.FindFirst("TenantId");
            if (claim != null && int.TryParse(claim.Value, out var tenantId))
            {
                return tenantId;
            }

            // Items is the third source, used when neither session nor claim gave a tenant. Only a
            // stored int is accepted, so a string "5" placed there is skipped.
            if (_httpContextAccessor.HttpContext?.Items.TryGetValue("TenantId", out var tenantIdItem) == true &&
                tenantIdItem is int resolvedTenantId)
            {
                return resolvedTenantId;
            }

            // Only the desktop, with no request, works in tenant 1; a request that names no tenant gets none
            if (_httpContextAccessor.HttpContext != null)
            {
                throw new UnauthorizedAccessException("The request carries no tenant.");
            }

            return 1; // Default to tenant 1
        }
    }

    /// <summary>
    /// Follows the same session-then-claim order as TenantId but never throws; with neither source
    /// it returns DEFAULT, as TenantName returns Default Company.
    /// </summary>
    public string TenantCode
    {
        get
        {
            // 1. Check Session for Super Admin workspace switch
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session != null)
            {
                var role = User?.IsInRole("SaaS Super Admin") == true ? "SaaS Super Admin" : UserRole;
                if (role == "SaaS Super Admin")
                {
                    var activeTenantCode = session.GetString("ActiveTenantCode");
                    if (!string.IsNullOrEmpty(activeTenantCode))
                    {
                        return activeTenantCode;
                    }
                }
            }

            // 2. Fall back to JWT claim
            return User?.FindFirst("TenantCode")?.Value ?? "DEFAULT";
        }
    }

    public string TenantName
    {
        get
        {
            // 1. Check Session for Super Admin workspace switch
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session != null)
            {
                var role = User?.IsInRole("SaaS Super Admin") == true ? "SaaS Super Admin" : UserRole;
                if (role == "SaaS Super Admin")
                {
                    var activeTenantName = session.GetString("ActiveTenantName");
                    if (!string.IsNullOrEmpty(activeTenantName))
                    {
                        return activeTenantName;
                    }
                }
            }

            // 2. Fall back to JWT claim
            return User?.FindFirst("TenantName")?.Value ?? "Default Company";
        }
    }

    public int? CurrentBranchId
    {
        get
        {
            // 1. Check Session first for user-selected workspace branch context switch
            var session = _httpContextAccessor.HttpContext?.Session;
            if (session != null)
            {
                var activeBranchId = session.GetInt32("ActiveBranchId");
                // A session branch counts only if CanAccessBranch allows it. For example,
                // ActiveBranchId 7 for a Cashier whose BranchId claims are 3 and 5 is refused, and
                // resolution moves on to DefaultBranchId.
                if (activeBranchId.HasValue && CanAccessBranch(activeBranchId.Value))
                {
                    return activeBranchId.Value;
                }
            }

            // 2. Try DefaultBranchId from JWT claims
            var defaultBranchClaim = User?.FindFirst("DefaultBranchId");
            if (defaultBranchClaim != null && int.TryParse(defaultBranchClaim.Value, out var defaultBranchId))
            {
                return defaultBranchId;
            }

            // 3. Fallback to BranchId claim
            var branchClaim = User?.FindFirst("BranchId");
            // FindFirst takes only the first BranchId claim, though a user can carry several, as
            // AuthorizedBranchIds reads them.
            if (branchClaim != null && int.TryParse(branchClaim.Value, out var branchId))
            {
                return branchId;
            }

            return null; // Null means Global/HQ access
        }
    }

    /// <summary>
    /// Read from claims only, so a session branch switch changes CurrentBranchId but not this code
    /// or CurrentBranchName.
    /// </summary>
    public string CurrentBranchCode
    {
        get
        {
            return User?.FindFirst("CurrentBranchCode")?.Value ?? "HQ";
        }
    }

    public string CurrentBranchName
    {
        get
        {
            return User?.FindFirst("CurrentBranchName")?.Value ?? "Head Office";
        }
    }

    public Guid? UserId
    {
        get
        {
            var claim = User?.FindFirst(ClaimTypes.NameIdentifier);
            if (claim != null && Guid.TryParse(claim.Value, out var userId))
            {
                return userId;
            }
            return null;
        }
    }

    public string UserName => User?.Identity?.Name ?? "system";

    /// <summary>
    /// Only the first role claim is read; the role checks in HasPermission and CanAccessBranch
    /// compare against this single value.
    /// </summary>
    public string UserRole => User?.FindFirst(ClaimTypes.Role)?.Value ?? "Viewer";

    /// <summary>
    /// A claim value is kept only when it is non-empty and not USD, so both USD and a missing claim
    /// yield PKR. The symbol likewise replaces empty, ? or $ with ₨.
    /// </summary>
    public string BaseCurrencyCode => User?.FindFirst("BaseCurrencyCode")?.Value is { Length: > 0 } v && v != "USD" ? v : "PKR";
    public string BaseCurrencySymbol => User?.FindFirst("BaseCurrencySymbol")?.Value is { Length: > 0 } v && v != "?" && v != "$" ? v : "₨";
    public string TimeZone => User?.FindFirst("TimeZone")?.Value ?? "Pakistan Standard Time";

    public bool IsAuthenticated => User?.Identity?.IsAuthenticated ?? false;

    /// <summary>
    /// True when role membership or the first role claim names SaaS Super Admin.
    /// </summary>
    public bool IsSuperAdmin => User?.IsInRole("SaaS Super Admin") == true || UserRole == "SaaS Super Admin" || User?.FindFirst(ClaimTypes.Role)?.Value == "SaaS Super Admin";

    public IReadOnlyList<int> AuthorizedBranchIds
    {
        get
        {
            // Each BranchId claim is parsed, and anything non-numeric or not positive is dropped,
            // so claims 3, x, 0 and 5 give 3 and 5. With no user, the list is empty.
            var claims = User?.FindAll("BranchId").Select(c => int.TryParse(c.Value, out int id) ? id : 0).Where(x => x > 0).ToList();
            return claims is { Count: > 0 } ? claims : new List<int>();
        }
    }

    public IReadOnlyList<string> EnabledModules
    {
        get
        {
            var claims = User?.FindAll("EnabledModule").Select(c => c.Value).ToList();
            // With no EnabledModule claims, the seven listed modules are returned, so a user
            // lacking these claims still has all of them.
            return claims is { Count: > 0 } ? claims : new List<string> { "Core Accounting", "Sales", "Purchases", "Inventory", "Banking", "Reporting", "Administration" };
        }
    }

    public IReadOnlyList<string> UserPermissions
    {
        get
        {
            var claims = User?.FindAll("Permission").Select(c => c.Value).ToList();
            return claims is { Count: > 0 } ? claims : new List<string>();
        }
    }

    public bool HasModule(string moduleName)
    {
        // Comparison ignores case, so sales matches Sales.
        return EnabledModules.Contains(moduleName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The three admin roles pass before the permission list is read. Others need a
    /// case-insensitive match among their Permission claims, and with none every check fails.
    /// </summary>
    public bool HasPermission(string permission)
    {
        // Super Admin / Tenant Owner / Company Admin have full permissions
        if (UserRole == "SaaS Super Admin" || UserRole == "Tenant Owner" || UserRole == "Company Administrator")
        {
            return true;
        }

        return UserPermissions.Contains(permission, StringComparer.OrdinalIgnoreCase);
    }

    public bool CanAccessBranch(int branchId)
    {
        // With no request (the desktop), the local operator works with Global/HQ access, as CurrentBranchId's null says
        if (_httpContextAccessor.HttpContext == null)
        {
            return true;
        }

        // Super Admin / Company Admin / Tenant Owner have global access to all branches
        if (UserRole == "SaaS Super Admin" || UserRole == "Tenant Owner" || UserRole == "Company Administrator")
        {
            return true;
        }

        // Other roles need the branch among their BranchId claims; an empty list refuses every
        // branch.
        return AuthorizedBranchIds.Contains(branchId);
    }
}
