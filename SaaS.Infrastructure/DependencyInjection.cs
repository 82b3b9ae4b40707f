using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.Interfaces;
using SaaS.Domain.Constants;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using SaaS.Infrastructure.Persistence;
using SaaS.Infrastructure.Services;
using SaaS.Modules.Accounting.Services;
using SaaS.Modules.Administration.Services;
using SaaS.Modules.Banking.Services;
using SaaS.Modules.Inventory.Services;
using SaaS.Modules.Purchases.Services;
using SaaS.Modules.Reporting.Services;
using SaaS.Modules.Sales.Services;
using SaaS.Modules.Subscriptions.Services;

namespace SaaS.Infrastructure;

/// <summary>
/// The composition root: the one place that puts the program together, for the desktop and the tests alike.
/// </summary>
public static class DependencyInjection
{
    /// <summary>
    /// Registers the database at <paramref name="databasePath"/> and every service the desktop resolves;
    /// the licence state and Excel workbook live in the same folder.
    /// </summary>
    public static IServiceCollection AddSaaSApplication(this IServiceCollection services, string databasePath)
    {
        services.AddHttpContextAccessor();
        services.AddScoped<ITenantContext, TenantContext>();
        services.AddDbContext<AppDbContext>(options => options.UseSqlite($"Data Source={databasePath}"));
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<AppDbContext>());

        services.AddScoped<IAuditService, AuditService>();
        services.AddScoped<ISequenceService, SequenceService>();
        services.AddSingleton<IPdfReportGenerator, QuestPdfReportGenerator>();
        var appDataFolder = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        services.AddSingleton<ILicenseSecurityService>(new LicenseSecurityService(appDataFolder));
        services.AddScoped<IExcelStorageSyncService>(sp => new ExcelStorageSyncService(sp.GetRequiredService<IApplicationDbContext>(), appDataFolder));

        services.AddScoped<IAccountingService, AccountingService>();
        services.AddScoped<IFiscalYearService, FiscalYearService>();
        services.AddScoped<IVoucherService, VoucherService>();
        services.AddScoped<ISalesService, SalesService>();
        services.AddScoped<IPurchaseService, PurchaseService>();
        services.AddScoped<IInventoryService, InventoryService>();
        services.AddScoped<IBankingService, BankingService>();
        services.AddScoped<IReportingService, ReportingService>();
        services.AddScoped<ISubscriptionService, SubscriptionService>();
        services.AddScoped<IAdministrationService, AdministrationService>();
        return services;
    }

    /// <summary>
    /// Creates the database when it is missing and seeds what the program needs to start: tenant 1
    /// on the "PRO" plan with its modules, its head-office branch, the "Tenant Owner" system role that
    /// AdministrationService gives a new company's admin, and the standard chart of accounts.
    /// </summary>
    public static async Task InitializeDatabaseAsync(this IServiceProvider services, CancellationToken cancellationToken = default)
    {
        using var scope = services.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        await context.Database.EnsureCreatedAsync(cancellationToken);
        // Committed data stays in the one .db file (no -wal beside it), the file MainWindow's backup copies
        await context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=DELETE", cancellationToken);

        if (!await context.Tenants.AnyAsync(t => t.Id == 1, cancellationToken))
        {
            var plan = new SubscriptionPlan { Code = "PRO", Name = "Professional", IsActive = true };
            context.Tenants.Add(new Tenant
            {
                Id = 1,
                Code = "DEFAULT",
                Name = "Default Company",
                BaseCurrencyCode = "PKR",
                BaseCurrencySymbol = "₨",
                TimeZone = "Pakistan Standard Time",
                Status = TenantStatus.Active,
                SubscriptionPlan = plan,
                ThemePreset = "theme-corporate",
                Modules = new[] { "Core Accounting", "Sales", "Purchases", "Inventory", "Banking", "Reporting", "Administration" }
                    .Select(m => new TenantModule { TenantId = 1, ModuleName = m, IsEnabled = true, EnabledAtUtc = DateTime.UtcNow })
                    .ToList()
            });
            context.Branches.Add(new Branch { Id = 1, TenantId = 1, Code = "HQ", Name = "Head Office", IsActive = true, IsHeadOffice = true });
            await context.SaveChangesAsync(cancellationToken);
        }

        if (!await context.Roles.AnyAsync(r => r.TenantId == null && r.Name == "Tenant Owner", cancellationToken))
        {
            var owner = new ApplicationRole { Id = Guid.NewGuid(), Name = "Tenant Owner", NormalizedName = "TENANT OWNER", IsSystemRole = true };
            owner.Permissions.AddRange(Permissions.AllPermissions.Select(p => new RolePermission { PermissionName = p }));
            context.Roles.Add(owner);
            await context.SaveChangesAsync(cancellationToken);
        }

        await scope.ServiceProvider.GetRequiredService<IAccountingService>().SeedStandardChartOfAccountsAsync(1, cancellationToken);
    }
}
