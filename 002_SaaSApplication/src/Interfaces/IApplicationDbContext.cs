using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using SaaS.Domain.Entities.Core;
using SaaS.Domain.Entities.Documents;
using SaaS.Domain.Entities.Finance;
using SaaS.Domain.Entities.Inventory;

namespace SaaS.Application.Interfaces;

/// <summary>
/// Contract over the EF Core context so application code can query and save without depending on
/// the concrete context. Each DbSet is a tracked table; changes made through them persist only when
/// SaveChangesAsync runs.
/// </summary>
public interface IApplicationDbContext
{
    DbSet<Tenant> Tenants { get; }
    DbSet<Branch> Branches { get; }
    DbSet<Currency> Currencies { get; }
    DbSet<Account> Accounts { get; }
    DbSet<FiscalYear> FiscalYears { get; }
    DbSet<FiscalPeriod> FiscalPeriods { get; }
    DbSet<Voucher> Vouchers { get; }
    DbSet<VoucherLine> VoucherLines { get; }
    DbSet<GeneralLedgerEntry> GeneralLedgerEntries { get; }
    DbSet<Vendor> Vendors { get; }
    DbSet<Customer> Customers { get; }
    DbSet<Product> Products { get; }
    DbSet<Warehouse> Warehouses { get; }
    DbSet<Stock> Stocks { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<PurchaseBill> PurchaseBills { get; }
    DbSet<PurchaseBillLine> PurchaseBillLines { get; }
    DbSet<SalesOrder> SalesOrders { get; }
    DbSet<SalesOrderLine> SalesOrderLines { get; }
    DbSet<SalesInvoice> SalesInvoices { get; }
    DbSet<SalesInvoiceLine> SalesInvoiceLines { get; }
    DbSet<VendorPayment> VendorPayments { get; }
    DbSet<VendorPaymentAllocation> VendorPaymentAllocations { get; }
    DbSet<CustomerReceipt> CustomerReceipts { get; }
    DbSet<CustomerReceiptAllocation> CustomerReceiptAllocations { get; }
    /// <summary>
    /// Fully qualified because ActivationKey is named through its namespace here rather than
    /// relying on the using directive alone.
    /// </summary>
    DbSet<SaaS.Domain.Entities.Core.ActivationKey> ActivationKeys { get; }
    /// <summary>
    /// Commits all pending changes across every set in one call; the returned count is the number
    /// of rows written.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
