/*
 * Turns each accounting record or list into a PDF byte array by mapping it onto one generic table
 * layout. Each public method only formats. It builds a title, a subtitle, column headings, the
 * count of leading text columns, one string array per row and labelled total lines, then hands
 * them to Render. Render describes a QuestPDF document with the company name, title and subtitle
 * as header, the heading row, data rows and totals as content, and a page counter as footer. Cells
 * lays out each row, and Amount formats every figure.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using SaaS.Application.DTOs;

namespace SaaS.Infrastructure.Services
{
    /// <summary>
    /// The documents, registers, lists and statements beside the balance sheet. Each is one titled
    /// table laid out like the balance sheet: header, rows of cells, total rows, page numbers.
    /// </summary>
    public partial class QuestPdfReportGenerator
    {
        /// <summary>
        /// Both totals share one total line. The debit and credit amounts go into the single
        /// 160-point value cell with three spaces between them, so TotalDebit 1500 and TotalCredit
        /// 1500 print as "1,500.00   1,500.00" at the right edge (under an English culture), not
        /// under the Debit and Credit columns. With textColumns 2, account and narration split the
        /// free width, and debit and credit take 75 points each.
        /// </summary>
        public byte[] GenerateVoucherPdf(VoucherDto voucher, string companyName, string logoUrl = "")
            => Render(companyName, $"{voucher.VoucherType} VOUCHER {voucher.VoucherNumber}",
                $"Date: {voucher.VoucherDate:yyyy-MM-dd} | Status: {voucher.Status} | {voucher.Narration}",
                new[] { "Account", "Narration", "Debit", "Credit" }, 2,
                voucher.Lines.Select(l => new[] { $"{l.AccountCode} - {l.AccountName}", l.Narration ?? "", Amount(l.DebitAmount), Amount(l.CreditAmount) }),
                ("TOTAL:", $"{Amount(voucher.TotalDebit)}   {Amount(voucher.TotalCredit)}"));

        /// <summary>
        /// The item text falls back from description to SKU to an empty string. Only the item
        /// column is text, and quantity, price, tax and total are four fixed 75-point columns. The
        /// five total lines are read from the DTO's stored figures, not summed from the lines.
        /// </summary>
        public byte[] GenerateInvoicePdf(SalesInvoiceDto invoice, string companyName, string logoUrl = "")
            => Render(companyName, $"SALES TAX INVOICE {invoice.InvoiceNumber}",
                $"Customer: {invoice.CustomerCode} - {invoice.CustomerName} | Date: {invoice.InvoiceDate:yyyy-MM-dd} | Due: {invoice.DueDate:yyyy-MM-dd}",
                new[] { "Item", "Qty", "Price", "Tax", "Total" }, 1,
                invoice.Lines.Select(l => new[] { l.ItemDescription ?? l.ProductSKU ?? "", Amount(l.Quantity), Amount(l.UnitPrice), Amount(l.TaxAmount), Amount(l.LineTotal) }),
                ("Sub Total:", Amount(invoice.SubTotal)), ("Discount:", Amount(invoice.DiscountAmount)), ("Tax:", Amount(invoice.TaxAmount)),
                ("GRAND TOTAL:", Amount(invoice.GrandTotal)), ("Balance Due:", Amount(invoice.BalanceDue)));

        /// <summary>
        /// Same layout as the sales invoice, with the vendor in place of the customer and no
        /// discount line.
        /// </summary>
        public byte[] GeneratePurchaseBillPdf(PurchaseBillDto bill, string companyName, string logoUrl = "")
            => Render(companyName, $"PURCHASE BILL {bill.BillNumber}",
                $"Vendor: {bill.VendorCode} - {bill.VendorName} | Date: {bill.BillDate:yyyy-MM-dd} | Due: {bill.DueDate:yyyy-MM-dd}",
                new[] { "Item", "Qty", "Price", "Tax", "Total" }, 1,
                bill.Lines.Select(l => new[] { l.ItemDescription ?? l.ProductSKU ?? "", Amount(l.Quantity), Amount(l.UnitPrice), Amount(l.TaxAmount), Amount(l.LineTotal) }),
                ("Sub Total:", Amount(bill.SubTotal)), ("Tax:", Amount(bill.TaxAmount)),
                ("GRAND TOTAL:", Amount(bill.GrandTotal)), ("Balance Due:", Amount(bill.BalanceDue)));

        /// <summary>
        /// Unlike the single documents, the register's one total is summed here from GrandTotal
        /// over the listed invoices, so an empty list prints 0.00. Balance due shows per row but is
        /// not totalled. With four text columns, Total and Due are the fixed columns.
        /// </summary>
        public byte[] GenerateSalesRegisterPdf(List<SalesInvoiceDto> invoices, string companyName)
            => Render(companyName, "SALES REGISTER", $"{invoices.Count} invoices",
                new[] { "Invoice", "Customer", "Date", "Status", "Total", "Due" }, 4,
                invoices.Select(i => new[] { i.InvoiceNumber, i.CustomerName, $"{i.InvoiceDate:yyyy-MM-dd}", i.Status.ToString(), Amount(i.GrandTotal), Amount(i.BalanceDue) }),
                ("TOTAL SALES:", Amount(invoices.Sum(i => i.GrandTotal))));

        /// <summary>
        /// Mirrors the sales register for bills; the total is the sum of GrandTotal over the list.
        /// </summary>
        public byte[] GeneratePurchaseRegisterPdf(List<PurchaseBillDto> bills, string companyName)
            => Render(companyName, "PURCHASE REGISTER", $"{bills.Count} bills",
                new[] { "Bill", "Vendor", "Date", "Status", "Total", "Due" }, 4,
                bills.Select(b => new[] { b.BillNumber, b.VendorName, $"{b.BillDate:yyyy-MM-dd}", b.Status.ToString(), Amount(b.GrandTotal), Amount(b.BalanceDue) }),
                ("TOTAL PURCHASES:", Amount(bills.Sum(b => b.GrandTotal))));

        /// <summary>
        /// No totals are passed, so the page ends after the last row, and debit and credit appear
        /// only per voucher.
        /// </summary>
        public byte[] GenerateVouchersRegisterPdf(List<VoucherDto> vouchers, string companyName)
            => Render(companyName, "VOUCHERS REGISTER", $"{vouchers.Count} vouchers",
                new[] { "Voucher", "Type", "Date", "Status", "Debit", "Credit" }, 4,
                vouchers.Select(v => new[] { v.VoucherNumber, v.VoucherType.ToString(), $"{v.VoucherDate:yyyy-MM-dd}", v.Status.ToString(), Amount(v.TotalDebit), Amount(v.TotalCredit) }));

        /// <summary>
        /// Total valuation adds each product's CurrentValuation as given; it is not recomputed as
        /// stock times cost.
        /// </summary>
        public byte[] GenerateInventoryStockPdf(List<ProductDto> products, string companyName)
            => Render(companyName, "INVENTORY STOCK REPORT", $"{products.Count} products",
                new[] { "SKU", "Product", "Stock", "Cost", "Value" }, 2,
                products.Select(p => new[] { p.SKU, p.Name, Amount(p.CurrentStockQuantity), Amount(p.CostPrice), Amount(p.CurrentValuation) }),
                ("TOTAL VALUATION:", Amount(products.Sum(p => p.CurrentValuation))));

        /// <summary>
        /// Credit limit and balance are the two fixed columns, and only balances are totalled.
        /// </summary>
        public byte[] GenerateCustomersReportPdf(List<CustomerDto> customers, string companyName)
            => Render(companyName, "CUSTOMERS REPORT", $"{customers.Count} customers",
                new[] { "Code", "Customer", "Phone", "Credit Limit", "Balance" }, 3,
                customers.Select(c => new[] { c.Code, c.Name, c.Phone ?? "", Amount(c.CreditLimit), Amount(c.CurrentBalance) }),
                ("TOTAL RECEIVABLE:", Amount(customers.Sum(c => c.CurrentBalance))));

        /// <summary>
        /// A missing phone becomes an empty cell, and the balance is the only fixed column.
        /// </summary>
        public byte[] GenerateVendorsReportPdf(List<VendorDto> vendors, string companyName)
            => Render(companyName, "VENDORS REPORT", $"{vendors.Count} vendors",
                new[] { "Code", "Vendor", "Phone", "Balance" }, 3,
                vendors.Select(v => new[] { v.Code, v.Name, v.Phone ?? "", Amount(v.CurrentBalance) }),
                ("TOTAL PAYABLE:", Amount(vendors.Sum(v => v.CurrentBalance))));

        /// <summary>
        /// The total adds CurrentBalance over every listed account, whatever its type.
        /// </summary>
        public byte[] GenerateBankingReportPdf(List<BankCashAccountDto> accounts, string companyName)
            => Render(companyName, "BANK & CASH ACCOUNTS", $"{accounts.Count} accounts",
                new[] { "Account", "Type", "Bank", "Balance" }, 3,
                accounts.Select(a => new[] { a.AccountName, a.AccountType, a.BankName ?? "", Amount(a.CurrentBalance) }),
                ("TOTAL FUNDS:", Amount(accounts.Sum(a => a.CurrentBalance))));

        /// <summary>
        /// As with the vouchers register, no totals are passed, so balances of different account
        /// types are never added together.
        /// </summary>
        public byte[] GenerateChartOfAccountsPdf(List<AccountDto> accounts, string companyName)
            => Render(companyName, "CHART OF ACCOUNTS", $"{accounts.Count} accounts",
                new[] { "Code", "Account", "Type", "Balance" }, 3,
                accounts.Select(a => new[] { a.Code, a.Name, a.AccountType.ToString(), Amount(a.CurrentBalance) }));

        /// <summary>
        /// The opening balance appears only in the subtitle. Each row's running balance comes from
        /// the entry, and the three total lines come from the report, not from the rows. On A4 with
        /// 30-point margins, the width is 535.28 points; minus three 75-point figure columns, that
        /// leaves 310.28 for date, voucher and narration, about 103 each.
        /// </summary>
        public byte[] GenerateGeneralLedgerPdf(GeneralLedgerReportDto report, string companyName)
            => Render(companyName, $"GENERAL LEDGER: {report.AccountCode} - {report.AccountName}",
                $"From {report.FromDate:yyyy-MM-dd} to {report.ToDate:yyyy-MM-dd} | Opening Balance: {Amount(report.OpeningBalance)}",
                new[] { "Date", "Voucher", "Narration", "Debit", "Credit", "Balance" }, 3,
                report.Entries.Select(e => new[] { $"{e.EntryDate:yyyy-MM-dd}", e.VoucherNumber, e.Narration ?? "", Amount(e.DebitAmount), Amount(e.CreditAmount), Amount(e.RunningBalance) }),
                ("TOTAL DEBIT:", Amount(report.TotalDebit)), ("TOTAL CREDIT:", Amount(report.TotalCredit)), ("CLOSING BALANCE:", Amount(report.ClosingBalance)));

        /// <summary>
        /// The company name is taken from the report itself rather than a parameter, and the debit
        /// and credit totals are separate lines.
        /// </summary>
        public byte[] GenerateTrialBalancePdf(TrialBalanceReportDto report)
            => Render(report.TenantName, "TRIAL BALANCE", $"As of Date: {report.AsOfDate:yyyy-MM-dd} | {report.BranchName}",
                new[] { "Account", "Debit", "Credit" }, 1,
                report.Items.Select(i => new[] { $"{i.AccountCode} - {i.AccountName}", Amount(i.ClosingDebit), Amount(i.ClosingCredit) }),
                ("TOTAL DEBIT:", Amount(report.TotalClosingDebit)), ("TOTAL CREDIT:", Amount(report.TotalClosingCredit)));

        /// <summary>
        /// All four item groups are concatenated into one table in the order revenue, cost of
        /// sales, operating expenses, other income and expenses; only the group name column shows
        /// where one group ends. The four total lines are read from the report, and no subtotal is
        /// printed for cost of sales or expenses.
        /// </summary>
        public byte[] GenerateProfitAndLossPdf(ProfitAndLossReportDto report)
            => Render(report.TenantName, "PROFIT & LOSS STATEMENT", $"From {report.FromDate:yyyy-MM-dd} to {report.ToDate:yyyy-MM-dd}",
                new[] { "Group", "Account", "Amount" }, 2,
                report.OperatingRevenues.Concat(report.CostOfSales).Concat(report.OperatingExpenses).Concat(report.OtherIncomeAndExpenses)
                    .Select(i => new[] { i.GroupName, $"{i.AccountCode} - {i.AccountName}", Amount(i.Amount) }),
                ("Total Revenue:", Amount(report.TotalRevenue)), ("Gross Profit:", Amount(report.GrossProfit)),
                ("Operating Income:", Amount(report.OperatingIncome)), ("NET INCOME:", Amount(report.NetIncome)));

        /// <summary>
        /// N2 follows the current culture, giving two decimals with group separators, so 1234.5
        /// gives "1,234.50" under an English culture.
        /// </summary>
        private static string Amount(decimal value) => value.ToString("N2");

        /// <summary>
        /// One titled table: the first <paramref name="textColumns"/> columns share the width, the
        /// figures after them sit right-aligned in fixed columns, and the totals follow the rows.
        /// </summary>
        private static byte[] Render(string companyName, string title, string subtitle, string[] headings, int textColumns, IEnumerable<string[]> rows, params (string Label, string Value)[] totals)
        {
            // The rows sequence is usually a deferred Select from the caller, so it is enumerated
            // here, once, while the document is being described.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(30);

                    // Header and footer repeat on every page, and only the content flows onto
                    // further pages.
                    page.Header().Column(col =>
                    {
                        col.Item().Text(companyName).FontSize(16).Bold().FontColor(Colors.Blue.Medium);
                        col.Item().Text(title).FontSize(14).Bold();
                        col.Item().Text(subtitle).FontSize(10).FontColor(Colors.Grey.Darken1);
                    });

                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        // Headings use the same textColumns split as the rows, so a heading lines
                        // up over its column only when each row has as many cells as there are
                        // headings.
                        col.Item().Background(Colors.Grey.Lighten3).BorderBottom(1).Row(r => Cells(r, headings, textColumns, bold: true));
                        foreach (var row in rows)
                        {
                            col.Item().Row(r => Cells(r, row, textColumns, bold: false));
                        }
                        // Each total line is a label filling the remaining width and a 160-point
                        // right-aligned value with a rule above it. An empty totals array adds no
                        // lines.
                        foreach (var (label, value) in totals)
                        {
                            col.Item().PaddingTop(5).BorderTop(1).Row(r =>
                            {
                                r.RelativeItem().Text(label).Bold();
                                r.ConstantItem(160).AlignRight().Text(value).Bold();
                            });
                        }
                    });

                    // The page number and total pages are placeholders filled in at layout time,
                    // giving for example "Page 2 of 5".
                    page.Footer().AlignRight().Text(x =>
                    {
                        x.Span("Page ");
                        x.CurrentPageNumber();
                        x.Span(" of ");
                        x.TotalPages();
                    });
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Column i is text when i &lt; textColumns: it becomes a relative item sharing the row's
        /// free width, with a 3-point left pad. Later columns are 75 points wide and right-aligned.
        /// For example, five cells with textColumns 1 give one wide column and four of 75. The bold
        /// flag is set only for the heading row.
        /// </summary>
        private static void Cells(RowDescriptor row, string[] cells, int textColumns, bool bold)
        {
            for (var i = 0; i < cells.Length; i++)
            {
                var text = i < textColumns ? row.RelativeItem().PaddingLeft(3).Text(cells[i]) : row.ConstantItem(75).AlignRight().Text(cells[i]);
                if (bold) text.Bold();
            }
        }
    }
}
