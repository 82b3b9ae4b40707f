/*
 * Reads subscription data and switches per-tenant modules through the application database
 * context. Plan and tenant reads bypass global query filters. Active plans are listed, and the
 * current tenant is loaded with its plan and modules using the ID from the tenant context. Module
 * toggling upserts a TenantModule row, saves it, then writes an audit entry.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Modules.Subscriptions.Services;

public interface ISubscriptionService
{
    Task<List<SubscriptionPlan>> GetPlansAsync(CancellationToken cancellationToken = default);
    Task<Tenant> GetTenantSubscriptionAsync(CancellationToken cancellationToken = default);
    Task<bool> ToggleTenantModuleAsync(string moduleName, bool isEnabled, CancellationToken cancellationToken = default);
}

public class SubscriptionService : ISubscriptionService
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;
    private readonly IAuditService _auditService;

    public SubscriptionService(IApplicationDbContext context, ITenantContext tenantContext, IAuditService auditService)
    {
        _context = context;
        _tenantContext = tenantContext;
        _auditService = auditService;
    }

    public async Task<List<SubscriptionPlan>> GetPlansAsync(CancellationToken cancellationToken = default)
    {
         // IgnoreQueryFilters removes any global filters, so only the IsActive condition limits
         // which plans come back.
         return await _context.SubscriptionPlans.IgnoreQueryFilters().Where(p => p.IsActive).ToListAsync(cancellationToken);
    }

    public async Task<Tenant> GetTenantSubscriptionAsync(CancellationToken cancellationToken = default)
    {
        // Filters are bypassed here too, so the tenant is matched solely by the ID held in the
        // tenant context.
        var tenant = await _context.Tenants.IgnoreQueryFilters()
            .Include(t => t.SubscriptionPlan)
            .Include(t => t.Modules)
            .FirstOrDefaultAsync(t => t.Id == _tenantContext.TenantId, cancellationToken);
            
        return tenant!;
    }

    public async Task<bool> ToggleTenantModuleAsync(string moduleName, bool isEnabled, CancellationToken cancellationToken = default)
    {
        var module = await _context.TenantModules.FirstOrDefaultAsync(m => m.ModuleName == moduleName, cancellationToken);
        // The first row with a matching name is reused; when none exists, a new row is created for
        // the current tenant.
        if (module == null)
        {
             module = new TenantModule 
             { 
                 TenantId = _tenantContext.TenantId, 
                 ModuleName = moduleName, 
                 IsEnabled = isEnabled, 
                 EnabledAtUtc = DateTime.UtcNow 
             };
             _context.TenantModules.Add(module);
        }
        else
        {
            // Only the flag changes here; EnabledAtUtc keeps its original value.
            module.IsEnabled = isEnabled;
        }

        await _context.SaveChangesAsync(cancellationToken);
        await _auditService.LogAuditAsync(AuditAction.Update, "TenantModule", null, moduleName, null, new { Enabled = isEnabled }, $"Toggled module {moduleName} to {isEnabled}", cancellationToken);
        
        return true;
    }
}
