/*
 * Records audit entries stamped with the caller's tenant, branch and user from ITenantContext, and
 * reads them back as filtered, paged lists. LogAuditAsync writes and saves one entry per call,
 * while GetAuditLogsAsync narrows an untracked query by its optional filters before paging it
 * newest first.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Infrastructure.Services;

public class AuditService : IAuditService
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;

    public AuditService(IApplicationDbContext context, ITenantContext tenantContext)
    {
        _context = context;
        _tenantContext = tenantContext;
    }

    public async Task LogAuditAsync(
        AuditAction action,
        string entityType,
        Guid? entityPublicId,
        string entityIdentifier,
        object? oldValues = null,
        object? newValues = null,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        // Old and new values become JSON only when given, so a null stays null rather than the
        // text "null". The entry is saved before the method returns, so it does not wait on any
        // later save by the caller.
        var auditLog = new AuditLog
        {
            TenantId = _tenantContext.TenantId,
            BranchId = _tenantContext.CurrentBranchId,
            UserId = _tenantContext.UserId,
            UserName = _tenantContext.UserName,
            Action = action,
            EntityType = entityType,
            EntityPublicId = entityPublicId,
            EntityIdentifier = entityIdentifier,
            TimestampUtc = DateTime.UtcNow,
            OldValuesJson = oldValues != null ? JsonSerializer.Serialize(oldValues) : null,
            NewValuesJson = newValues != null ? JsonSerializer.Serialize(newValues) : null,
            Reason = reason
        };

        _context.AuditLogs.Add(auditLog);
        await _context.SaveChangesAsync(cancellationToken);
    }

    public async Task<List<AuditLog>> GetAuditLogsAsync(
        string? entityType = null,
        DateTime? fromDate = null,
        DateTime? toDate = null,
        int skip = 0,
        int take = 50,
        CancellationToken cancellationToken = default)
    {
        var query = _context.AuditLogs
            .AsNoTracking()
            .AsQueryable();

        // A null, empty or whitespace entityType applies no type filter.
        if (!string.IsNullOrWhiteSpace(entityType))
        {
            query = query.Where(a => a.EntityType == entityType);
        }

        // Both bounds are inclusive and compared as given against UTC timestamps, so a toDate at
        // midnight leaves out entries written later that same day.
        if (fromDate.HasValue)
        {
            query = query.Where(a => a.TimestampUtc >= fromDate.Value);
        }

        if (toDate.HasValue)
        {
            query = query.Where(a => a.TimestampUtc <= toDate.Value);
        }

        // Ordering comes before Skip and Take so pages follow newest first. With take 50, page
        // three is skip 100.
        return await query.OrderByDescending(a => a.TimestampUtc).Skip(skip).Take(take).ToListAsync(cancellationToken);
    }
}
