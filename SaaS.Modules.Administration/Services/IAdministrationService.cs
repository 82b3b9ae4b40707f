/*
 * Declares the administration operations over users, roles and their permissions, branches and
 * tenants, each asynchronous and cancellable. Users and roles are addressed by Guid, branches by
 * int. Reads return DTO lists or single DTOs. Creates return the created DTO, except tenant
 * creation, which returns only a bool, as do the status toggles, the permission update and role
 * deletion.
 */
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
    public interface IAdministrationService
    {
        // Users
        Task<List<UserDto>> GetUsersAsync(CancellationToken cancellationToken = default);
        Task<UserDto> GetUserByIdAsync(Guid userId, CancellationToken cancellationToken = default);
        Task<UserDto> CreateUserAsync(CreateUserDto dto, CancellationToken cancellationToken = default);
        Task<UserDto> UpdateUserAsync(UpdateUserDto dto, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes only the user id, so no target status is passed in.
        /// </summary>
        Task<bool> ToggleUserStatusAsync(Guid userId, CancellationToken cancellationToken = default);

        // Roles
        Task<List<RoleDto>> GetRolesAsync(CancellationToken cancellationToken = default);
        Task<RoleDetailDto> GetRoleByIdAsync(Guid roleId, CancellationToken cancellationToken = default);
        Task<RoleDto> CreateRoleAsync(CreateRoleDto dto, CancellationToken cancellationToken = default);
        /// <summary>
        /// There is no separate role id parameter, so the role must be identified inside the DTO.
        /// </summary>
        Task<bool> UpdateRolePermissionsAsync(UpdateRolePermissionsDto dto, CancellationToken cancellationToken = default);
        Task<bool> DeleteRoleAsync(Guid roleId, CancellationToken cancellationToken = default);

        // Branches
        Task<List<BranchDto>> GetBranchesAsync(CancellationToken cancellationToken = default);
        Task<BranchDto> CreateBranchAsync(CreateBranchDto dto, CancellationToken cancellationToken = default);
        Task<bool> ToggleBranchStatusAsync(int branchId, CancellationToken cancellationToken = default);

        // Tenants (SaaS)
        Task<bool> CreateTenantAsync(CreateTenantDto dto, CancellationToken cancellationToken = default);
        Task<List<TenantLookupDto>> GetTenantLookupsAsync(CancellationToken cancellationToken = default);
    }
}
