/*
 * Exposes the context of the current request: tenant, current branch, signed-in user, base
 * currency and time zone, plus the branches, modules and permissions that are available.
 */
using System;
using System.Collections.Generic;

namespace SaaS.Application.Interfaces
{
    public interface ITenantContext
    {
        int TenantId { get; }
        string TenantCode { get; }
        string TenantName { get; }
        
        /// <summary>
        /// The branch and user members are nullable, so consumers must handle a context with no
        /// branch selected or no known user.
        /// </summary>
        int? CurrentBranchId { get; }
        string? CurrentBranchCode { get; }
        string? CurrentBranchName { get; }
        
        Guid? UserId { get; }
        string? UserName { get; }
        string? UserRole { get; }
        
        string BaseCurrencyCode { get; }
        string BaseCurrencySymbol { get; }
        string TimeZone { get; }
        
        bool IsAuthenticated { get; }
        bool IsSuperAdmin { get; }
        
        IReadOnlyList<int> AuthorizedBranchIds { get; }
        IReadOnlyList<string> EnabledModules { get; }
        IReadOnlyList<string> UserPermissions { get; }

        bool HasModule(string moduleName);
        bool HasPermission(string permission);
        bool CanAccessBranch(int branchId);
    }
}
