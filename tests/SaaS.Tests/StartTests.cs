/*
 * Checks the fully composed program against a real SQLite file. Initialization must seed exactly
 * one tenant, a head-office branch, an owner role and a chart of accounts. Sequence numbers must
 * count separately per prefix, branch and year. A plain file copy of the database must open as a
 * working program. Each test starts its own TestApp, so no test sees another's data.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Constants;
using SaaS.Domain.Enums;
using SaaS.Infrastructure;
using SaaS.Modules.Administration.Services;

namespace SaaS.Tests;

public class StartTests
{
    [Fact]
    public async Task Program_starts_on_a_seeded_database()
    {
        using var app = await TestApp.StartAsync();
        // Initialization runs a second time here, and the Single calls below would throw if it had
        // added another tenant, branch or role.
        await app.Services.InitializeDatabaseAsync(); // a second start seeds nothing twice
        var db = app.Get<IApplicationDbContext>();

        var tenant = await db.Tenants.Include(t => t.SubscriptionPlan).SingleAsync();
        Assert.Equal(1, tenant.Id);
        Assert.Equal("PRO", tenant.SubscriptionPlan!.Code);
        Assert.True((await db.Branches.SingleAsync()).IsHeadOffice);
        var owner = Assert.Single(await app.Get<IAdministrationService>().GetRolesAsync());
        // The owner's permission count is compared with every constant in
        // Permissions.AllPermissions, so adding a permission needs no change here.
        Assert.Equal(("Tenant Owner", true, Permissions.AllPermissions.Count), (owner.Name, owner.IsSystemRole, owner.PermissionCount));

        var posting = await app.Get<IAccountingService>().GetFlatAccountsAsync();
        // Each of these seven codes must be a detail-level account that takes direct postings.
        foreach (var code in new[] { "1111", "1121", "1131", "2111", "2121", "4110", "5110" })
        {
            var account = Assert.Single(posting, a => a.Code == code);
            Assert.True(account.AllowDirectPosting);
            Assert.Equal(AccountLevel.Detail, account.Level);
        }
        // 1110 is seeded but must refuse direct postings.
        Assert.False(posting.Single(a => a.Code == "1110").AllowDirectPosting);
        // The flat list must contain every account row, so it hides none.
        Assert.Equal(posting.Count, await db.Accounts.CountAsync());

        // Tenant 1 is the desktop's default only: a request that names no tenant is refused
        var http = app.Get<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
        // A bare HttpContext with an empty in-memory session stands for a web request that has
        // chosen no tenant, so resolving TenantId must throw.
        http.HttpContext = new Microsoft.AspNetCore.Http.DefaultHttpContext();
        var cache = new Microsoft.Extensions.Caching.Distributed.MemoryDistributedCache(Microsoft.Extensions.Options.Options.Create(new Microsoft.Extensions.Caching.Memory.MemoryDistributedCacheOptions()));
        http.HttpContext.Features.Set<Microsoft.AspNetCore.Http.Features.ISessionFeature>(new Microsoft.AspNetCore.Session.SessionFeature
        {
            Session = new Microsoft.AspNetCore.Session.DistributedSession(cache, "s", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1), () => true, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance, true)
        });
        Assert.Throws<UnauthorizedAccessException>(() => app.Get<ITenantContext>().TenantId);
        http.HttpContext = null;
    }

    [Fact]
    public async Task Sequence_numbers_count_up_per_type_branch_and_year()
    {
        using var app = await TestApp.StartAsync();
        var sequences = app.Get<ISequenceService>();

        // The number is the prefix, the year and a five-digit counter. A new year or a new prefix
        // starts again at 00001.
        Assert.Equal("JV-2026-00001", await sequences.GetNextNumberAsync("JV", 1, 2026));
        Assert.Equal("JV-2026-00002", await sequences.GetNextNumberAsync("JV", 1, 2026));
        Assert.Equal("JV-2027-00001", await sequences.GetNextNumberAsync("JV", 1, 2027));
        Assert.Equal("INV-2026-00001", await sequences.GetNextNumberAsync("INV", 1, 2026));
        // Branch 1 adds nothing to the number, while branch 2 inserts B2 after the prefix and
        // keeps its own counter.
        Assert.Equal("JV-B2-2026-00001", await sequences.GetNextNumberAsync("JV", 2, 2026));
    }

    [Fact]
    public async Task Backup_copy_of_the_database_file_holds_what_was_committed()
    {
        using var app = await TestApp.StartAsync();
        await app.Get<ISalesService>().CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme" });

        // MainWindow's backup copies the one database file while the program holds it open
        var backup = Path.Combine(app.Folder, "backup.db");
        // The file is copied while the provider still holds it open, so the committed customer
        // must already be readable from the copy alone.
        File.Copy(Path.Combine(app.Folder, "SaaSAccounting_Local.db"), backup);

        // A second provider is pointed at the copy and never initialized, so it can read only what
        // the copy holds.
        using var restored = new ServiceCollection().AddSaaSApplication(backup).BuildServiceProvider();
        var customers = await restored.GetRequiredService<ISalesService>().GetCustomersAsync();
        Assert.Equal("Acme", Assert.Single(customers).Name);
    }
}
