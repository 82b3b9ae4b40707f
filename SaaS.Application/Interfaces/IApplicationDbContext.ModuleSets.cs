/*
 * Exposes the database sets that the application layer queries and changes, grouped by module:
 * tenancy and subscriptions, branches and warehouses, users, roles and sessions, the fiscal
 * calendar and ledger, receivables, payables, inventory, banking, and audit with sequence numbers.
 * Services add or change entities through these sets and then persist them with SaveChangesAsync.
 * When several saves must succeed or fail together, the service first opens a transaction with
 * BeginTransactionAsync.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Domain.Entities;

namespace SaaS.Application.Interfaces
{
    public partial interface IApplicationDbContext
    {
        DbSet<Tenant> Tenants { get; }
        DbSet<SubscriptionPlan> SubscriptionPlans { get; }
        DbSet<TenantModule> TenantModules { get; }
        DbSet<Branch> Branches { get; }
        DbSet<Warehouse> Warehouses { get; }
        DbSet<UserBranch> UserBranches { get; }
        DbSet<ApplicationUser> Users { get; }
        DbSet<ApplicationRole> Roles { get; }
        DbSet<ApplicationUserRole> UserRoles { get; }
        DbSet<RolePermission> RolePermissions { get; }
        DbSet<UserSession> UserSessions { get; }
        DbSet<FiscalYear> FiscalYears { get; }
        DbSet<FiscalPeriod> FiscalPeriods { get; }
        DbSet<Account> Accounts { get; }
        DbSet<Voucher> Vouchers { get; }
        DbSet<VoucherLine> VoucherLines { get; }
        DbSet<GeneralLedgerEntry> GeneralLedgerEntries { get; }

        // CRM & Receivables
        DbSet<CustomerGroup> CustomerGroups { get; }
        DbSet<Customer> Customers { get; }
        DbSet<SalesInvoice> SalesInvoices { get; }
        DbSet<SalesInvoiceLine> SalesInvoiceLines { get; }
        DbSet<CustomerReceipt> CustomerReceipts { get; }
        DbSet<CustomerReceiptAllocation> CustomerReceiptAllocations { get; }

        // Purchases & Payables
        DbSet<VendorGroup> VendorGroups { get; }
        DbSet<Vendor> Vendors { get; }
        DbSet<PurchaseBill> PurchaseBills { get; }
        DbSet<PurchaseBillLine> PurchaseBillLines { get; }
        DbSet<VendorPayment> VendorPayments { get; }
        DbSet<VendorPaymentAllocation> VendorPaymentAllocations { get; }

        // Inventory & Stock
        DbSet<UnitOfMeasure> UnitsOfMeasure { get; }
        DbSet<ProductCategory> ProductCategories { get; }
        DbSet<Product> Products { get; }
        DbSet<StockLedger> StockLedgers { get; }
        DbSet<StockTransfer> StockTransfers { get; }
        DbSet<StockTransferLine> StockTransferLines { get; }
        DbSet<StockAdjustment> StockAdjustments { get; }
        DbSet<StockAdjustmentLine> StockAdjustmentLines { get; }

        // Banking & Treasury
        DbSet<BankCashAccount> BankCashAccounts { get; }
        DbSet<BankTransaction> BankTransactions { get; }
        DbSet<ChequeRegister> ChequeRegisters { get; }
        DbSet<BankReconciliation> BankReconciliations { get; }
        DbSet<BankReconciliationLine> BankReconciliationLines { get; }

        // Audit & Metadata
        DbSet<AuditLog> AuditLogs { get; }
        DbSet<SequenceNumber> SequenceNumbers { get; }

        /// <summary>
        /// Persists the pending changes tracked across the sets above in one call, so edits made
        /// through different sets are written together.
        /// </summary>
        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns an EF Core transaction handle. Work saved after this call is kept only once the
        /// caller commits, and disposing the handle without committing rolls it back.
        /// </summary>
        Task<Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default);
    }
}
