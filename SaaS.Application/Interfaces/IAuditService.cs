/*
 * Declares audit logging: recording an action on an entity with optional before and after values
 * and a reason, and reading logs back filtered by entity type and date range.
 */
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Application.Interfaces
{
    public interface IAuditService
    {
        Task LogAuditAsync(AuditAction action, string entityType, Guid? entityPublicId, string entityIdentifier, object? oldValues = null, object? newValues = null, string? reason = null, CancellationToken cancellationToken = default);
        /// <summary>
        /// skip defaults to 0 and take to 50, so a call with no arguments asks for the first page
        /// of 50.
        /// </summary>
        Task<List<AuditLog>> GetAuditLogsAsync(string? entityType = null, DateTime? fromDate = null, DateTime? toDate = null, int skip = 0, int take = 50, CancellationToken cancellationToken = default);
    }
}
