/*
 * Exercises the trading services on a freshly seeded database. It checks their effects on document
 * status, stock quantities, customer, vendor and bank balances, and the stored balances of seeded
 * ledger accounts. The internal helpers build the shared fixtures: a product, a bank or cash
 * account, a posted purchase bill that brings stock in at a cost of 12, and a posted sales
 * invoice. Balance reads an account's stored balance without tracking, so each read reflects the
 * database rather than an entity the context may already hold.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Enums;
using static SaaS.Tests.AccountingTests;

namespace SaaS.Tests;

public class TradingTests
{
    /// <summary>
    /// Every product sells at 25 with a reorder level of 5. Cost defaults to 0, and reusing a SKU
    /// is refused, as the product test shows.
    /// </summary>
    internal static async Task<ProductDto> Product(TestApp app, string sku = "P-1", decimal cost = 0)
        => await app.Get<IInventoryService>().CreateProductAsync(new CreateProductDto { SKU = sku, Name = "Widget " + sku, CostPrice = cost, SalesPrice = 25, ReorderLevel = 5 });

    /// <summary>
    /// Every account is opened in branch 1 with the same account number, whose last four digits
    /// survive masking. The opening amount becomes the starting balance.
    /// </summary>
    internal static async Task<BankCashAccountDto> Bank(TestApp app, string name = "Main Bank", string type = "Bank", decimal opening = 0)
        => await app.Get<IBankingService>().CreateAccountAsync(new CreateBankCashAccountDto { BranchId = 1, AccountName = name, AccountType = type, AccountNumber = "PK001234567", CurrencyCode = "PKR", OpeningBalance = opening });

    /// <summary>A posted bill of 10 units at 12 with 10% tax: the stock the sales tests sell from.</summary>
    internal static async Task<PurchaseBillDto> PostedBill(TestApp app, int productId, decimal quantity = 10)
    {
        var purchases = app.Get<IPurchaseService>();
        // Six random hex characters make each vendor code fresh, so several bills in one test
        // never trip the duplicate-code check.
        var vendor = await purchases.CreateVendorAsync(new CreateVendorDto { Code = "V-" + Guid.NewGuid().ToString("N")[..6], Name = "Supplier" });
        var bill = await purchases.CreateBillAsync(new CreatePurchaseBillDto
        {
            VendorId = vendor.Id, BillDate = DateTime.Now.Date, DueDate = DateTime.Now.Date.AddDays(30), CurrencyCode = "PKR",
            Lines = new() { new CreatePurchaseBillLineDto { ProductId = productId, ItemDescription = "Widgets", Quantity = quantity, UnitPrice = 12, TaxPercentage = 10 } }
        });
        await purchases.PostBillAsync(bill.PublicId);
        // The DTO returned by CreateBillAsync predates posting, so the bill is read back to return
        // its posted status and totals.
        return (await purchases.GetBillByPublicIdAsync(bill.PublicId))!;
    }

    internal static async Task<SalesInvoiceDto> PostedInvoice(TestApp app, int customerId, int productId, decimal quantity = 4)
    {
        var sales = app.Get<ISalesService>();
        var invoice = await sales.CreateInvoiceAsync(new CreateSalesInvoiceDto
        {
            CustomerId = customerId, InvoiceDate = DateTime.Now.Date, DueDate = DateTime.Now.Date.AddDays(15),
            Lines = { new CreateSalesInvoiceLineDto { ProductId = productId, ItemDescription = "Widgets", Quantity = quantity, UnitPrice = 25, DiscountPercentage = 10, TaxPercentage = 17 } }
        });
        // Only posting moves ledger, stock and customer balances, and the invoice is read back
        // afterwards to return that posted state.
        await sales.PostInvoiceAsync(invoice.PublicId);
        return (await sales.GetInvoiceByPublicIdAsync(invoice.PublicId))!;
    }

    private static async Task<decimal> Balance(TestApp app, string code)
        => (await app.Get<IApplicationDbContext>().Accounts.AsNoTracking().SingleAsync(a => a.Code == code)).CurrentBalance;

    [Fact]
    public async Task Customers_are_created_searched_and_read()
    {
        using var app = await TestApp.StartAsync();
        var sales = app.Get<ISalesService>();
        // The opening balance of 50 becomes the customer's current balance, which is read back
        // below.
        var customer = await sales.CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme Traders", Email = "buy@acme.test", OpeningBalance = 50 });
        await sales.CreateCustomerAsync(new CreateCustomerDto { Code = "C-2", Name = "Beta Stores" });

        // A repeated code is refused even when the name differs.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Copy" }));
        // "acme.test" appears only in C-1's email, so the search also looks at email addresses.
        Assert.Equal(new[] { "C-1" }, (await sales.GetCustomersAsync("acme.test")).Select(c => c.Code));
        Assert.Equal(2, (await sales.GetCustomersAsync()).Count);
        Assert.Equal(50, (await sales.GetCustomerByPublicIdAsync(customer.PublicId))!.CurrentBalance);
        // An unknown public id yields null rather than an exception.
        Assert.Null(await sales.GetCustomerByPublicIdAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Sales_invoice_posts_to_ledger_and_stock_then_cancels()
    {
        using var app = await TestApp.StartAsync();
        var sales = app.Get<ISalesService>();
        var product = await Product(app);
        // The bill stocks 10 units at a cost of 12, which sets the cost of the units sold below.
        await PostedBill(app, product.Id);
        var customer = await sales.CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme" });

        // An invoice carrying only a customer, with no lines or dates, is refused at creation.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.CreateInvoiceAsync(new CreateSalesInvoiceDto { CustomerId = customer.Id }));
        var invoice = await PostedInvoice(app, customer.Id, product.Id);

        // 4 x 25 = 100, less 10% = 90, plus 17% tax = 15.30
        Assert.Equal(InvoiceStatus.Posted, invoice.Status);
        Assert.Equal(90, invoice.SubTotal);
        Assert.Equal(15.3m, invoice.TaxAmount);
        Assert.Equal(105.3m, invoice.GrandTotal);
        // 1121 takes the grand total owed and 4110 takes the subtotal after discount, without tax.
        Assert.Equal(105.3m, await Balance(app, "1121"));
        Assert.Equal(90, await Balance(app, "4110"));
        Assert.Equal(48, await Balance(app, "5110")); // 4 units at the bill's cost of 12
        Assert.Equal(105.3m, (await sales.GetCustomerByPublicIdAsync(customer.PublicId))!.CurrentBalance);
        // Stock falls from the bill's 10 to 6.
        Assert.Equal(6, (await app.Get<IInventoryService>().GetProductByPublicIdAsync(product.PublicId))!.CurrentStockQuantity);
        Assert.Single(await sales.GetInvoicesAsync(customer.Id, InvoiceStatus.Posted));

        // a draft invoice was never posted: cancelling it gives back no stock and credits no customer
        var draft = await sales.CreateInvoiceAsync(new CreateSalesInvoiceDto { CustomerId = customer.Id, InvoiceDate = DateTime.Now.Date, Lines = { new CreateSalesInvoiceLineDto { ProductId = product.Id, Quantity = 2, UnitPrice = 25 } } });
        Assert.True(await sales.CancelInvoiceAsync(draft.PublicId, "not needed"));
        Assert.Equal(6, (await app.Get<IInventoryService>().GetProductByPublicIdAsync(product.PublicId))!.CurrentStockQuantity);
        Assert.Equal(105.3m, (await sales.GetCustomerByPublicIdAsync(customer.PublicId))!.CurrentBalance);
        // Once cancelled, the draft can no longer be posted.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.PostInvoiceAsync(draft.PublicId));

        // Cancelling the posted invoice puts its 4 units back, returning stock to 10. It also
        // marks its voucher cancelled and leaves no general ledger entries under that voucher.
        Assert.True(await sales.CancelInvoiceAsync(invoice.PublicId, "returned"));
        Assert.Equal(10, (await app.Get<IInventoryService>().GetProductByPublicIdAsync(product.PublicId))!.CurrentStockQuantity);
        Assert.Equal(VoucherStatus.Cancelled, (await app.Get<IVoucherService>().GetVoucherByIdAsync(invoice.VoucherId!.Value))!.Status);
        Assert.Empty(await app.Get<IApplicationDbContext>().GeneralLedgerEntries.Where(g => g.VoucherId == invoice.VoucherId).ToListAsync());
        Assert.Equal(2, (await sales.GetInvoicesAsync(status: InvoiceStatus.Cancelled)).Count); // with the draft
        Assert.Empty(await sales.GetInvoicesAsync(status: InvoiceStatus.Posted));
    }

    [Fact]
    public async Task Customer_receipt_settles_invoices_into_the_bank()
    {
        using var app = await TestApp.StartAsync();
        var sales = app.Get<ISalesService>();
        // This product has no stock and no cost price, and invoices against it still post.
        var service = await app.Get<IInventoryService>().CreateProductAsync(new CreateProductDto { SKU = "S-1", Name = "Service", SalesPrice = 25 });
        var customer = await sales.CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme" });
        // At the helper's defaults each invoice totals 105.30, so the customer owes 210.60.
        var first = await PostedInvoice(app, customer.Id, service.Id);
        var second = await PostedInvoice(app, customer.Id, service.Id);
        var bank = await Bank(app);

        // This is refused: 500 is received against a single allocation of 200, which matches
        // neither the total nor the 105.30 the invoice owes.
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.CreateReceiptAsync(new CreateCustomerReceiptDto
        {
            CustomerId = customer.Id, BankCashAccountId = bank.Id, TotalAmount = 500,
            Allocations = { new ReceiptAllocationItemDto { SalesInvoiceId = first.Id, Amount = 200 } }
        }));

        // 155.30 splits into 105.30, which clears the first invoice, and 50 toward the second,
        // leaving 55.30 due on it.
        var receipt = await sales.CreateReceiptAsync(new CreateCustomerReceiptDto
        {
            CustomerId = customer.Id, BankCashAccountId = bank.Id, TotalAmount = 155.3m,
            Allocations = { new ReceiptAllocationItemDto { SalesInvoiceId = first.Id, Amount = 105.3m }, new ReceiptAllocationItemDto { SalesInvoiceId = second.Id, Amount = 50 } }
        });

        Assert.Equal(InvoiceStatus.Paid, (await sales.GetInvoiceByPublicIdAsync(first.PublicId))!.Status);
        var part = (await sales.GetInvoiceByPublicIdAsync(second.PublicId))!;
        Assert.Equal(InvoiceStatus.PartiallyPaid, part.Status);
        Assert.Equal(55.3m, part.BalanceDue);
        Assert.Equal(155.3m, (await app.Get<IBankingService>().GetAccountsAsync()).Single().CurrentBalance);
        // The bank account and its linked ledger account both rise by the full receipt.
        Assert.Equal(155.3m, (await app.Get<IAccountingService>().GetAccountByIdAsync(bank.AccountId)).CurrentBalance);
        Assert.Equal(VoucherType.BankReceipt, (await app.Get<IVoucherService>().GetVoucherByIdAsync(receipt.VoucherId!.Value))!.VoucherType);
        // 1121 falls from 210.60 to 55.30.
        Assert.Equal(55.3m, await Balance(app, "1121"));
        // The receipt also writes one bank transaction that carries the receipt number as its
        // reference.
        var deposit = await app.Get<IApplicationDbContext>().BankTransactions.SingleAsync();
        Assert.Equal(receipt.ReceiptNumber, deposit.ReferenceNo);
        Assert.Equal(155.3m, deposit.Amount);

        // a draft invoice takes no receipt; paying more than is owed leaves the customer in credit
        var draft = await sales.CreateInvoiceAsync(new CreateSalesInvoiceDto { CustomerId = customer.Id, InvoiceDate = DateTime.Now.Date, Lines = { new CreateSalesInvoiceLineDto { ProductId = service.Id, Quantity = 1, UnitPrice = 25 } } });
        await Assert.ThrowsAsync<InvalidOperationException>(() => sales.CreateReceiptAsync(new CreateCustomerReceiptDto
        {
            CustomerId = customer.Id, BankCashAccountId = bank.Id, TotalAmount = 25, Allocations = { new ReceiptAllocationItemDto { SalesInvoiceId = draft.Id, Amount = 25 } }
        }));
        // 100 is received with only 55.30 allocated. That settles the second invoice, and the
        // 44.70 left over shows as a negative customer balance and a negative 1121.
        await sales.CreateReceiptAsync(new CreateCustomerReceiptDto
        {
            CustomerId = customer.Id, BankCashAccountId = bank.Id, TotalAmount = 100, Allocations = { new ReceiptAllocationItemDto { SalesInvoiceId = second.Id, Amount = 55.3m } }
        });
        Assert.Equal(-44.7m, (await sales.GetCustomerByPublicIdAsync(customer.PublicId))!.CurrentBalance);
        Assert.Equal(-44.7m, await Balance(app, "1121"));
    }

    [Fact]
    public async Task Purchase_bill_posts_stock_and_payables_is_paid_and_cancels()
    {
        using var app = await TestApp.StartAsync();
        var purchases = app.Get<IPurchaseService>();
        var product = await Product(app);
        await purchases.CreateVendorAsync(new CreateVendorDto { Code = "V-1", Name = "A" });
        // A repeated vendor code is refused even under another name.
        await Assert.ThrowsAsync<InvalidOperationException>(() => purchases.CreateVendorAsync(new CreateVendorDto { Code = "V-1", Name = "B" }));
        Assert.Equal(new[] { "V-1" }, (await purchases.GetVendorsAsync("V-1")).Select(v => v.Code));

        var bill = await PostedBill(app, product.Id);
        Assert.Equal(BillStatus.Posted, bill.Status);
        Assert.Equal(132, bill.GrandTotal); // 10 x 12 + 10% tax
        // 1131 takes the net 120 and 2111 takes the 132 owed to the vendor.
        Assert.Equal(120, await Balance(app, "1131"));
        Assert.Equal(132, await Balance(app, "2111"));
        Assert.Equal(-12, await Balance(app, "2121")); // input tax debited to the tax account
        var stocked = (await app.Get<IInventoryService>().GetProductByPublicIdAsync(product.PublicId))!;
        Assert.Equal(10, stocked.CurrentStockQuantity);
        // With no earlier stock, the cost becomes the bill's 12, replacing the product's 0.
        Assert.Equal(12, stocked.CostPrice);
        // The helper's vendor has a random code, so it is found by its name, Supplier.
        Assert.Equal(132, (await purchases.GetVendorByPublicIdAsync((await purchases.GetVendorsAsync("Supplier")).Single().PublicId))!.CurrentBalance);

        var bank = await Bank(app, opening: 1000);
        // This is refused: two allocations against the same bill total 200, more than the 132 it
        // owes.
        await Assert.ThrowsAsync<InvalidOperationException>(() => purchases.CreatePaymentAsync(new CreateVendorPaymentDto
        {
            VendorId = bill.VendorId, BankCashAccountId = bank.Id, TotalAmount = 200,
            Allocations = { new PaymentAllocationItemDto { PurchaseBillId = bill.Id, Amount = 100 }, new PaymentAllocationItemDto { PurchaseBillId = bill.Id, Amount = 100 } }
        }));
        var payment = await purchases.CreatePaymentAsync(new CreateVendorPaymentDto
        {
            VendorId = bill.VendorId, BankCashAccountId = bank.Id, TotalAmount = 100,
            Allocations = { new PaymentAllocationItemDto { PurchaseBillId = bill.Id, Amount = 100 } }
        });
        Assert.True(payment.IsPosted);
        Assert.Equal(BillStatus.PartiallyPaid, (await purchases.GetBillByPublicIdAsync(bill.PublicId))!.Status);
        // 132 less the 100 paid leaves 32 in 2111, and the bank's 1000 opening drops to 900.
        Assert.Equal(32, await Balance(app, "2111"));
        Assert.Equal(900, (await app.Get<IBankingService>().GetAccountsAsync()).Single().CurrentBalance);
        Assert.Single(await purchases.GetBillsAsync(bill.VendorId, BillStatus.PartiallyPaid));

        // a draft bill (its warehouse is no branch) takes no payment, and cancelling it reverses nothing
        var draft = await purchases.CreateBillAsync(new CreatePurchaseBillDto
        {
            VendorId = bill.VendorId, BillDate = DateTime.Now.Date, WarehouseId = 5,
            Lines = new() { new CreatePurchaseBillLineDto { ProductId = product.Id, Quantity = 4, UnitPrice = 12 } }
        });
        // The draft is filed under branch 1 even though it names warehouse 5.
        Assert.Equal(1, draft.BranchId);
        await Assert.ThrowsAsync<InvalidOperationException>(() => purchases.CreatePaymentAsync(new CreateVendorPaymentDto
        {
            VendorId = bill.VendorId, BankCashAccountId = bank.Id, TotalAmount = 48,
            Allocations = { new PaymentAllocationItemDto { PurchaseBillId = draft.Id, Amount = 48 } }
        }));
        Assert.True(await purchases.CancelBillAsync(draft.PublicId, "not needed"));
        Assert.Equal(10, (await app.Get<IInventoryService>().GetProductByPublicIdAsync(product.PublicId))!.CurrentStockQuantity);
        Assert.Equal(32, (await purchases.GetVendorByPublicIdAsync((await purchases.GetVendorsAsync("Supplier")).Single().PublicId))!.CurrentBalance);

        // The posted, partly paid bill can still be cancelled. Its 10 units leave stock, and once
        // cancelled it cannot be posted again.
        Assert.True(await purchases.CancelBillAsync(bill.PublicId, "wrong supplier"));
        Assert.Equal(0, (await app.Get<IInventoryService>().GetProductByPublicIdAsync(product.PublicId))!.CurrentStockQuantity);
        Assert.Equal(BillStatus.Cancelled, (await purchases.GetBillByPublicIdAsync(bill.PublicId))!.Status);
        await Assert.ThrowsAsync<InvalidOperationException>(() => purchases.PostBillAsync(bill.PublicId));
    }

    [Fact]
    public async Task Products_and_stock_movements_write_the_stock_ledger()
    {
        using var app = await TestApp.StartAsync();
        var inventory = app.Get<IInventoryService>();
        // The cost of 5 set here is replaced by the bill's 12, which later prices the transfer.
        var product = await Product(app, "SKU-RED", 5);
        await Product(app, "SKU-BLUE", 5);
        // A repeated SKU is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Product(app, "SKU-RED"));
        // The search "RED" matches only SKU-RED, and category 99 holds no products.
        Assert.Equal(new[] { "SKU-RED" }, (await inventory.GetProductsAsync("RED")).Select(p => p.SKU));
        Assert.Empty(await inventory.GetProductsAsync(categoryId: 99));
        await PostedBill(app, product.Id); // brings the first warehouse

        var warehouse = (await app.Get<IApplicationDbContext>().Warehouses.SingleAsync()).Id;
        // A count of 8 against a book quantity of 10 writes an adjustment with 2 going out. It is
        // dated a day ahead so it sorts after today's purchase.
        Assert.True(await inventory.AdjustStockAsync(new StockAdjustmentDto
        {
            WarehouseId = warehouse, Reason = "count", AdjustmentType = StockMovementType.Adjustment, AdjustmentDate = DateTime.Now.Date.AddDays(1),
            Lines = { new StockAdjustmentLineItemDto { ProductId = product.Id, PhysicalCount = 8, BookQuantity = 10 } }
        }));
        Assert.Equal(8, (await inventory.GetProductByPublicIdAsync(product.PublicId))!.CurrentStockQuantity);

        // Moving stock within the same warehouse and branch still writes an outgoing Transfer row
        // and a TransferIn row, both dated two days ahead.
        Assert.True(await inventory.TransferStockAsync(new StockTransferDto
        {
            FromBranchId = 1, ToBranchId = 1, FromWarehouseId = warehouse, ToWarehouseId = warehouse, TransferDate = DateTime.Now.Date.AddDays(2),
            Lines = { new StockTransferLineItemDto { ProductId = product.Id, Quantity = 3 } }
        }));

        var ledger = await inventory.GetStockLedgerAsync(product.Id, warehouse);
        // The expected order follows the dates: purchase today, adjustment tomorrow, then both
        // transfer rows the day after.
        Assert.Equal(new[] { StockMovementType.PurchaseIn, StockMovementType.Adjustment, StockMovementType.Transfer, StockMovementType.TransferIn }, ledger.Select(l => l.MovementType));
        Assert.Equal(2, ledger[1].QuantityOut);
        Assert.Equal(36, ledger[2].TotalCost); // 3 at the weighted cost of 12
        // A fromDate two days ahead keeps only the two transfer rows, and a toDate of today keeps
        // only the purchase.
        Assert.Equal(2, (await inventory.GetStockLedgerAsync(product.Id, fromDate: DateTime.Now.Date.AddDays(2))).Count);
        Assert.Single(await inventory.GetStockLedgerAsync(product.Id, toDate: DateTime.Now.Date));
    }

    [Fact]
    public async Task Bank_accounts_transfer_funds_and_reconcile()
    {
        using var app = await TestApp.StartAsync();
        var banking = app.Get<IBankingService>();
        var bank = await Bank(app, "Main Bank", "Bank", 1000);
        var till = await Bank(app, "Till", "Cash");

        // Only the last four digits of the account number stay visible.
        Assert.Equal("******4567", bank.AccountNumberMasked);
        var ledgerAccount = await app.Get<IAccountingService>().GetAccountByIdAsync(bank.AccountId);
        Assert.Equal("Cash and Bank", ledgerAccount.ParentAccountName);
        // Each bank or cash account gets its own ledger account under Cash and Bank, numbered in
        // turn.
        Assert.Equal(("11110", "11111"), (ledgerAccount.Code, (await app.Get<IAccountingService>().GetAccountByIdAsync(till.AccountId)).Code)); // one code each, none drawn twice
        Assert.Equal(2, (await banking.GetAccountsAsync(1)).Count);
        Assert.Empty(await banking.GetAccountsAsync(2));

        // A transfer to the same account raises ArgumentException, not the
        // InvalidOperationException seen elsewhere.
        await Assert.ThrowsAsync<ArgumentException>(() => banking.TransferFundsAsync(new BankTransferDto { FromBankCashAccountId = bank.Id, ToBankCashAccountId = bank.Id, Amount = 5 }));
        // 300 moves from bank to till, so 1000 becomes 700 and 0 becomes 300, and the till's
        // ledger account follows.
        Assert.True(await banking.TransferFundsAsync(new BankTransferDto { FromBankCashAccountId = bank.Id, ToBankCashAccountId = till.Id, Amount = 300, ReferenceNo = "T-1" }));
        var accounts = await banking.GetAccountsAsync();
        Assert.Equal(700, accounts.Single(a => a.Id == bank.Id).CurrentBalance);
        Assert.Equal(300, accounts.Single(a => a.Id == till.Id).CurrentBalance);
        Assert.Equal(300, (await app.Get<IAccountingService>().GetAccountByIdAsync(till.AccountId)).CurrentBalance);

        var db = app.Get<IApplicationDbContext>();
        // The transfer is the only general ledger entry on the till's ledger account.
        var entry = await db.GeneralLedgerEntries.SingleAsync(g => g.AccountId == till.AccountId);
        // A statement balance of 300 less a book balance of 290 gives a difference of 10. The id
        // -5 matches no entry, so the reconciliation holds a single line of 300.
        Assert.True(await banking.ReconcileStatementAsync(new BankReconciliationDto { BankCashAccountId = till.Id, StatementEndingBalance = 300, BookBalance = 290, ClearedGeneralLedgerEntryIds = { entry.Id, -5 } }));
        var reconciliation = await db.BankReconciliations.Include(r => r.Lines).SingleAsync();
        Assert.Equal(10, reconciliation.Difference);
        Assert.Equal(300, reconciliation.Lines.Single().Amount);
    }
}
