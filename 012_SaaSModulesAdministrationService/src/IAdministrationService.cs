using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SaaS.Application.Interfaces;
using SaaS.Application.DTOs;
using SaaS.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using System.Threading;
namespace SaaS.Modules.Administration.Services
{
    /// <summary>
    /// Contract for the administration area. Every member is async and takes an optional
    /// cancellation token that defaults to none, so callers may omit it.
    /// </summary>
    public interface IAdministrationService
    {
        // Users
        Task<System.Collections.Generic.List<SaaS.Application.DTOs.UserDto>> GetUsersAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<SaaS.Application.DTOs.UserDto> GetUserByIdAsync(Guid userId, System.Threading.CancellationToken cancellationToken = default);
        Task<SaaS.Application.DTOs.UserDto> CreateUserAsync(SaaS.Application.DTOs.CreateUserDto dto, System.Threading.CancellationToken cancellationToken = default);
        Task<SaaS.Application.DTOs.UserDto> UpdateUserAsync(SaaS.Application.DTOs.UpdateUserDto dto, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns a bool rather than the updated user, so callers have to re-read the user to see
        /// its new status.
        /// </summary>
        Task<bool> ToggleUserStatusAsync(Guid userId, System.Threading.CancellationToken cancellationToken = default);

        // Roles
        Task<System.Collections.Generic.List<SaaS.Application.DTOs.RoleDto>> GetRolesAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<SaaS.Application.DTOs.RoleDetailDto> GetRoleByIdAsync(Guid roleId, System.Threading.CancellationToken cancellationToken = default);
        Task<SaaS.Application.DTOs.RoleDto> CreateRoleAsync(SaaS.Application.DTOs.CreateRoleDto dto, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// The role to change is identified inside the DTO rather than by a separate id parameter.
        /// </summary>
        Task<bool> UpdateRolePermissionsAsync(SaaS.Application.DTOs.UpdateRolePermissionsDto dto, System.Threading.CancellationToken cancellationToken = default);
        Task<bool> DeleteRoleAsync(Guid roleId, System.Threading.CancellationToken cancellationToken = default);

        // Branches
        Task<System.Collections.Generic.List<SaaS.Application.DTOs.BranchDto>> GetBranchesAsync(System.Threading.CancellationToken cancellationToken = default);
        Task<SaaS.Application.DTOs.BranchDto> CreateBranchAsync(SaaS.Application.DTOs.CreateBranchDto dto, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Branches are keyed by an int, unlike users and roles, which use Guid ids; do not mix the
        /// two key types when wiring callers.
        /// </summary>
        Task<bool> ToggleBranchStatusAsync(int branchId, System.Threading.CancellationToken cancellationToken = default);

        // Tenants (SaaS)
        Task<bool> CreateTenantAsync(SaaS.Application.DTOs.CreateTenantDto dto, System.Threading.CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns lookup DTOs for selection lists, not full tenant records.
        /// </summary>
        Task<System.Collections.Generic.List<SaaS.Application.DTOs.TenantLookupDto>> GetTenantLookupsAsync(System.Threading.CancellationToken cancellationToken = default);
    }
}
