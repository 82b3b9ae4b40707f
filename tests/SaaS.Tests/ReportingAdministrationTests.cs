/*
 * Checks reports and administration against a started TestApp. PostedDay builds the scenario for
 * the report tests: revenue 90, cost of sales 48, rent 20, net 22, receivable 105.30, payable 132,
 * and 72 of stock left. The administration tests cover roles and permissions, branches, users,
 * tenants with their copied chart and modules, and subscription module toggles, including refusals
 * across tenants.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using SaaS.Modules.Administration.Services;
using SaaS.Modules.Subscriptions.Services;
using static SaaS.Tests.AccountingTests;
using static SaaS.Tests.TradingTests;

namespace SaaS.Tests;

public class ReportingAdministrationTests
{
    /// <summary>A bill (10 units), an invoice (4 units, 105.30) and a 20.00 rent voucher, all posted today.</summary>
    private static async Task<(SalesInvoiceDto Invoice, PurchaseBillDto Bill)> PostedDay(TestApp app)
    {
        var product = await Product(app);
        var bill = await PostedBill(app, product.Id);
        var customer = await app.Get<ISalesService>().CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme", Phone = "0300" });
        var invoice = await PostedInvoice(app, customer.Id, product.Id);
        var vouchers = app.Get<IVoucherService>();
        var rent = await vouchers.CreateDraftVoucherAsync(Journal(await AccountId(app, "5210"), await AccountId(app, "1111"), 20));
        await vouchers.PostVoucherAsync(rent.PublicId);
        // This 1.00 journal stays a draft, which the dashboard counts as its one draft voucher.
        await vouchers.CreateDraftVoucherAsync(Journal(await AccountId(app, "5210"), await AccountId(app, "1111"), 1));
        return (invoice, bill);
    }

    [Fact]
    public async Task Dashboard_metrics_sum_the_posted_day()
    {
        using var app = await TestApp.StartAsync();
        await PostedDay(app);
        // Cash in hand reads only the 75 in the Till account, not the 20 the rent voucher credited
        // to ledger account 1111, and the bank balance stays 0.
        await Bank(app, "Till", "Cash", 75);

        var metrics = await app.Get<IReportingService>().GetDashboardMetricsAsync();
        Assert.Equal(75, metrics.CashInHand);
        Assert.Equal(0, metrics.BankBalance);
        Assert.Equal(105.3m, metrics.TotalReceivables);
        // Payables equal the bill's 132 and receivables the invoice's 105.30.
        Assert.Equal(132, metrics.TotalPayables);
        Assert.Equal(72, metrics.InventoryValuation); // 6 units left at 12
        Assert.Equal(90, metrics.MonthRevenue);
        Assert.Equal(68, metrics.MonthExpense); // cost of sales 48 + rent 20
        // Net profit 22 is revenue 90 less the 68 of expenses.
        Assert.Equal(22, metrics.MonthNetProfit);
        Assert.Equal(1, metrics.DraftVouchersCount);
        Assert.Equal(0, metrics.PendingApprovalsCount);
        Assert.Equal(4, metrics.RecentVouchers.Count);
        Assert.Equal("Acme", metrics.TopCustomers.First().Name);
        Assert.Equal(0, metrics.LowStockItemsCount);
    }

    [Fact]
    public async Task Financial_statements_balance_after_postings()
    {
        using var app = await TestApp.StartAsync();
        var (invoice, bill) = await PostedDay(app);
        var reports = app.Get<IReportingService>();
        var today = DateTime.Now.Date;

        var trial = await reports.GetTrialBalanceReportAsync(today);
        // The trial balance balances and shows receivable 1121 as a 105.30 debit and revenue 4110
        // as a 90 credit. A date before today gives no rows.
        Assert.True(trial.IsBalanced);
        Assert.Equal(105.3m, trial.Items.Single(i => i.AccountCode == "1121").ClosingDebit);
        Assert.Equal(90, trial.Items.Single(i => i.AccountCode == "4110").ClosingCredit);
        Assert.Empty((await reports.GetTrialBalanceReportAsync(today.AddDays(-1))).Items);

        var ledger = await reports.GetGeneralLedgerReportAsync(await AccountId(app, "1131"), today, today);
        Assert.Equal(0, ledger.OpeningBalance);
        // Inventory 1131 opens at 0, reaches 120 on the bill, and falls to 72 after the 48 issued
        // on the invoice. The next day's ledger opens at that 72.
        Assert.Equal(new[] { 120m, 72m }, ledger.Entries.Select(e => e.RunningBalance));
        Assert.Equal(72, ledger.ClosingBalance);
        Assert.Equal(72, (await reports.GetGeneralLedgerReportAsync(await AccountId(app, "1131"), today.AddDays(1), today.AddDays(2))).OpeningBalance);

        var pnl = await reports.GetProfitAndLossReportAsync(today, today);
        Assert.Equal(90, pnl.TotalRevenue);
        Assert.Equal(48, pnl.TotalCostOfSales);
        Assert.Equal(20, pnl.TotalOperatingExpenses);
        // Revenue 90 less 48 cost of sales and 20 operating expense gives 22.
        Assert.Equal(22, pnl.NetIncome);

        var sheet = await reports.GetBalanceSheetReportAsync(today);
        Assert.True(sheet.IsBalanced);
        // The balance sheet balances by carrying that 22 as equity under 3199.
        Assert.Equal(22, sheet.Equity.Single(e => e.AccountCode == "3199").Amount);

        // Twenty days on, the invoice sits in the 1 to 30 day bucket; today it is Current. At 130
        // days the bill is over 90, and once cancelled the invoice drops out of customer aging.
        var customers = await reports.GetCustomerAgingReportAsync(today.AddDays(20));
        Assert.Equal(105.3m, customers.Single().Days1To30);
        Assert.Equal(105.3m, (await reports.GetCustomerAgingReportAsync(today)).Single().Current);
        var vendors = await reports.GetVendorAgingReportAsync(today.AddDays(130));
        Assert.Equal(bill.GrandTotal, vendors.Single().DaysOver90);
        await app.Get<ISalesService>().CancelInvoiceAsync(invoice.PublicId, "void");
        Assert.Empty(await reports.GetCustomerAgingReportAsync(today));
    }

    [Fact]
    public async Task Users_roles_and_branches_are_administered()
    {
        using var app = await TestApp.StartAsync();
        var admin = app.Get<IAdministrationService>();

        // The unknown permission key is dropped, leaving two, and a second role named Clerk is
        // refused.
        var role = await admin.CreateRoleAsync(new CreateRoleDto { Name = "Clerk", SelectedPermissions = { "Sales.View", "Sales.Create", "Not.A.Permission" } });
        Assert.Equal(2, role.PermissionCount);
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateRoleAsync(new CreateRoleDto { Name = "Clerk" }));
        // The update renames the role and replaces its permissions with Reports.View, which the
        // grouped view then marks as assigned.
        Assert.True(await admin.UpdateRolePermissionsAsync(new UpdateRolePermissionsDto { RoleId = role.Id, Name = "Sales Clerk", SelectedPermissions = { "Reports.View" } }));
        var detail = (await admin.GetRoleByIdAsync(role.Id))!;
        Assert.Equal("Sales Clerk", detail.Name);
        Assert.Equal(new[] { "Reports.View" }, detail.AssignedPermissions);
        Assert.True(detail.ModuleGroups.SelectMany(g => g.Permissions).Single(p => p.PermissionKey == "Reports.View").IsAssigned);

        var branch = await admin.CreateBranchAsync(new CreateBranchDto { Code = "LHR", Name = "Lahore" });
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateBranchAsync(new CreateBranchDto { Code = "LHR", Name = "Again" }));
        // A new branch can be toggled, while Head Office, id 1, cannot; toggling it returns false.
        Assert.True(await admin.ToggleBranchStatusAsync(branch.Id));
        Assert.False(await admin.ToggleBranchStatusAsync(1)); // head office
        Assert.Equal(new[] { true, false }, (await admin.GetBranchesAsync()).Select(b => b.IsActive)); // Head Office, Lahore by name

        // The user gets the renamed role and both branches. A reused user name is refused, and the
        // stored hash differs from the plain password.
        var user = await admin.CreateUserAsync(new CreateUserDto { UserName = "sara", Email = "sara@acme.test", FullName = "Sara", Password = "S3cret!pass", RoleIds = { role.Id }, AssignedBranchIds = { 1, branch.Id } });
        Assert.Equal(new[] { "Sales Clerk" }, user.Roles);
        Assert.Equal(new[] { "Head Office", "Lahore" }, user.AssignedBranchNames);
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateUserAsync(new CreateUserDto { UserName = "sara", Email = "x@acme.test", FullName = "X", Password = "p" }));
        Assert.NotEqual("S3cret!pass", (await app.Get<IApplicationDbContext>().Users.SingleAsync()).PasswordHash);

        // An update without RoleIds clears the roles and replaces the branches with the one given.
        var updated = await admin.UpdateUserAsync(new UpdateUserDto { Id = user.Id, FullName = "Sara Khan", IsActive = true, AssignedBranchIds = { branch.Id } });
        Assert.Equal("Sara Khan", updated.FullName);
        Assert.Empty(updated.Roles);
        Assert.Equal(new[] { branch.Id }, updated.AssignedBranchIds);
        Assert.True(await admin.ToggleUserStatusAsync(user.Id));
        Assert.False((await admin.GetUsersAsync()).Single().IsActive);

        Assert.True(await admin.DeleteRoleAsync(role.Id));
        var owner = Assert.Single(await admin.GetRolesAsync()); // the seeded system role stays
        Assert.False(await admin.UpdateRolePermissionsAsync(new UpdateRolePermissionsDto { RoleId = owner.Id, SelectedPermissions = { "Reports.View" } })); // shared by every tenant
        Assert.Equal(owner.PermissionCount, Assert.Single(await admin.GetRolesAsync()).PermissionCount);
    }

    [Fact]
    public async Task Tenants_are_created_with_modules_and_chart_and_subscriptions_toggle()
    {
        using var app = await TestApp.StartAsync();
        var admin = app.Get<IAdministrationService>();

        // The same code in upper case is refused, and lookups show the stored code as BETA, listed
        // before DEFAULT, so the beta id is taken from the first entry.
        Assert.True(await admin.CreateTenantAsync(new CreateTenantDto { Code = "beta", Name = "Beta Traders", AdminEmail = "owner@beta.test", AdminPassword = "Own3r!pass" }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateTenantAsync(new CreateTenantDto { Code = "BETA", Name = "Copy" }));
        var lookups = await admin.GetTenantLookupsAsync();
        Assert.Equal(new[] { "BETA", "DEFAULT" }, lookups.Select(t => t.Code));
        var beta = lookups.First().Id;

        var db = app.Get<IApplicationDbContext>();
        // The new tenant gets as many accounts as the current tenant sees and seven modules. Its
        // owner, holding the Tenant Owner role, is the only user in the database.
        Assert.Equal(await db.Accounts.CountAsync(), await db.Accounts.IgnoreQueryFilters().CountAsync(a => a.TenantId == beta));
        Assert.Equal(7, await db.TenantModules.IgnoreQueryFilters().CountAsync(m => m.TenantId == beta));
        var owner = await db.Users.IgnoreQueryFilters().Include(u => u.UserRoles).ThenInclude(ur => ur.Role).SingleAsync();
        Assert.Equal(beta, owner.TenantId);
        Assert.Equal("Tenant Owner", Assert.Single(owner.UserRoles).Role!.Name);
        Assert.Empty(await admin.GetUsersAsync()); // the new tenant's admin is not tenant 1's
        // Rows are added straight to the context: a branch and a role of tenant beta, and a system
        // role with no tenant.
        var betaBranch = new Branch { TenantId = beta, Code = "B1", Name = "Beta Office" };
        var betaRole = new ApplicationRole { Id = Guid.NewGuid(), TenantId = beta, Name = "Beta Clerk" };
        var superRole = new ApplicationRole { Id = Guid.NewGuid(), Name = "SaaS Super Admin", IsSystemRole = true };
        db.Branches.Add(betaBranch);
        db.Roles.AddRange(betaRole, superRole);
        await db.SaveChangesAsync();
        // Creating a user in the current tenant is refused with the system role, with beta's
        // branch and with beta's role, and no user is left behind.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateUserAsync(new CreateUserDto { UserName = "x", Email = "x@acme.test", FullName = "X", Password = "p", RoleIds = { superRole.Id } }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateUserAsync(new CreateUserDto { UserName = "x", Email = "x@acme.test", FullName = "X", Password = "p", AssignedBranchIds = { betaBranch.Id } }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateUserAsync(new CreateUserDto { UserName = "x", Email = "x@acme.test", FullName = "X", Password = "p", RoleIds = { betaRole.Id } }));
        Assert.Empty(await admin.GetUsersAsync());

        var subscriptions = app.Get<ISubscriptionService>();
        // One plan exists, PRO, and the current tenant is on it with seven modules.
        Assert.Equal("PRO", (await subscriptions.GetPlansAsync()).Single().Code);
        var tenant = await subscriptions.GetTenantSubscriptionAsync();
        Assert.Equal("PRO", tenant.SubscriptionPlan!.Code);
        Assert.Equal(7, tenant.Modules.Count);

        // Disabling Inventory and enabling Payroll both succeed. Payroll was not among the seven
        // modules, so enabling it adds an eighth row.
        Assert.True(await subscriptions.ToggleTenantModuleAsync("Inventory", false));
        Assert.True(await subscriptions.ToggleTenantModuleAsync("Payroll", true));
        var modules = await db.TenantModules.AsNoTracking().ToListAsync();
        Assert.False(modules.Single(m => m.ModuleName == "Inventory").IsEnabled);
        Assert.True(modules.Single(m => m.ModuleName == "Payroll").IsEnabled);
        Assert.Equal(8, modules.Count);
    }
}
