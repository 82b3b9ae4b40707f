/*
 * EF Core context over SQLite that exposes a set for each stored entity and is the
 * IApplicationDbContext the services receive. OnModelCreating walks every mapped type and puts a
 * TenantId query filter on each TenantEntity and on ApplicationUser, reading the id through the
 * injected ITenantContext; SaveChangesAsync stamps CreatedBy from that same context. The
 * composition root registers both as scoped, so one scope's queries and saves follow one tenant
 * context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SaaS.Application.Interfaces;
using SaaS.Domain.Common;
using SaaS.Domain.Entities;
using SaaS.Domain.Entities.Core;
using SaaS.Domain.Entities.Documents;
using SaaS.Domain.Entities.Finance;
using SaaS.Domain.Entities.Inventory;

namespace SaaS.Infrastructure.Persistence;

/// <summary>
/// The program's SQLite database. Tenant-owned sets are filtered to the current tenant; decimals
/// are stored as REAL so SQLite can sum and compare them.
/// </summary>
public class AppDbContext : DbContext, IApplicationDbContext
{
    private readonly ITenantContext _tenantContext;

    public AppDbContext(DbContextOptions<AppDbContext> options, ITenantContext tenantContext) : base(options)
    {
        _tenantContext = tenantContext;
    }

    /// <summary>
    /// Read by every filtered query; because it is a member of this context, EF evaluates it per
    /// context instance at query time instead of fixing one tenant id in the cached model.
    /// </summary>
    private int CurrentTenantId => _tenantContext.TenantId;

    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<SubscriptionPlan> SubscriptionPlans => Set<SubscriptionPlan>();
    public DbSet<TenantModule> TenantModules => Set<TenantModule>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Warehouse> Warehouses => Set<Warehouse>();
    public DbSet<UserBranch> UserBranches => Set<UserBranch>();
    public DbSet<ApplicationUser> Users => Set<ApplicationUser>();
    public DbSet<ApplicationRole> Roles => Set<ApplicationRole>();
    public DbSet<ApplicationUserRole> UserRoles => Set<ApplicationUserRole>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserSession> UserSessions => Set<UserSession>();
    public DbSet<FiscalYear> FiscalYears => Set<FiscalYear>();
    public DbSet<FiscalPeriod> FiscalPeriods => Set<FiscalPeriod>();
    public DbSet<Account> Accounts => Set<Account>();
    public DbSet<Voucher> Vouchers => Set<Voucher>();
    public DbSet<VoucherLine> VoucherLines => Set<VoucherLine>();
    public DbSet<GeneralLedgerEntry> GeneralLedgerEntries => Set<GeneralLedgerEntry>();
    public DbSet<CustomerGroup> CustomerGroups => Set<CustomerGroup>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<SalesInvoice> SalesInvoices => Set<SalesInvoice>();
    public DbSet<SalesInvoiceLine> SalesInvoiceLines => Set<SalesInvoiceLine>();
    public DbSet<CustomerReceipt> CustomerReceipts => Set<CustomerReceipt>();
    public DbSet<CustomerReceiptAllocation> CustomerReceiptAllocations => Set<CustomerReceiptAllocation>();
    public DbSet<VendorGroup> VendorGroups => Set<VendorGroup>();
    public DbSet<Vendor> Vendors => Set<Vendor>();
    public DbSet<PurchaseBill> PurchaseBills => Set<PurchaseBill>();
    public DbSet<PurchaseBillLine> PurchaseBillLines => Set<PurchaseBillLine>();
    public DbSet<VendorPayment> VendorPayments => Set<VendorPayment>();
    public DbSet<VendorPaymentAllocation> VendorPaymentAllocations => Set<VendorPaymentAllocation>();
    public DbSet<UnitOfMeasure> UnitsOfMeasure => Set<UnitOfMeasure>();
    public DbSet<ProductCategory> ProductCategories => Set<ProductCategory>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<StockLedger> StockLedgers => Set<StockLedger>();
    public DbSet<StockTransfer> StockTransfers => Set<StockTransfer>();
    public DbSet<StockTransferLine> StockTransferLines => Set<StockTransferLine>();
    public DbSet<StockAdjustment> StockAdjustments => Set<StockAdjustment>();
    public DbSet<StockAdjustmentLine> StockAdjustmentLines => Set<StockAdjustmentLine>();
    public DbSet<BankCashAccount> BankCashAccounts => Set<BankCashAccount>();
    public DbSet<BankTransaction> BankTransactions => Set<BankTransaction>();
    public DbSet<ChequeRegister> ChequeRegisters => Set<ChequeRegister>();
    public DbSet<BankReconciliation> BankReconciliations => Set<BankReconciliation>();
    public DbSet<BankReconciliationLine> BankReconciliationLines => Set<BankReconciliationLine>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<SequenceNumber> SequenceNumbers => Set<SequenceNumber>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<Stock> Stocks => Set<Stock>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<SalesOrder> SalesOrders => Set<SalesOrder>();
    public DbSet<SalesOrderLine> SalesOrderLines => Set<SalesOrderLine>();
    public DbSet<ActivationKey> ActivationKeys => Set<ActivationKey>();

    /// <summary>
    /// Exposes the database transaction through the interface so a service can group several saves
    /// and commit or roll them back together.
    /// </summary>
    public Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
        => Database.BeginTransactionAsync(cancellationToken);

    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        // Only rows being inserted are stamped, and ??= keeps a CreatedBy the caller already set;
        // updates leave the stamp alone.
        foreach (var entry in ChangeTracker.Entries<BaseEntity>().Where(e => e.State == EntityState.Added))
        {
            entry.Entity.CreatedBy ??= _tenantContext.UserName;
        }
        return base.SaveChangesAsync(cancellationToken);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Applies to every decimal property of every entity; SQLite has no decimal type, and as
        // doubles the amounts can be summed and compared in SQL.
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ApplicationUser>().HasMany(u => u.UserRoles).WithOne().HasForeignKey(ur => ur.UserId);
        modelBuilder.Entity<ApplicationUser>().HasMany(u => u.UserBranches).WithOne().HasForeignKey(ub => ub.UserId);
        // Composite key, so a given user holds a given role at most once.
        modelBuilder.Entity<ApplicationUserRole>().HasKey(ur => new { ur.UserId, ur.RoleId });
        modelBuilder.Entity<ApplicationUserRole>().HasOne(ur => ur.Role).WithMany(r => r.UserRoles).HasForeignKey(ur => ur.RoleId);
        modelBuilder.Entity<ApplicationRole>().HasMany(r => r.Permissions).WithOne().HasForeignKey(p => p.RoleId);

        foreach (var type in modelBuilder.Model.GetEntityTypes().Select(t => t.ClrType).ToList())
        {
            // ApplicationUser is named on its own, so it is filtered whether or not it derives
            // from TenantEntity; any other type outside that hierarchy is not filtered.
            if (typeof(TenantEntity).IsAssignableFrom(type) || type == typeof(ApplicationUser))
            {
                // HasQueryFilter needs the entity as a generic argument, so the private generic
                // FilterByTenant is closed over each runtime type and invoked on this instance;
                // the binding flags must match its private instance declaration or GetMethod
                // returns null.
                GetType().GetMethod(nameof(FilterByTenant), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                    .MakeGenericMethod(type).Invoke(this, new object[] { modelBuilder });
            }
        }
    }

    /// <summary>
    /// EF.Property reads the column by name, so each filtered type must map an int TenantId; with
    /// TenantId 1 in the tenant context, a query on Customers returns only rows whose TenantId is
    /// 1.
    /// </summary>
    private void FilterByTenant<T>(ModelBuilder modelBuilder) where T : class
        => modelBuilder.Entity<T>().HasQueryFilter(e => EF.Property<int>(e, "TenantId") == CurrentTenantId);
}
