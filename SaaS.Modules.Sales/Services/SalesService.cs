/*
 * Handles the sales side of a multi-tenant ledger: finding and creating customers, building draft
 * sales invoices, posting and cancelling them, and recording customer receipts. Every method works
 * through the shared database context and stamps each row it creates with the tenant id from the
 * tenant context. An invoice starts as a draft with computed totals. Posting then turns it into a
 * general-ledger voucher, stock ledger rows and a higher customer balance, and cancelling undoes
 * those effects when the invoice has left draft. Receipts settle posted invoices, lower the
 * customer balance, raise the bank balance and post their own voucher, and each successful write
 * is followed by an audit log entry.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Modules.Sales.Services;

/// <summary>
/// Stateless apart from the injected services, so every call reads and writes only through the
/// shared context it was built with.
/// </summary>
public class SalesService : ISalesService
{
    /// <summary>
    /// Every query and every save in this class goes through this context, and the posting and
    /// receipt methods open their transactions on it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Source of the tenant id stamped on new rows, and also of the current branch, the base
    /// currency code and the user name recorded when an invoice is posted.
    /// </summary>
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// Issues document numbers per prefix, branch and year; this class asks for "INV" numbers for
    /// invoices and "CR" numbers for receipts.
    /// </summary>
    private readonly ISequenceService _sequenceService;
    /// <summary>
    /// Builds and posts the general-ledger vouchers that invoice posting and receipts produce; both
    /// steps are always called together here, draft first and post second.
    /// </summary>
    private readonly IVoucherService _voucherService;
    /// <summary>
    /// Called only after a successful save, so an audit entry is never written for data that failed
    /// to persist.
    /// </summary>
    private readonly IAuditService _auditService;

    public SalesService(
        IApplicationDbContext context,
        ITenantContext tenantContext,
        ISequenceService sequenceService,
        IVoucherService voucherService,
        IAuditService auditService)
    {
        _context = context;
        _tenantContext = tenantContext;
        _sequenceService = sequenceService;
        _voucherService = voucherService;
        _auditService = auditService;
    }

    // Customers
    public async Task<List<CustomerDto>> GetCustomersAsync(string? searchTerm = null, CancellationToken cancellationToken = default)
    {
        // Read-only list, so tracking is turned off; the mapping to DTOs happens in memory after
        // ToListAsync, once the rows have been loaded.
        var query = _context.Customers.AsNoTracking();
        // A null, empty or whitespace-only term returns every customer. Otherwise a customer
        // matches on name, code or email, and a null email simply cannot match. How Contains is
        // translated, and its case sensitivity, depend on the database provider and collation.
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            query = query.Where(c => 
                c.Name.Contains(searchTerm) || 
                c.Code.Contains(searchTerm) ||
                (c.Email != null && c.Email.Contains(searchTerm)));
        }
        // Results are sorted by name before they are projected, so callers get the customer list
        // in alphabetical order.
        return (await query.OrderBy(c => c.Name).ToListAsync(cancellationToken)).Select(c => new CustomerDto
        {
            Id = c.Id,
            PublicId = c.PublicId,
            Code = c.Code,
            Name = c.Name,
            ContactPerson = c.ContactPerson,
            Phone = c.Phone,
            Email = c.Email,
            BillingAddress = c.BillingAddress,
            ShippingAddress = c.ShippingAddress,
            TaxNumber = c.TaxNumber,
            CreditLimit = c.CreditLimit,
            PaymentTermDays = c.PaymentTermDays,
            CurrentBalance = c.CurrentBalance,
            IsActive = c.IsActive
        }).ToList();
    }

    public async Task<CustomerDto?> GetCustomerByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        // This query is tracked, unlike the list query. CreateCustomerAsync reuses it to read back
        // the customer it has just saved.
        var c = await _context.Customers.FirstOrDefaultAsync(x => x.PublicId == publicId, cancellationToken);
        if (c == null) return null;
        return new CustomerDto
        {
            Id = c.Id,
            PublicId = c.PublicId,
            Code = c.Code,
            Name = c.Name,
            ContactPerson = c.ContactPerson,
            Phone = c.Phone,
            Email = c.Email,
            BillingAddress = c.BillingAddress,
            ShippingAddress = c.ShippingAddress,
            TaxNumber = c.TaxNumber,
            CreditLimit = c.CreditLimit,
            PaymentTermDays = c.PaymentTermDays,
            CurrentBalance = c.CurrentBalance,
            IsActive = c.IsActive
        };
    }

    /// <summary>
    /// Rejects duplicate codes, links the tenant's receivable account when one is found, saves the
    /// customer, writes an audit entry and returns the stored row as a DTO.
    /// </summary>
    public async Task<CustomerDto> CreateCustomerAsync(CreateCustomerDto dto, CancellationToken cancellationToken = default)
    {
        // The duplicate check compares against the trimmed code, which matches how the code is
        // stored below. A code of " C001 " therefore collides with an existing "C001", although
        // the error message shows the untrimmed input.
        if (await _context.Customers.AnyAsync(c => c.Code == dto.Code.Trim(), cancellationToken))
            throw new InvalidOperationException($"Customer with code '{dto.Code}' already exists.");

        // Fetch AR account 1121 for this tenant
        var arAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Code == "1121" && a.TenantId == _tenantContext.TenantId, cancellationToken);

        // When no account with code "1121" exists for the tenant, ReceivableAccountId is left
        // null. The current balance starts equal to the opening balance, and invoice posting and
        // receipts adjust it later.
        var customer = new Customer
        {
            TenantId = _tenantContext.TenantId,
            Code = dto.Code.Trim(),
            Name = dto.Name.Trim(),
            ContactPerson = dto.ContactPerson,
            Phone = dto.Phone,
            Email = dto.Email,
            BillingAddress = dto.BillingAddress,
            ShippingAddress = dto.ShippingAddress,
            TaxNumber = dto.TaxNumber,
            CreditLimit = dto.CreditLimit,
            PaymentTermDays = dto.PaymentTermDays,
            ReceivableAccountId = arAccount?.Id,
            OpeningBalance = dto.OpeningBalance,
            CurrentBalance = dto.OpeningBalance,
            IsActive = true
        };

        _context.Customers.Add(customer);
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Created,
            "Customer",
            customer.PublicId,
            customer.Code,
            null,
            new { customer.Code, customer.Name },
            "Created customer",
            cancellationToken);

        // The customer was just saved, so reading it back by PublicId is expected to find it; the
        // null-forgiving operator relies on that.
        return (await GetCustomerByPublicIdAsync(customer.PublicId, cancellationToken))!;
    }

    // Sales Invoices
    public async Task<List<SalesInvoiceDto>> GetInvoicesAsync(int? customerId = null, InvoiceStatus? status = null, CancellationToken cancellationToken = default)
    {
        // Loads the customer, branch and line products eagerly, because MapToDto reads their names
        // and SKUs.
        var query = _context.SalesInvoices
            .AsNoTracking()
            .Include(i => i.Customer)
            .Include(i => i.Branch)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Product)
            .AsQueryable();

        // Both filters are optional and combine with AND; passing neither returns every invoice.
        if (customerId.HasValue)
        {
            query = query.Where(i => i.CustomerId == customerId.Value);
        }
        if (status.HasValue)
        {
            query = query.Where(i => i.Status == status.Value);
        }

        // Newest invoice date first, with the higher Id winning among invoices on the same date,
        // so the order stays stable.
        var list = await query.OrderByDescending(i => i.InvoiceDate).ThenByDescending(i => i.Id).ToListAsync(cancellationToken);
        return list.Select(MapToDto).ToList();
    }

    public async Task<SalesInvoiceDto?> GetInvoiceByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        // The includes match GetInvoicesAsync, so MapToDto gets the same related data on both
        // paths.
        var i = await _context.SalesInvoices
            .Include(i => i.Customer)
            .Include(i => i.Branch)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.PublicId == publicId, cancellationToken);

        return i == null ? null : MapToDto(i);
    }

    /// <summary>
    /// Creates the invoice only as a draft: it computes line and header totals and saves them, but
    /// touches no stock, customer balance or ledger until PostInvoiceAsync runs.
    /// </summary>
    public async Task<SalesInvoiceDto> CreateInvoiceAsync(CreateSalesInvoiceDto dto, CancellationToken cancellationToken = default)
    {
        // A missing or empty line list is rejected before any lookup or sequence number is
        // consumed.
        if (dto.Lines == null || dto.Lines.Count == 0)
            throw new InvalidOperationException("Invoice must have at least one line item.");

        // Validate Customer
        var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == dto.CustomerId, cancellationToken);
        // The customer is looked up by internal Id, not by PublicId.
        if (customer == null)
            throw new KeyNotFoundException("Customer not found.");

        // Get Branch
        var branch = await _context.Branches.FirstOrDefaultAsync(cancellationToken);
        // The tenant context's current branch takes priority. Otherwise the first branch the query
        // returns is used, and branchId stays null when no branch exists.
        int? branchId = _tenantContext.CurrentBranchId ?? branch?.Id;

        // Generate sequence number
        var autoNumber = await _sequenceService.GetNextNumberAsync("INV", branchId, dto.InvoiceDate.Year, cancellationToken);

        // Both ends of the period are inclusive. When no period covers the date, FiscalPeriodId
        // stays null, and posting later copies it from the voucher.
        var fiscalPeriod = await _context.FiscalPeriods.FirstOrDefaultAsync(p => p.StartDate <= dto.InvoiceDate && p.EndDate >= dto.InvoiceDate, cancellationToken);

        // A blank currency code falls back to the tenant's base currency. A zero or negative
        // exchange rate becomes 1.
        var invoice = new SalesInvoice
        {
            TenantId = _tenantContext.TenantId,
            BranchId = branchId,
            CustomerId = dto.CustomerId,
            WarehouseId = dto.WarehouseId,
            FiscalPeriodId = fiscalPeriod?.Id,
            InvoiceNumber = autoNumber,
            InvoiceDate = dto.InvoiceDate,
            DueDate = dto.DueDate,
            CurrencyCode = string.IsNullOrWhiteSpace(dto.CurrencyCode) ? _tenantContext.BaseCurrencyCode : dto.CurrencyCode,
            ExchangeRate = dto.ExchangeRate > 0 ? dto.ExchangeRate : 1.0m,
            CustomerReference = dto.CustomerReference,
            Notes = dto.Notes,
            TermsAndConditions = dto.TermsAndConditions,
            Status = InvoiceStatus.Draft
        };

        // These running totals are summed over all lines. SubTotal is the after-discount,
        // before-tax amount, not the gross amount.
        decimal subTotal = 0;
        decimal totalTax = 0;
        decimal totalDiscountAmt = 0;

        foreach (var l in dto.Lines)
        {
            // Discount is taken off the gross first, and tax is charged on the discounted amount.
            // Example: 2 × 50 gives a gross of 100; a 10% discount is 10, leaving 90 pre-tax; 5%
            // tax is 4.5, so the line total is 94.5.
            decimal lineGross = l.Quantity * l.UnitPrice;
            decimal discountAmt = lineGross * (l.DiscountPercentage / 100m);
            decimal preTax = lineGross - discountAmt;
            decimal taxAmt = preTax * (l.TaxPercentage / 100m);
            decimal lineTotal = preTax + taxAmt;

            subTotal += preTax;
            totalTax += taxAmt;
            totalDiscountAmt += discountAmt;

            invoice.Lines.Add(new SalesInvoiceLine
            {
                TenantId = _tenantContext.TenantId,
                BranchId = branchId,
                ProductId = l.ProductId,
                ItemDescription = l.ItemDescription,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                DiscountPercentage = l.DiscountPercentage,
                DiscountAmount = discountAmt,
                TaxPercentage = l.TaxPercentage,
                TaxAmount = taxAmt,
                LineTotal = lineTotal
            });
        }

        // GrandTotal is the sum of the pre-tax subtotals plus tax. In the example above it is 90 +
        // 4.5 = 94.5, and the discount total of 10 is kept only for reporting.
        invoice.SubTotal = subTotal;
        invoice.TaxAmount = totalTax;
        invoice.DiscountAmount = totalDiscountAmt;
        invoice.GrandTotal = subTotal + totalTax;
        // A new invoice has nothing paid, so its whole grand total is due. Receipts reduce
        // BalanceDue later.
        invoice.PaidAmount = 0;
        invoice.BalanceDue = invoice.GrandTotal;

        _context.SalesInvoices.Add(invoice);
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Created,
            "SalesInvoice",
            invoice.PublicId,
            invoice.InvoiceNumber,
            null,
            new { invoice.InvoiceNumber, invoice.GrandTotal },
            "Created draft sales invoice",
            cancellationToken);

        // The invoice is read back with all its related data loaded, so the returned DTO includes
        // customer, branch and product details.
        return (await GetInvoiceByPublicIdAsync(invoice.PublicId, cancellationToken))!;
    }

    /// <summary>
    /// Moves a draft invoice into the ledger inside one database transaction. It resolves the
    /// ledger accounts, builds receivable, revenue, tax, cost and inventory voucher lines, writes
    /// stock-out rows, and posts the voucher through the voucher service. It then marks the invoice
    /// Posted and raises the customer balance by the grand total.
    /// </summary>
    public async Task<bool> PostInvoiceAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var invoice = await _context.SalesInvoices
            .Include(i => i.Customer)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.PublicId == publicId, cancellationToken);

        if (invoice == null)
            throw new KeyNotFoundException("Invoice not found.");

        // Posting is idempotent for Posted and Paid invoices: it returns true without creating a
        // second voucher or a second stock movement.
        if (invoice.Status == InvoiceStatus.Posted || invoice.Status == InvoiceStatus.Paid)
            return true;
        if (invoice.Status == InvoiceStatus.Cancelled)
            throw new InvalidOperationException("Cannot post a cancelled invoice.");

        // Start transaction
        using var transaction = await _context.BeginTransactionAsync(cancellationToken);
        // Set only after CommitAsync succeeds, so the catch block can tell a failure before commit
        // from one after it, such as in audit logging.
        bool committed = false;
        try
        {
            // 1. Get linked accounts
            var arAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "1121" || a.Code == "1120" || a.AccountCategory == AccountCategory.AccountsReceivable) && a.AllowDirectPosting && a.IsActive, cancellationToken);
            if (arAccount == null) arAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive, cancellationToken);

            var salesAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "4110" || a.Code == "4100" || a.AccountType == AccountType.RevenueIncome) && a.AllowDirectPosting && a.IsActive, cancellationToken);
            if (salesAccount == null) salesAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.RevenueIncome && a.AllowDirectPosting && a.IsActive, cancellationToken);

            var taxAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "2121" || a.Code == "2120" || a.AccountCategory == AccountCategory.TaxPayable) && a.AllowDirectPosting && a.IsActive, cancellationToken);
            if (taxAccount == null) taxAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Liability && a.AllowDirectPosting && a.IsActive, cancellationToken);

            var cogsAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "5110" || a.Code == "5100" || a.AccountCategory == AccountCategory.CostOfGoodsSold) && a.AllowDirectPosting && a.IsActive, cancellationToken);
            if (cogsAccount == null) cogsAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Expense && a.AllowDirectPosting && a.IsActive, cancellationToken);

            var invAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "1131" || a.Code == "1130" || a.AccountCategory == AccountCategory.Inventory) && a.AllowDirectPosting && a.IsActive, cancellationToken);
            if (invAccount == null) invAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive, cancellationToken);

            // Only the receivable and revenue accounts are required. Tax and cost-of-goods lines
            // are added further down only when their accounts were found.
            if (arAccount == null || salesAccount == null) throw new InvalidOperationException("Please ensure you have valid Accounts Receivable and Sales Revenue accounts in Chart of Accounts.");

            // The receivable debit is the full grand total, and revenue is credited with the
            // subtotal. With the tax credit added, debits equal credits: 94.5 = 90 + 4.5.
            var voucherLines = new List<CreateVoucherLineDto>
            {
                new CreateVoucherLineDto
                {
                    // Tagging the receivable line with the customer ties this debit to the
                    // customer in the ledger.
                    AccountId = arAccount.Id,
                    DebitAmount = invoice.GrandTotal,
                    CreditAmount = 0,
                    CustomerId = invoice.CustomerId,
                    Narration = $"Invoice #{invoice.InvoiceNumber} - {invoice.Customer?.Name}"
                },
                new CreateVoucherLineDto
                {
                    AccountId = salesAccount.Id,
                    DebitAmount = 0,
                    CreditAmount = invoice.SubTotal,
                    Narration = $"Sales Revenue for Invoice #{invoice.InvoiceNumber}"
                }
            };

            // No tax line is added for invoices without tax.
            if (invoice.TaxAmount > 0 && taxAccount != null)
            {
                voucherLines.Add(new CreateVoucherLineDto
                {
                    AccountId = taxAccount.Id,
                    DebitAmount = 0,
                    CreditAmount = invoice.TaxAmount,
                    Narration = $"Sales Tax on Invoice #{invoice.InvoiceNumber}"
                });
            }

            // 2. Stock Deduction & COGS calculation
            var warehouse = await _context.Warehouses.FirstOrDefaultAsync(cancellationToken);
            if (warehouse == null)
            {
                warehouse = new Warehouse
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = invoice.BranchId,
                    Code = "WH-01",
                    Name = "Main Central Warehouse",
                    IsActive = true
                };
                _context.Warehouses.Add(warehouse);
                await _context.SaveChangesAsync(cancellationToken);
            }
            // The warehouse chosen on the invoice wins; otherwise the first or newly created
            // warehouse is used.
            int warehouseId = invoice.WarehouseId ?? warehouse.Id;

            decimal totalCOGS = 0;
            // Only lines linked to a non-service product move stock and add to cost of goods.
            // Free-text lines and service items affect revenue and tax only.
            foreach (var line in invoice.Lines)
            {
                if (line.Product != null && !line.Product.IsServiceItem)
                {
                    // When the product has no positive cost price, cost is estimated as 60% of the
                    // selling price. Example: unit price 50 with cost 0 gives a cost of 30, and 2
                    // units cost 60.
                    decimal costPrice = line.Product.CostPrice > 0 ? line.Product.CostPrice : line.UnitPrice * 0.6m;
                    decimal lineCost = line.Quantity * costPrice;
                    totalCOGS += lineCost;

                    // Each stock-out row points back to the invoice by Id and number, and
                    // cancellation writes the matching stock-in row with its own document type.
                    var ledger = new StockLedger
                    {
                        TenantId = _tenantContext.TenantId,
                        BranchId = invoice.BranchId,
                        WarehouseId = warehouseId,
                        ProductId = line.Product.Id,
                        MovementDate = invoice.InvoiceDate,
                        MovementType = StockMovementType.Sale,
                        QuantityIn = 0,
                        QuantityOut = line.Quantity,
                        UnitCost = costPrice,
                        TotalCost = lineCost,
                        DocumentType = "SalesInvoice",
                        DocumentId = invoice.Id,
                        DocumentNumber = invoice.InvoiceNumber,
                        Notes = $"Sale to {invoice.Customer?.Name}"
                    };
                    _context.StockLedgers.Add(ledger);

                    // Both quantity and valuation are clamped at zero. Selling 5 units with 3 on
                    // hand leaves 0, not -2.
                    line.Product.CurrentStockQuantity = Math.Max(0, line.Product.CurrentStockQuantity - line.Quantity);
                    line.Product.CurrentValuation = Math.Max(0, line.Product.CurrentValuation - lineCost);
                }
            }

            // The cost-of-goods debit and the inventory credit are equal, so this pair keeps the
            // voucher balanced. Both are skipped when there is no stock cost or when either
            // account is missing.
            if (totalCOGS > 0 && cogsAccount != null && invAccount != null)
            {
                voucherLines.Add(new CreateVoucherLineDto
                {
                    AccountId = cogsAccount.Id,
                    DebitAmount = totalCOGS,
                    CreditAmount = 0,
                    Narration = $"COGS for Invoice #{invoice.InvoiceNumber}"
                });
                voucherLines.Add(new CreateVoucherLineDto
                {
                    AccountId = invAccount.Id,
                    DebitAmount = 0,
                    CreditAmount = totalCOGS,
                    Narration = $"Inventory reduction for Invoice #{invoice.InvoiceNumber}"
                });
            }

            // 3. Create Accounting Voucher Draft & Post
            var voucherDto = new CreateVoucherDto
            {
                BranchId = invoice.BranchId ?? 1,
                VoucherType = VoucherType.Journal,
                VoucherDate = invoice.InvoiceDate,
                ReferenceNo = invoice.InvoiceNumber,
                Narration = $"Automated GL Posting for Sales Invoice #{invoice.InvoiceNumber}",
                Lines = voucherLines
            };

            // The voucher is created as a draft and posted right away. Both calls happen inside
            // the open transaction, so a failure in either lands in the catch block and rolls the
            // invoice changes back.
            var createdVoucher = await _voucherService.CreateDraftVoucherAsync(voucherDto, cancellationToken);
            await _voucherService.PostVoucherAsync(createdVoucher.PublicId, cancellationToken);

            // The voucher Id links the invoice to its ledger entries, and cancellation uses it to
            // find and cancel that voucher.
            invoice.Status = InvoiceStatus.Posted;
            invoice.VoucherId = createdVoucher.Id;
            // An invoice that found no fiscal period when it was created inherits the voucher's
            // period.
            if (invoice.FiscalPeriodId == null) invoice.FiscalPeriodId = createdVoucher.FiscalPeriodId;
            invoice.PostedBy = _tenantContext.UserName;
            invoice.PostedAtUtc = DateTime.UtcNow;

            // Update customer current balance
            if (invoice.Customer != null)
            {
                // The customer's balance grows by the full grand total, tax included.
                invoice.Customer.CurrentBalance += invoice.GrandTotal;
            }

            // This single save persists the ledger rows, product stock changes, invoice status and
            // customer balance before the commit.
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            committed = true;

            await _auditService.LogAuditAsync(
                AuditAction.Posted,
                "SalesInvoice",
                invoice.PublicId,
                invoice.InvoiceNumber,
                null,
                new { invoice.GrandTotal, Voucher = createdVoucher.VoucherNumber },
                "Posted sales invoice & updated AR/GL",
                cancellationToken);

            return true;
        }
        catch
        {
            // A rollback is attempted only before the commit; after the commit the exception is
            // simply rethrown and the posted data stays.
            if (!committed) await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Returns false when the invoice does not exist and true once it is cancelled, including when
    /// it was already cancelled. The customer balance, stock and voucher are reversed only when the
    /// invoice had left draft.
    /// </summary>
    public async Task<bool> CancelInvoiceAsync(Guid publicId, string reason, CancellationToken cancellationToken = default)
    {
        var invoice = await _context.SalesInvoices
            .Include(i => i.Customer)
            .Include(i => i.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(i => i.PublicId == publicId, cancellationToken);

        if (invoice == null) return false;
        if (invoice.Status == InvoiceStatus.Cancelled) return true;
        // A draft was never posted, so it has no customer balance, stock or voucher to reverse
        bool wasPosted = invoice.Status != InvoiceStatus.Draft;

        // Reverse customer balance
        if (wasPosted && invoice.Customer != null && invoice.BalanceDue > 0)
        {
            // Only the unpaid part is taken off the customer balance, clamped at zero. Example:
            // grand total 500, 200 paid, balance due 300, and a customer balance of 800 becomes
            // 500.
            invoice.Customer.CurrentBalance = Math.Max(0, invoice.Customer.CurrentBalance - invoice.BalanceDue);
        }

        // Reverse stock movements into warehouse
        var warehouse = await _context.Warehouses.FirstOrDefaultAsync(cancellationToken);
        // Uses the invoice's own warehouse when it has one, then the first warehouse found, and
        // finally the id 1.
        int warehouseId = invoice.WarehouseId ?? warehouse?.Id ?? 1;

        foreach (var line in invoice.Lines)
        {
            if (wasPosted && line.Product != null && !line.Product.IsServiceItem)
            {
                // Cost is recomputed from the product's current cost price with the same 60%
                // fallback as posting; it is not read from the original sale's ledger row.
                decimal costPrice = line.Product.CostPrice > 0 ? line.Product.CostPrice : line.UnitPrice * 0.6m;
                decimal lineCost = line.Quantity * costPrice;

                // Increase stock levels
                line.Product.CurrentStockQuantity = line.Product.CurrentStockQuantity + line.Quantity;
                // Quantity and valuation are added back without any clamp, the reverse of the
                // clamped deduction made at posting.
                line.Product.CurrentValuation = line.Product.CurrentValuation + lineCost;

                // Recorded as a customer return dated at the moment of cancellation in local time,
                // not on the invoice date.
                var reversalLedger = new StockLedger
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = invoice.BranchId,
                    WarehouseId = warehouseId,
                    ProductId = line.Product.Id,
                    MovementDate = DateTime.Now,
                    MovementType = StockMovementType.CustomerReturn,
                    QuantityIn = line.Quantity,
                    QuantityOut = 0,
                    UnitCost = costPrice,
                    TotalCost = lineCost,
                    DocumentType = "SalesInvoiceReversal",
                    DocumentId = invoice.Id,
                    DocumentNumber = invoice.InvoiceNumber,
                    Notes = $"Stock Reversal for Cancelled Invoice #{invoice.InvoiceNumber}"
                };
                _context.StockLedgers.Add(reversalLedger);
            }
        }

        // Reverse voucher
        if (invoice.VoucherId.HasValue)
        {
            // Only an invoice that went through posting has a VoucherId. Drafts skip this block.
            var voucher = await _context.Vouchers
                .Include(v => v.Lines)
                .ThenInclude(l => l.Account)
                .FirstOrDefaultAsync(v => v.Id == invoice.VoucherId.Value, cancellationToken);

            // The voucher is marked Cancelled and its general-ledger rows are deleted directly
            // through the context, so the voucher service is not involved in this reversal.
            if (voucher != null && voucher.Status != VoucherStatus.Cancelled)
            {
                voucher.Status = VoucherStatus.Cancelled;
                var glEntries = await _context.GeneralLedgerEntries.Where(g => g.VoucherId == voucher.Id).ToListAsync(cancellationToken);
                _context.GeneralLedgerEntries.RemoveRange(glEntries);
            }
        }

        invoice.Status = InvoiceStatus.Cancelled;
        // When Notes is null, C# string concatenation treats it as empty, so the notes become just
        // the cancellation suffix.
        invoice.Notes += $" [Cancelled: {reason}]";

        // No explicit transaction is opened here. Every change above is held by the context and
        // persisted together by this one save.
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Cancelled,
            "SalesInvoice",
            invoice.PublicId,
            invoice.InvoiceNumber,
            null,
            null,
            $"Cancelled invoice: {reason}",
            cancellationToken);

        return true;
    }

    // Customer Receipts
    public async Task<CustomerReceipt> CreateReceiptAsync(CreateCustomerReceiptDto dto, CancellationToken cancellationToken = default)
    {
        // Both the customer and the bank or cash account must exist before any amount checks run.
        var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == dto.CustomerId, cancellationToken);
        if (customer == null)
            throw new KeyNotFoundException("Customer not found.");

        var bankAccount = await _context.BankCashAccounts.Include(b => b.Account).FirstOrDefaultAsync(b => b.Id == dto.BankCashAccountId, cancellationToken);
        if (bankAccount == null)
            throw new KeyNotFoundException("Bank/Cash account not found.");

        // Amount rules: the receipt total must be positive, each allocation must be positive, and
        // the allocations together may not exceed the total. An empty allocation list passes,
        // leaving the whole amount unallocated.
        if (dto.TotalAmount <= 0)
            throw new InvalidOperationException("Receipt amount must be greater than zero.");
        if (dto.Allocations.Any(a => a.Amount <= 0))
            throw new InvalidOperationException("Allocation amounts must be greater than zero.");
        if (dto.Allocations.Sum(a => a.Amount) > dto.TotalAmount)
            throw new InvalidOperationException("Allocated amount cannot exceed the receipt amount.");

        var branch = await _context.Branches.FirstOrDefaultAsync(cancellationToken);
        // The branch comes from the tenant context, then from the first branch found, and finally
        // from the id 1.
        int branchId = _tenantContext.CurrentBranchId ?? branch?.Id ?? 1;

        // Generate receipt sequence
        var autoNumber = await _sequenceService.GetNextNumberAsync("CR", branchId, dto.ReceiptDate.Year, cancellationToken);

        // Example: a receipt of 1000 with allocations of 600 and 300 gives 900 allocated and 100
        // unallocated.
        decimal allocatedTotal = dto.Allocations.Sum(a => a.Amount);
        decimal unallocatedAmount = dto.TotalAmount - allocatedTotal;

        var receipt = new CustomerReceipt
        {
            TenantId = _tenantContext.TenantId,
            BranchId = branchId,
            CustomerId = dto.CustomerId,
            ReceiptNumber = autoNumber,
            ReceiptDate = dto.ReceiptDate,
            PaymentMethod = dto.PaymentMethod,
            BankCashAccountId = dto.BankCashAccountId,
            TotalAmount = dto.TotalAmount,
            AllocatedAmount = allocatedTotal,
            UnallocatedAmount = unallocatedAmount,
            ReferenceNo = dto.ReferenceNo,
            ChequeNumber = dto.ChequeNumber,
            ChequeDate = dto.ChequeDate,
            Notes = dto.Notes,
            IsPosted = true
        };

        foreach (var alloc in dto.Allocations)
        {
            // Each allocated invoice must belong to this customer and be posted, not draft or
            // cancelled. The amount may not exceed what is still due on it.
            var inv = await _context.SalesInvoices.FirstOrDefaultAsync(i => i.Id == alloc.SalesInvoiceId, cancellationToken);
            if (inv == null)
                throw new KeyNotFoundException("Sales invoice not found.");
            if (inv.CustomerId != dto.CustomerId)
                throw new InvalidOperationException($"Invoice '{inv.InvoiceNumber}' does not belong to this customer.");
            if (inv.Status == InvoiceStatus.Cancelled)
                throw new InvalidOperationException($"Invoice '{inv.InvoiceNumber}' is cancelled.");
            if (inv.Status == InvoiceStatus.Draft)
                throw new InvalidOperationException($"Invoice '{inv.InvoiceNumber}' is not posted yet.");
            // Because the tracked invoice is returned with its in-memory changes, allocating to
            // the same invoice twice checks the second amount against the balance left after the
            // first.
            if (alloc.Amount > inv.BalanceDue)
                throw new InvalidOperationException($"Allocated amount exceeds the balance due on invoice '{inv.InvoiceNumber}'.");

            receipt.Allocations.Add(new CustomerReceiptAllocation
            {
                TenantId = _tenantContext.TenantId,
                BranchId = branchId,
                SalesInvoiceId = alloc.SalesInvoiceId,
                AllocatedAmount = alloc.Amount,
                AllocationDate = dto.ReceiptDate
            });

            // Example: grand total 500, nothing paid, and an allocation of 200 give a paid amount
            // of 200 and a balance due of 300, so the invoice becomes PartiallyPaid. A further 300
            // makes it Paid.
            inv.PaidAmount += alloc.Amount;
            inv.BalanceDue = Math.Max(0, inv.GrandTotal - inv.PaidAmount);

            if (inv.BalanceDue == 0)
            {
                inv.Status = InvoiceStatus.Paid;
            }
            else if (inv.PaidAmount > 0)
            {
                inv.Status = InvoiceStatus.PartiallyPaid;
            }
        }

        // Subtract paid amount from customer balance; an overpayment or advance stays as the customer's credit
        customer.CurrentBalance -= dto.TotalAmount;

        // Add to bank account balance
        bankAccount.CurrentBalance += dto.TotalAmount;

        // Create Accounting Voucher
        var arAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "1121" || a.Code == "1120" || a.AccountCategory == AccountCategory.AccountsReceivable) && a.AllowDirectPosting && a.IsActive, cancellationToken);
        if (arAccount == null) arAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive, cancellationToken);
        // The bank's own ledger account is used when it is set. Otherwise the receivable account,
        // and finally the id 1, takes its place.
        int bankLedgerAccountId = bankAccount.AccountId > 0 ? bankAccount.AccountId : (arAccount?.Id ?? 1);

        var voucherDto = new CreateVoucherDto
        {
            BranchId = branchId,
            VoucherType = dto.PaymentMethod == PaymentMethod.BankTransfer ? VoucherType.BankReceipt : VoucherType.CashReceipt,
            VoucherDate = dto.ReceiptDate,
            ReferenceNo = autoNumber,
            Narration = $"Customer Receipt from {customer.Name} ({autoNumber})",
            Lines = new List<CreateVoucherLineDto>
            {
                new CreateVoucherLineDto
                {
                    // The voucher debits the bank ledger with the full receipt and credits
                    // receivable with the same amount, so it balances regardless of how much was
                    // allocated.
                    AccountId = bankLedgerAccountId,
                    DebitAmount = dto.TotalAmount,
                    CreditAmount = 0,
                    Narration = $"Receipt into {bankAccount.AccountName}"
                },
                new CreateVoucherLineDto
                {
                    AccountId = arAccount?.Id ?? bankLedgerAccountId,
                    DebitAmount = 0,
                    CreditAmount = dto.TotalAmount,
                    CustomerId = customer.Id,
                    Narration = $"AR Settlement from {customer.Name}"
                }
            }
        };

        // One transaction holds the voucher and everything saved after it; unless it commits,
        // disposing it rolls them all back.
        using var transaction = await _context.BeginTransactionAsync(cancellationToken);
        // The voucher is created and posted inside the transaction before the receipt row is
        // added, so the receipt and bank transaction can store its Id.
        var createdVoucher = await _voucherService.CreateDraftVoucherAsync(voucherDto, cancellationToken);
        await _voucherService.PostVoucherAsync(createdVoucher.PublicId, cancellationToken);
        receipt.VoucherId = createdVoucher.Id;

        _context.CustomerReceipts.Add(receipt);

        // Also register transaction in banking
        _context.BankTransactions.Add(new BankTransaction
        {
            TenantId = _tenantContext.TenantId,
            BranchId = branchId,
            BankCashAccountId = bankAccount.Id,
            TransactionDate = dto.ReceiptDate,
            TransactionType = "Deposit",
            Amount = dto.TotalAmount,
            ReferenceNo = autoNumber,
            Description = $"Customer Receipt ({autoNumber}) - {customer.Name}",
            VoucherId = createdVoucher.Id,
            IsReconciled = false
        });

        // This save persists the receipt, its allocations, invoice payment changes, customer and
        // bank balances and the bank deposit row, all inside the transaction.
        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Created,
            "CustomerReceipt",
            receipt.PublicId,
            receipt.ReceiptNumber,
            null,
            new { receipt.ReceiptNumber, receipt.TotalAmount },
            "Created customer receipt & updated AR",
            cancellationToken);

        // Returns the saved entity itself rather than a DTO, with its generated keys filled in by
        // the save.
        return receipt;
    }

    /// <summary>
    /// Shared by both invoice read methods. It relies on Customer, Branch and line Products having
    /// been loaded, and falls back to "Main Branch", empty customer fields and branch id 0 when
    /// they are missing.
    /// </summary>
    private static SalesInvoiceDto MapToDto(SalesInvoice i)
    {
        return new SalesInvoiceDto
        {
            Id = i.Id,
            PublicId = i.PublicId,
            BranchId = i.BranchId ?? 0,
            BranchName = i.Branch?.Name ?? "Main Branch",
            CustomerId = i.CustomerId,
            CustomerName = i.Customer?.Name ?? "",
            CustomerCode = i.Customer?.Code ?? "",
            InvoiceNumber = i.InvoiceNumber,
            InvoiceDate = i.InvoiceDate,
            DueDate = i.DueDate,
            CurrencyCode = i.CurrencyCode,
            ExchangeRate = i.ExchangeRate,
            SubTotal = i.SubTotal,
            DiscountAmount = i.DiscountAmount,
            TaxAmount = i.TaxAmount,
            GrandTotal = i.GrandTotal,
            PaidAmount = i.PaidAmount,
            BalanceDue = i.BalanceDue,
            Status = i.Status,
            Notes = i.Notes,
            VoucherId = i.VoucherId,
            Lines = i.Lines.Select(l => new SalesInvoiceLineDto
            {
                Id = l.Id,
                ProductId = l.ProductId,
                ProductSKU = l.Product?.SKU,
                ItemDescription = l.ItemDescription,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                DiscountPercentage = l.DiscountPercentage,
                DiscountAmount = l.DiscountAmount,
                TaxPercentage = l.TaxPercentage,
                TaxAmount = l.TaxAmount,
                LineTotal = l.LineTotal
            }).ToList()
        };
    }
}
