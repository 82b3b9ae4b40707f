/*
 * Renders the PDF reports from one posted day and reads the text back with PdfPig. PostedAsync
 * sets up a product, a posted bill, a customer and a posted invoice through the TradingTests
 * helpers, and each test then takes ownership of the returned app and disposes it. The checks are
 * substring matches on the extracted words, so a figure only has to appear somewhere in the
 * document.
 */
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using UglyToad.PdfPig;
using static SaaS.Tests.AccountingTests;
using static SaaS.Tests.TradingTests;

namespace SaaS.Tests;

public class PdfTests
{
    /// <summary>
    /// Asserts the %PDF header, then joins every word of every page with single spaces, so a phrase
    /// matches only if its words come out adjacent and in that order.
    /// </summary>
    private static string Text(byte[] pdf)
    {
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        using var document = PdfDocument.Open(pdf);
        return string.Join(" ", document.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
    }

    /// <summary>
    /// Returns the app undisposed, so the caller must dispose it, as each test does with a using
    /// declaration.
    /// </summary>
    private static async Task<(TestApp App, SalesInvoiceDto Invoice, PurchaseBillDto Bill)> PostedAsync()
    {
        var app = await TestApp.StartAsync();
        var product = await Product(app);
        var bill = await PostedBill(app, product.Id);
        var customer = await app.Get<ISalesService>().CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme" });
        var invoice = await PostedInvoice(app, customer.Id, product.Id);
        return (app, invoice, bill);
    }

    [Fact]
    public async Task Documents_print_their_lines_and_totals()
    {
        var (app, invoice, bill) = await PostedAsync();
        using var _ = app;
        var pdf = app.Get<IPdfReportGenerator>();

        var invoiceText = Text(pdf.GenerateInvoicePdf(invoice, "Acme Books"));
        Assert.Contains(invoice.InvoiceNumber, invoiceText);
        Assert.Contains("105.30", invoiceText);
        Assert.Contains("15.30", invoiceText);
        // The page counter reads one of one for the short invoice.
        Assert.Contains("Page 1 of 1", invoiceText);

        Assert.Contains("132.00", Text(pdf.GeneratePurchaseBillPdf(bill, "Acme Books")));

        // The invoice's own voucher lists the receivable as code and name and carries the 48.00
        // cost of sales.
        var voucher = (await app.Get<IVoucherService>().GetVoucherByIdAsync(invoice.VoucherId!.Value))!;
        var voucherText = Text(pdf.GenerateVoucherPdf(voucher, "Acme Books"));
        Assert.Contains("1121 - Trade Receivables", voucherText);
        Assert.Contains("48.00", voucherText);
    }

    [Fact]
    public async Task Registers_and_lists_print_every_row()
    {
        var (app, invoice, bill) = await PostedAsync();
        using var _ = app;
        var pdf = app.Get<IPdfReportGenerator>();

        Assert.Contains(invoice.InvoiceNumber, Text(pdf.GenerateSalesRegisterPdf(await app.Get<ISalesService>().GetInvoicesAsync(), "Acme Books")));
        Assert.Contains(bill.BillNumber, Text(pdf.GeneratePurchaseRegisterPdf(await app.Get<IPurchaseService>().GetBillsAsync(), "Acme Books")));
        var vouchers = await app.Get<IVoucherService>().GetVouchersAsync();
        var register = Text(pdf.GenerateVouchersRegisterPdf(vouchers, "Acme Books"));
        Assert.All(vouchers, v => Assert.Contains(v.VoucherNumber, register));
        // Stock is valued at 72.00, customers show the 105.30 owed and vendors the 132.00 bill.
        Assert.Contains("72.00", Text(pdf.GenerateInventoryStockPdf(await app.Get<IInventoryService>().GetProductsAsync(), "Acme Books")));
        Assert.Contains("105.30", Text(pdf.GenerateCustomersReportPdf(await app.Get<ISalesService>().GetCustomersAsync(), "Acme Books")));
        Assert.Contains("132.00", Text(pdf.GenerateVendorsReportPdf(await app.Get<IPurchaseService>().GetVendorsAsync(), "Acme Books")));
        // The bank account is created with 640, giving the banking report a figure to show.
        await Bank(app, "Main Bank", "Bank", 640);
        Assert.Contains("640.00", Text(pdf.GenerateBankingReportPdf(await app.Get<IBankingService>().GetAccountsAsync(), "Acme Books")));

        // a long list runs onto more pages, each with its header and page number
        var chart = Enumerable.Repeat(await app.Get<IAccountingService>().GetFlatAccountsAsync(), 4).SelectMany(a => a).ToList();
        // Four copies of the flat chart supply the length, and 5210 is among the accounts printed.
        var chartText = Text(pdf.GenerateChartOfAccountsPdf(chart, "Acme Books"));
        Assert.Contains("Page 2 of", chartText);
        Assert.Contains("5210", chartText);
    }

    [Fact]
    public async Task Statements_print_their_figures()
    {
        var (app, _, _) = await PostedAsync();
        using var __ = app;
        var pdf = app.Get<IPdfReportGenerator>();
        var reports = app.Get<IReportingService>();
        var today = DateTime.Now.Date;

        // The trial balance shows the 105.30 receivable, profit and loss shows the 90.00 revenue,
        // and the balance sheet carries the 42.00 profit.
        Assert.Contains("105.30", Text(pdf.GenerateTrialBalancePdf(await reports.GetTrialBalanceReportAsync(today))));
        var pnl = Text(pdf.GenerateProfitAndLossPdf(await reports.GetProfitAndLossReportAsync(today, today)));
        Assert.Contains("90.00", pnl);
        Assert.Contains("42.00", pnl); // 90 revenue less 48 cost of sales
        Assert.Contains("42.00", Text(pdf.GenerateBalanceSheetPdf(await reports.GetBalanceSheetReportAsync(today))));
        var ledger = Text(pdf.GenerateGeneralLedgerPdf(await reports.GetGeneralLedgerReportAsync(await AccountId(app, "1131"), today, today), "Acme Books"));
        // Inventory account 1131 runs to 120.00 on the bill and down to 72.00 after the invoice.
        Assert.Contains("120.00", ledger);
        Assert.Contains("72.00", ledger);
    }
}
