/*
 * Runs the purchasing side of the ledger through IApplicationDbContext: vendors, purchase bills
 * and vendor payments, with each new record stamped with the tenant id from ITenantContext. A bill
 * is first saved as a Draft whose totals come from its lines. PostBillAsync then, in one database
 * transaction, writes stock ledger rows, updates product quantity, valuation and average cost,
 * posts a journal voucher through IVoucherService and raises the vendor balance. CancelBillAsync
 * undoes those effects for any non-draft bill. CreatePaymentAsync checks allocations against
 * posted bills, lowers bill, vendor and bank balances, and posts a cash or bank payment voucher;
 * writes that change data are followed by an audit entry once saved.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Modules.Purchases.Services;

public class PurchaseService : IPurchaseService
{
    /// <summary>
    /// Supplies every entity set used here, SaveChangesAsync and BeginTransactionAsync; all writes
    /// in a method are batched on this one context.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Gives the tenant id, current branch, base currency and user name used to stamp and default
    /// new records.
    /// </summary>
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// Issues the "BILL" and "PV" document numbers, keyed by branch and year.
    /// </summary>
    private readonly ISequenceService _sequenceService;
    /// <summary>
    /// Creates and then posts the GL vouchers built by PostBillAsync and CreatePaymentAsync.
    /// </summary>
    private readonly IVoucherService _voucherService;
    /// <summary>
    /// Called only after the related SaveChangesAsync, so an audit row is written only for changes
    /// that were saved.
    /// </summary>
    private readonly IAuditService _auditService;

    public PurchaseService(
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

    /// <summary>
    /// A blank or whitespace term returns every vendor; otherwise a vendor matches when its name,
    /// code or email contains the term. Results are sorted by name, read without tracking, and
    /// mapped to DTOs in memory after the query runs.
    /// </summary>
    public async Task<List<VendorDto>> GetVendorsAsync(string? searchTerm = null, CancellationToken cancellationToken = default)
    {
        var query = _context.Vendors.AsNoTracking();
        if (!string.IsNullOrWhiteSpace(searchTerm))
        {
            // The Email null check keeps vendors without an email from being tested against the
            // term.
            query = query.Where(v => v.Name.Contains(searchTerm) || v.Code.Contains(searchTerm) || (v.Email != null && v.Email.Contains(searchTerm)));
        }

        var vendors = await query.OrderBy(v => v.Name).ToListAsync(cancellationToken);
        return vendors.Select(v => new VendorDto
        {
            Id = v.Id,
            PublicId = v.PublicId,
            Code = v.Code,
            Name = v.Name,
            ContactPerson = v.ContactPerson,
            Phone = v.Phone,
            Email = v.Email,
            Address = v.Address,
            TaxNumber = v.TaxNumber,
            PaymentTermDays = v.PaymentTermDays,
            CurrentBalance = v.CurrentBalance,
            IsActive = v.IsActive
        }).ToList();
    }

    /// <summary>
    /// Unlike GetVendorsAsync this query tracks the entity; CreateVendorAsync uses it to return the
    /// vendor it has just saved.
    /// </summary>
    public async Task<VendorDto?> GetVendorByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var v = await _context.Vendors.FirstOrDefaultAsync(x => x.PublicId == publicId, cancellationToken);
        if (v == null) return null;
        return new VendorDto
        {
            Id = v.Id,
            PublicId = v.PublicId,
            Code = v.Code,
            Name = v.Name,
            ContactPerson = v.ContactPerson,
            Phone = v.Phone,
            Email = v.Email,
            Address = v.Address,
            TaxNumber = v.TaxNumber,
            PaymentTermDays = v.PaymentTermDays,
            CurrentBalance = v.CurrentBalance,
            IsActive = v.IsActive
        };
    }

    /// <summary>
    /// The duplicate check compares the trimmed code, the same value that is stored, so "V01 " and
    /// "V01" count as the same code; the error message shows the code as it was sent.
    /// </summary>
    public async Task<VendorDto> CreateVendorAsync(CreateVendorDto dto, CancellationToken cancellationToken = default)
    {
        if (await _context.Vendors.AnyAsync(v => v.Code == dto.Code.Trim(), cancellationToken))
        {
            throw new InvalidOperationException($"Vendor with code '{dto.Code}' already exists.");
        }

        // The payable account is looked up by code "2111" in this tenant; when none exists the
        // vendor is saved with no PayableAccountId.
        var apAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Code == "2111" && a.TenantId == _tenantContext.TenantId, cancellationToken);

        // The opening balance also seeds CurrentBalance, so a vendor created with an opening
        // balance of 500 starts out owing 500.
        var vendor = new Vendor
        {
            TenantId = _tenantContext.TenantId,
            Code = dto.Code.Trim(),
            Name = dto.Name.Trim(),
            ContactPerson = dto.ContactPerson,
            Phone = dto.Phone,
            Email = dto.Email,
            Address = dto.Address,
            TaxNumber = dto.TaxNumber,
            PaymentTermDays = dto.PaymentTermDays,
            PayableAccountId = apAccount?.Id,
            OpeningBalance = dto.OpeningBalance,
            CurrentBalance = dto.OpeningBalance,
            IsActive = true
        };

        _context.Vendors.Add(vendor);
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "Vendor",
            vendor.PublicId,
            vendor.Code,
            null,
            new { Code = vendor.Code, Name = vendor.Name },
            "Created vendor",
            cancellationToken);

        // Re-reads the saved vendor so the caller gets the same DTO shape as the read methods; the
        // null-forgiving operator assumes the row just saved is found.
        return (await GetVendorByPublicIdAsync(vendor.PublicId, cancellationToken))!;
    }

    /// <summary>
    /// Optional vendor and status filters are combined with AND; bills come newest bill date first,
    /// with ties broken by higher Id. Branch, vendor, lines and products are eagerly loaded so
    /// MapToDto can fill names and SKUs.
    /// </summary>
    public async Task<List<PurchaseBillDto>> GetBillsAsync(int? vendorId = null, BillStatus? status = null, CancellationToken cancellationToken = default)
    {
        var query = _context.PurchaseBills
            .Include(b => b.Vendor)
            .Include(b => b.Branch)
            .Include(b => b.Lines)
                .ThenInclude(l => l.Product)
            .AsNoTracking();

        if (vendorId.HasValue)
        {
            query = query.Where(b => b.VendorId == vendorId.Value);
        }

        if (status.HasValue)
        {
            query = query.Where(b => b.Status == status.Value);
        }

        var bills = await query.OrderByDescending(b => b.BillDate).ThenByDescending(b => b.Id).ToListAsync(cancellationToken);
        return bills.Select(MapToDto).ToList();
    }

    /// <summary>
    /// Loads the same navigations as GetBillsAsync and returns null rather than throwing when no
    /// bill has this public id.
    /// </summary>
    public async Task<PurchaseBillDto?> GetBillByPublicIdAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var bill = await _context.PurchaseBills
            .Include(b => b.Vendor)
            .Include(b => b.Branch)
            .Include(b => b.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(b => b.PublicId == publicId, cancellationToken);

        return bill == null ? null : MapToDto(bill);
    }

    public async Task<PurchaseBillDto> CreateBillAsync(CreatePurchaseBillDto dto, CancellationToken cancellationToken = default)
    {
        // A bill with no lines is rejected before any database work or number is drawn.
        if (dto.Lines == null || dto.Lines.Count == 0)
        {
            throw new InvalidOperationException("Purchase bill must have at least one line item.");
        }

        // The vendor only has to exist; its id is copied onto the bill as given.
        var vendor = await _context.Vendors.FirstOrDefaultAsync(v => v.Id == dto.VendorId, cancellationToken);
        if (vendor == null)
        {
            throw new KeyNotFoundException("Vendor not found.");
        }

        var branch = await _context.Branches.FirstOrDefaultAsync(cancellationToken);
        // The branch is the tenant's current branch, else the first branch found.
        var activeBranchId = _tenantContext.CurrentBranchId ?? branch?.Id;

        // The bill number comes from the "BILL" sequence for the chosen branch and the bill date's
        // year, and is drawn before the bill is saved.
        var billNumber = await _sequenceService.GetNextNumberAsync("BILL", activeBranchId, dto.BillDate.Year, cancellationToken);

        // Picks a fiscal period whose start and end dates both include the bill date; with none,
        // FiscalPeriodId stays null until posting copies the voucher's period.
        var fiscalPeriod = await _context.FiscalPeriods
            .FirstOrDefaultAsync(p => p.StartDate <= dto.BillDate && p.EndDate >= dto.BillDate, cancellationToken);

        // A blank currency code falls back to the tenant's base currency, and a zero or negative
        // exchange rate becomes 1.0.
        var bill = new PurchaseBill
        {
            TenantId = _tenantContext.TenantId,
            BranchId = activeBranchId,
            VendorId = dto.VendorId,
            FiscalPeriodId = fiscalPeriod?.Id,
            WarehouseId = dto.WarehouseId,
            BillNumber = billNumber,
            VendorInvoiceNo = dto.VendorInvoiceNo,
            BillDate = dto.BillDate,
            DueDate = dto.DueDate,
            CurrencyCode = string.IsNullOrWhiteSpace(dto.CurrencyCode) ? _tenantContext.BaseCurrencyCode : dto.CurrencyCode,
            ExchangeRate = dto.ExchangeRate > 0 ? dto.ExchangeRate : 1.0m,
            Notes = dto.Notes,
            Status = BillStatus.Draft
        };

        // Running totals across lines; the bill's header totals are derived only from these.
        decimal totalSubTotal = 0;
        decimal totalTax = 0;

        foreach (var lineDto in dto.Lines)
        {
            // Tax is a percentage of quantity times unit price and is not rounded: 10 units at 25
            // with 5% tax gives a base of 250, tax of 12.50 and a line total of 262.50.
            var baseAmount = lineDto.Quantity * lineDto.UnitPrice;
            var taxAmount = baseAmount * (lineDto.TaxPercentage / 100m);
            var lineTotal = baseAmount + taxAmount;

            totalSubTotal += baseAmount;
            totalTax += taxAmount;

            // Each line carries the bill's tenant and branch and keeps both its computed tax and
            // line total.
            var line = new PurchaseBillLine
            {
                TenantId = _tenantContext.TenantId,
                BranchId = activeBranchId,
                ProductId = lineDto.ProductId,
                ItemDescription = lineDto.ItemDescription,
                Quantity = lineDto.Quantity,
                UnitPrice = lineDto.UnitPrice,
                TaxPercentage = lineDto.TaxPercentage,
                TaxAmount = taxAmount,
                LineTotal = lineTotal
            };

            bill.Lines.Add(line);
        }

        // With discount fixed at zero, GrandTotal is subtotal plus tax, which equals the sum of
        // all line totals.
        bill.SubTotal = totalSubTotal;
        bill.TaxAmount = totalTax;
        bill.DiscountAmount = 0; // discount support excluded for simplified purchase now
        bill.GrandTotal = totalSubTotal + totalTax;
        bill.PaidAmount = 0;
        // Nothing is paid yet, so the whole grand total is due; payments reduce this later.
        bill.BalanceDue = bill.GrandTotal;

        _context.PurchaseBills.Add(bill);
        // Saving assigns Id and PublicId, which the audit entry and the reload below need.
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "PurchaseBill",
            bill.PublicId,
            bill.BillNumber,
            null,
            new { BillNumber = bill.BillNumber, GrandTotal = bill.GrandTotal },
            "Created draft purchase bill",
            cancellationToken);

        // Reloads through GetBillByPublicIdAsync so the result includes vendor, branch and product
        // details.
        return (await GetBillByPublicIdAsync(bill.PublicId, cancellationToken))!;
    }

    /// <summary>
    /// Turns a draft bill into a posted one. Everything from the account lookups to the bill and
    /// vendor updates runs in one transaction that is committed once, after a single final save.
    /// </summary>
    public async Task<bool> PostBillAsync(Guid publicId, CancellationToken cancellationToken = default)
    {
        var bill = await _context.PurchaseBills
            .Include(b => b.Vendor)
            .Include(b => b.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(b => b.PublicId == publicId, cancellationToken);

        if (bill == null)
        {
            throw new KeyNotFoundException("Purchase bill not found.");
        }

        // Repeating a post on a bill that is already Posted or Paid returns true without changing
        // anything.
        if (bill.Status == BillStatus.Posted || bill.Status == BillStatus.Paid)
        {
            return true; // Already handled
        }

        // Cancelled bills throw rather than return false, so the caller sees the reason.
        if (bill.Status == BillStatus.Cancelled)
        {
            throw new InvalidOperationException("Cannot post a cancelled purchase bill.");
        }

        // The committed flag lets the catch block roll back only when the failure happened before
        // CommitAsync succeeded.
        using var transaction = await _context.BeginTransactionAsync(cancellationToken);
        bool committed = false;
        try
        {
            // Look up accounts
            var apAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "2111" || a.Code == "2110" || a.AccountCategory == AccountCategory.CurrentLiability) && a.AllowDirectPosting && a.IsActive, cancellationToken)
                             ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Liability && a.AllowDirectPosting && a.IsActive, cancellationToken);

            // Each account is the first active, directly postable account matching one of the
            // preferred codes or the category; if none matches, any active postable account of the
            // broader type (asset for inventory, liability for payable and tax) is used.
            var invAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "1131" || a.Code == "1130" || a.AccountCategory == AccountCategory.OtherCurrentAssets) && a.AllowDirectPosting && a.IsActive, cancellationToken)
                             ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive, cancellationToken);

            // The tax account's fallback is any postable liability, which can be the same account
            // chosen for payables.
            var taxAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "2121" || a.Code == "2120" || a.AccountCategory == AccountCategory.OtherCurrentLiabilities) && a.AllowDirectPosting && a.IsActive, cancellationToken)
                             ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Liability && a.AllowDirectPosting && a.IsActive, cancellationToken);

            // Only payables and inventory are required; a missing tax account does not stop
            // posting.
            if (apAccount == null || invAccount == null)
            {
                throw new InvalidOperationException("Please ensure you have valid Accounts Payable and Inventory accounts in Chart of Accounts.");
            }

            // Inventory is debited with the pre-tax subtotal.
            var voucherLines = new List<CreateVoucherLineDto>
            {
                new CreateVoucherLineDto
                {
                    AccountId = invAccount.Id,
                    DebitAmount = bill.SubTotal,
                    CreditAmount = 0,
                    Narration = $"Inventory acquisition for Bill #{bill.BillNumber}"
                }
            };

            // Input tax gets its own debit line only when the bill has tax and a tax account was
            // found.
            if (bill.TaxAmount > 0 && taxAccount != null)
            {
                voucherLines.Add(new CreateVoucherLineDto
                {
                    AccountId = taxAccount.Id,
                    DebitAmount = bill.TaxAmount,
                    CreditAmount = 0,
                    Narration = $"Input Tax on Bill #{bill.BillNumber}"
                });
            }

            // Payables are credited with the grand total and tagged with the vendor. For the
            // 262.50 bill above, inventory is debited 250, tax 12.50 and payables credited 262.50.
            voucherLines.Add(new CreateVoucherLineDto
            {
                AccountId = apAccount.Id,
                DebitAmount = 0,
                CreditAmount = bill.GrandTotal,
                VendorId = bill.VendorId,
                Narration = $"Payable to {bill.Vendor?.Name} for Bill #{bill.BillNumber}"
            });

            // Update Stock Ledger
            var warehouse = await _context.Warehouses.FirstOrDefaultAsync(cancellationToken);
            // When the tenant has no warehouse yet, one is created and saved at once, inside the
            // transaction, so its generated Id can be used by the stock rows; a later rollback
            // removes it too.
            if (warehouse == null)
            {
                warehouse = new Warehouse
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = bill.BranchId,
                    Code = "WH-01",
                    Name = "Main Central Warehouse",
                    IsActive = true
                };
                _context.Warehouses.Add(warehouse);
                await _context.SaveChangesAsync(cancellationToken);
            }

            // The bill's own warehouse wins; the first warehouse found is used only when the bill
            // names none.
            var activeWarehouseId = bill.WarehouseId ?? warehouse!.Id;

            // Only lines with a loaded product that is not a service item move stock; free-text
            // and service lines affect the GL only.
            foreach (var line in bill.Lines)
            {
                if (line.Product != null && !line.Product.IsServiceItem)
                {
                    // Each stock row records the purchase at the bill date and the line's pre-tax
                    // unit price as cost.
                    var stockEntry = new StockLedger
                    {
                        TenantId = _tenantContext.TenantId,
                        BranchId = bill.BranchId,
                        WarehouseId = activeWarehouseId,
                        ProductId = line.Product.Id,
                        MovementDate = bill.BillDate,
                        MovementType = StockMovementType.PurchaseIn,
                        QuantityIn = line.Quantity,
                        QuantityOut = 0,
                        UnitCost = line.UnitPrice,
                        TotalCost = line.Quantity * line.UnitPrice,
                        DocumentType = "PurchaseBill",
                        DocumentId = bill.Id,
                        DocumentNumber = bill.BillNumber,
                        Notes = $"Purchased from {bill.Vendor?.Name}"
                    };
                    _context.StockLedgers.Add(stockEntry);

                    // Update Current running stock quantity and valuation
                    decimal newQty = line.Product.CurrentStockQuantity + line.Quantity;
                    // Quantity and valuation both grow by the line, and cost becomes their ratio:
                    // 10 units valued 200 plus 5 bought at 30 gives 15 units valued 350, so the
                    // cost price is 23.3333.
                    decimal newValuation = line.Product.CurrentValuation + (line.Quantity * line.UnitPrice);

                    line.Product.CurrentStockQuantity = newQty;
                    line.Product.CurrentValuation = newValuation;

                    // Re-calculate weighted average cost
                    if (newQty > 0)
                    {
                        // Rounded to four decimals; when the new quantity is zero or less, the
                        // previous cost price is kept to avoid dividing by zero.
                        line.Product.CostPrice = Math.Round(newValuation / newQty, 4);
                    }
                }
            }

            // Create and Post the automated GL Voucher
            var voucherDto = new CreateVoucherDto
            {
                BranchId = bill.BranchId ?? 1,
                VoucherType = VoucherType.Journal,
                VoucherDate = bill.BillDate,
                ReferenceNo = bill.BillNumber,
                Narration = $"Automated GL Posting for Purchase Bill #{bill.BillNumber}",
                Lines = voucherLines
            };

            // The voucher is created as a draft and posted straight away; its Id, period and
            // number feed the bill update and the audit entry below.
            var createdVoucher = await _voucherService.CreateDraftVoucherAsync(voucherDto, cancellationToken);
            await _voucherService.PostVoucherAsync(createdVoucher.PublicId, cancellationToken);

            // Update bill
            bill.Status = BillStatus.Posted;
            bill.VoucherId = createdVoucher.Id;
            // A bill saved without a fiscal period takes the one assigned to its voucher.
            if (bill.FiscalPeriodId == null) bill.FiscalPeriodId = createdVoucher.FiscalPeriodId;
            bill.PostedBy = _tenantContext.UserName;
            bill.PostedAtUtc = DateTime.UtcNow;

            // Update Vendor Balance
            if (bill.Vendor != null)
            {
                // Raises what is owed to the vendor by the full grand total, tax included.
                bill.Vendor.CurrentBalance += bill.GrandTotal;
            }

            // One save writes the stock rows, product changes, bill status and vendor balance
            // together before the commit.
            await _context.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);
            committed = true;

            // Auditing happens after commit, so the audit call is not part of the posting
            // transaction, and a failure there rolls nothing back.
            await _auditService.LogAuditAsync(
                AuditAction.Post,
                "PurchaseBill",
                bill.PublicId,
                bill.BillNumber,
                null,
                new { GrandTotal = bill.GrandTotal, VoucherNumber = createdVoucher.VoucherNumber },
                "Posted purchase bill & updated AP/GL",
                cancellationToken);

            // Returns true once the commit has happened, even though the audit call runs after it.
            return true;
        }
        catch
        {
            // Before the commit this undoes everything, including any warehouse created above;
            // after the commit there is nothing to undo, so the error is only passed on.
            if (!committed) await transaction.RollbackAsync(cancellationToken);
            throw;
        }
    }

    /// <summary>
    /// Reverses a bill's effects without an explicit transaction; all tracked changes go to the
    /// database in the one save near the end. Unlike PostBillAsync, a missing bill returns false
    /// instead of throwing.
    /// </summary>
    public async Task<bool> CancelBillAsync(Guid publicId, string reason, CancellationToken cancellationToken = default)
    {
        var bill = await _context.PurchaseBills
            .Include(b => b.Vendor)
            .Include(b => b.Lines)
                .ThenInclude(l => l.Product)
            .FirstOrDefaultAsync(b => b.PublicId == publicId, cancellationToken);

        if (bill == null) return false;
        // Cancelling twice returns true without acting again. A draft was never posted, so it
        // has no vendor balance, stock or voucher to reverse.
        if (bill.Status == BillStatus.Cancelled) return true;
        // Every status other than Draft counts as posted, including Paid and PartiallyPaid, so
        // their stock and GL effects are reversed too.
        bool wasPosted = bill.Status != BillStatus.Draft;

        // Reverse Vendor balance
        if (wasPosted && bill.Vendor != null && bill.BalanceDue > 0)
        {
            // Only the unpaid part is taken off, since payments have already lowered the vendor
            // balance, and the result never drops below zero: with 162.50 still due and a balance
            // of 400, the vendor ends at 237.50.
            bill.Vendor.CurrentBalance = Math.Max(0, bill.Vendor.CurrentBalance - bill.BalanceDue);
        }

        // Reverse stock ledger entries
        var warehouse = await _context.Warehouses.FirstOrDefaultAsync(cancellationToken);
        // The bill's warehouse is used first, then the first warehouse found, then id 1.
        var activeWarehouseId = bill.WarehouseId ?? warehouse?.Id ?? 1;

        foreach (var line in bill.Lines)
        {
            if (wasPosted && line.Product != null && !line.Product.IsServiceItem)
            {
                decimal lineCost = line.Quantity * line.UnitPrice;
                // Quantity and valuation are each clamped at zero; the cost price is left as it
                // was.
                line.Product.CurrentStockQuantity = Math.Max(0, line.Product.CurrentStockQuantity - line.Quantity);
                line.Product.CurrentValuation = Math.Max(0, line.Product.CurrentValuation - lineCost);

                // The reversal is an Adjustment that moves the line's quantity out at its purchase
                // cost, dated at cancellation time rather than at the bill date.
                var reverseEntry = new StockLedger
                {
                    TenantId = _tenantContext.TenantId,
                    BranchId = bill.BranchId,
                    WarehouseId = activeWarehouseId,
                    ProductId = line.Product.Id,
                    MovementDate = DateTime.Now,
                    MovementType = StockMovementType.Adjustment,
                    QuantityIn = 0,
                    QuantityOut = line.Quantity,
                    UnitCost = line.UnitPrice,
                    TotalCost = lineCost,
                    DocumentType = "PurchaseBillReversal",
                    DocumentId = bill.Id,
                    DocumentNumber = bill.BillNumber,
                    Notes = $"Stock Reversal for Cancelled Purchase Bill #{bill.BillNumber}"
                };
                _context.StockLedgers.Add(reverseEntry);
            }
        }

        // Reverse GL Voucher
        if (bill.VoucherId.HasValue)
        {
            // The voucher is loaded only when the bill was linked to one, which happens when it
            // was posted.
            var voucher = await _context.Vouchers
                .Include(v => v.Lines)
                .ThenInclude(l => l.Account)
                .FirstOrDefaultAsync(v => v.Id == bill.VoucherId.Value, cancellationToken);

            // A voucher that is already cancelled is left alone, so its GL entries are not queried
            // again.
            if (voucher != null && voucher.Status != VoucherStatus.Cancelled)
            {
                voucher.Status = VoucherStatus.Cancelled;
                var glEntries = await _context.GeneralLedgerEntries
                    .Where(g => g.VoucherId == voucher.Id)
                    .ToListAsync(cancellationToken);
                // The GL entries for the voucher are deleted rather than offset by reversing
                // entries.
                _context.GeneralLedgerEntries.RemoveRange(glEntries);
            }
        }

        bill.Status = BillStatus.Cancelled;
        // Appends the reason to any existing notes; C# string concatenation treats null notes as
        // empty.
        bill.Notes = bill.Notes + $" [Cancelled: {reason}]";

        // This single save persists the vendor, product, stock ledger, voucher, GL and bill
        // changes together.
        await _context.SaveChangesAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Cancel,
            "PurchaseBill",
            bill.PublicId,
            bill.BillNumber,
            null,
            null,
            $"Cancelled bill: {reason}",
            cancellationToken);

        return true;
    }

    /// <summary>
    /// All checks run before anything is changed, so an invalid payment throws without drawing a
    /// number or touching balances. Returns the saved payment entity itself, not a DTO.
    /// </summary>
    public async Task<VendorPayment> CreatePaymentAsync(CreateVendorPaymentDto dto, CancellationToken cancellationToken = default)
    {
        var vendor = await _context.Vendors.FirstOrDefaultAsync(v => v.Id == dto.VendorId, cancellationToken);
        if (vendor == null)
        {
            throw new KeyNotFoundException("Vendor not found.");
        }

        var bankAccount = await _context.BankCashAccounts
            .Include(b => b.Account)
            .FirstOrDefaultAsync(b => b.Id == dto.BankCashAccountId, cancellationToken);

        if (bankAccount == null)
        {
            throw new KeyNotFoundException("Bank/Cash account not found.");
        }

        // A zero or negative total is rejected; allocations are optional, and with none the whole
        // payment is unallocated.
        if (dto.TotalAmount <= 0)
        {
            throw new InvalidOperationException("Payment amount must be greater than zero.");
        }

        if (dto.Allocations.Any(a => a.Amount <= 0))
        {
            throw new InvalidOperationException("Allocation amounts must be greater than zero.");
        }

        // Allocations may total less than the payment but never more; the remainder is kept as
        // unallocated.
        var allocatedSum = dto.Allocations.Sum(a => a.Amount);
        if (allocatedSum > dto.TotalAmount)
        {
            throw new InvalidOperationException("Allocated amount cannot exceed the payment amount.");
        }

        // Loads every referenced bill in one query instead of once per allocation.
        var allocatedBillIds = dto.Allocations.Select(a => a.PurchaseBillId).Distinct().ToList();
        var allocatedBills = await _context.PurchaseBills
            .Where(b => allocatedBillIds.Contains(b.Id))
            .ToListAsync(cancellationToken);

        // Grouping by bill means several allocations to the same bill are checked together: 60 and
        // 50 against a bill with 100 due total 110 and are rejected.
        foreach (var group in dto.Allocations.GroupBy(a => a.PurchaseBillId))
        {
            var targetBill = allocatedBills.FirstOrDefault(b => b.Id == group.Key);
            if (targetBill == null)
            {
                throw new KeyNotFoundException("Purchase bill not found.");
            }

            if (targetBill.VendorId != dto.VendorId)
            {
                throw new InvalidOperationException($"Purchase bill '{targetBill.BillNumber}' does not belong to this vendor.");
            }

            if (targetBill.Status == BillStatus.Cancelled)
            {
                throw new InvalidOperationException($"Purchase bill '{targetBill.BillNumber}' is cancelled.");
            }

            if (targetBill.Status == BillStatus.Draft)
            {
                throw new InvalidOperationException($"Purchase bill '{targetBill.BillNumber}' is not posted yet.");
            }

            // Only posted bills with enough balance due get here; drafts and cancelled bills were
            // rejected above.
            if (group.Sum(a => a.Amount) > targetBill.BalanceDue)
            {
                throw new InvalidOperationException($"Allocated amount exceeds the balance due on purchase bill '{targetBill.BillNumber}'.");
            }
        }

        var branch = await _context.Branches.FirstOrDefaultAsync(cancellationToken);
        // The branch is the tenant's current branch, else the first branch found, else 1.
        var activeBranchId = _tenantContext.CurrentBranchId ?? branch?.Id ?? 1;

        // The payment number comes from the "PV" sequence for the branch and the payment date's
        // year.
        var paymentNumber = await _sequenceService.GetNextNumberAsync("PV", activeBranchId, dto.PaymentDate.Year, cancellationToken);

        // For example, a total of 500 with 300 allocated leaves 200 unallocated.
        var unallocatedAmount = dto.TotalAmount - allocatedSum;

        // The payment is marked posted when it is built; it is only saved together with its
        // voucher further down.
        var payment = new VendorPayment
        {
            TenantId = _tenantContext.TenantId,
            BranchId = activeBranchId,
            VendorId = dto.VendorId,
            PaymentNumber = paymentNumber,
            PaymentDate = dto.PaymentDate,
            PaymentMethod = dto.PaymentMethod,
            BankCashAccountId = dto.BankCashAccountId,
            TotalAmount = dto.TotalAmount,
            AllocatedAmount = allocatedSum,
            UnallocatedAmount = unallocatedAmount,
            ReferenceNo = dto.ReferenceNo,
            ChequeNumber = dto.ChequeNumber,
            ChequeDate = dto.ChequeDate,
            Notes = dto.Notes,
            IsPosted = true
        };

        // Create allocation links & update bill balances
        foreach (var alloc in dto.Allocations)
        {
            // Each allocation is linked to the payment and dated with the payment date.
            payment.Allocations.Add(new VendorPaymentAllocation
            {
                TenantId = _tenantContext.TenantId,
                BranchId = activeBranchId,
                PurchaseBillId = alloc.PurchaseBillId,
                AllocatedAmount = alloc.Amount,
                AllocationDate = dto.PaymentDate
            });

            // Bills loaded above are already tracked, so this returns the same instance and
            // repeated allocations to one bill add up on it.
            var bill = await _context.PurchaseBills.FirstOrDefaultAsync(b => b.Id == alloc.PurchaseBillId, cancellationToken);
            if (bill != null)
            {
                bill.PaidAmount += alloc.Amount;
                // Balance due is recomputed from grand total minus paid and clamped at zero:
                // paying 100 on a 262.50 bill leaves 162.50 due.
                bill.BalanceDue = Math.Max(0, bill.GrandTotal - bill.PaidAmount);

                // A bill with nothing left due becomes Paid; any other bill that has received
                // money becomes PartiallyPaid.
                if (bill.BalanceDue == 0)
                {
                    bill.Status = BillStatus.Paid;
                }
                else if (bill.PaidAmount > 0)
                {
                    bill.Status = BillStatus.PartiallyPaid;
                }
            }
        }

        // Update Vendor & Bank/Cash balance
        // A payment beyond what is owed leaves the vendor in debit (an advance), as the GL does.
        vendor.CurrentBalance -= dto.TotalAmount;
        // The bank or cash account drops by the full payment, including any unallocated part.
        bankAccount.CurrentBalance -= dto.TotalAmount;

        // Automated GL Voucher
        var apAccount = await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "2111" || a.Code == "2110" || a.AccountCategory == AccountCategory.CurrentLiability) && a.AllowDirectPosting && a.IsActive, cancellationToken)
                         ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Liability && a.AllowDirectPosting && a.IsActive, cancellationToken);

        // The bank's own ledger account is used when it has one; otherwise the payables account,
        // else id 1.
        var bankLedgerAccountId = bankAccount.AccountId > 0 ? bankAccount.AccountId : apAccount?.Id ?? 1;

        // Cash payments produce a cash payment voucher; every other method produces a bank payment
        // voucher.
        var voucherDto = new CreateVoucherDto
        {
            BranchId = activeBranchId,
            VoucherType = dto.PaymentMethod == PaymentMethod.Cash ? VoucherType.CashPayment : VoucherType.BankPayment,
            VoucherDate = dto.PaymentDate,
            ReferenceNo = paymentNumber,
            Narration = $"Vendor Payment to {vendor.Name} ({paymentNumber})",
            Lines = new List<CreateVoucherLineDto>
            {
                new CreateVoucherLineDto
                {
                    // Debit and credit both equal the payment total, so the voucher balances
                    // whatever accounts are chosen.
                    AccountId = apAccount?.Id ?? vendor.PayableAccountId ?? 1,
                    DebitAmount = dto.TotalAmount,
                    CreditAmount = 0,
                    VendorId = vendor.Id,
                    Narration = $"Settlement to {vendor.Name}"
                },
                new CreateVoucherLineDto
                {
                    AccountId = bankLedgerAccountId,
                    DebitAmount = 0,
                    CreditAmount = dto.TotalAmount,
                    Narration = $"Payment from {bankAccount.AccountName}"
                }
            }
        };

        // One transaction holds the voucher and everything saved after it; unless it commits,
        // disposing it rolls them all back.
        using var transaction = await _context.BeginTransactionAsync(cancellationToken);
        var createdVoucher = await _voucherService.CreateDraftVoucherAsync(voucherDto, cancellationToken);
        await _voucherService.PostVoucherAsync(createdVoucher.PublicId, cancellationToken);
        // The voucher is created before the payment is added so the payment and bank transaction
        // can both point to it.
        payment.VoucherId = createdVoucher.Id;

        _context.VendorPayments.Add(payment);

        // Register Bank Transaction
        _context.BankTransactions.Add(new BankTransaction
        {
            TenantId = _tenantContext.TenantId,
            BranchId = activeBranchId,
            BankCashAccountId = bankAccount.Id,
            TransactionDate = dto.PaymentDate,
            TransactionType = "Withdrawal",
            Amount = dto.TotalAmount,
            ReferenceNo = paymentNumber,
            Description = $"Vendor Payment ({paymentNumber}) - {vendor.Name}",
            VoucherId = createdVoucher.Id,
            IsReconciled = false
        });

        // Saves the payment, its allocations, the bank transaction and the bill, vendor and bank
        // balance changes made earlier, all inside the transaction.
        await _context.SaveChangesAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);

        await _auditService.LogAuditAsync(
            AuditAction.Create,
            "VendorPayment",
            payment.PublicId,
            payment.PaymentNumber,
            null,
            new { PaymentNumber = payment.PaymentNumber, TotalAmount = payment.TotalAmount },
            "Created vendor payment & updated AP",
            cancellationToken);

        // Returns after the audit entry; an audit failure here surfaces as an exception even
        // though the payment is already committed.
        return payment;
    }

    /// <summary>
    /// Navigations that were not loaded fall back to defaults: branch id 0 and "Main Branch", empty
    /// vendor name and code, and a null SKU; the lines collection must be loaded to be listed.
    /// </summary>
    private static PurchaseBillDto MapToDto(PurchaseBill b)
    {
        return new PurchaseBillDto
        {
            Id = b.Id,
            PublicId = b.PublicId,
            BranchId = b.BranchId ?? 0,
            BranchName = b.Branch?.Name ?? "Main Branch",
            VendorId = b.VendorId,
            VendorName = b.Vendor?.Name ?? "",
            VendorCode = b.Vendor?.Code ?? "",
            BillNumber = b.BillNumber,
            VendorInvoiceNo = b.VendorInvoiceNo,
            BillDate = b.BillDate,
            DueDate = b.DueDate,
            CurrencyCode = b.CurrencyCode,
            ExchangeRate = b.ExchangeRate,
            SubTotal = b.SubTotal,
            DiscountAmount = b.DiscountAmount,
            TaxAmount = b.TaxAmount,
            GrandTotal = b.GrandTotal,
            PaidAmount = b.PaidAmount,
            BalanceDue = b.BalanceDue,
            Status = b.Status,
            Notes = b.Notes,
            VoucherId = b.VoucherId,
            Lines = b.Lines.Select(l => new PurchaseBillLineDto
            {
                Id = l.Id,
                ProductId = l.ProductId,
                ProductSKU = l.Product?.SKU,
                ItemDescription = l.ItemDescription,
                Quantity = l.Quantity,
                UnitPrice = l.UnitPrice,
                TaxPercentage = l.TaxPercentage,
                TaxAmount = l.TaxAmount,
                LineTotal = l.LineTotal
            }).ToList()
        };
    }
}
