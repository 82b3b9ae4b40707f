/*
 * Builds a ClosedXML workbook of the current tenant's records and saves it as an .xlsx file.
 * SyncAllDataToExcelAsync queries nine kinds of record one after another through the
 * tenant-filtered context, read-only and in a fixed order. It maps each row to a cell array
 * matching its headings and passes both to Sheet, which writes one worksheet per kind. Every call
 * starts from an empty workbook, so the saved file holds only what the current queries return.
 */
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;

namespace SaaS.Infrastructure.Services;

/// <summary>
/// Writes the stored records into one workbook, a sheet per kind of record, in the app-data folder.
/// </summary>
public class ExcelStorageSyncService : IExcelStorageSyncService
{
    private readonly IApplicationDbContext _context;
    private readonly string _appDataFolder;

    public ExcelStorageSyncService(IApplicationDbContext context, string appDataFolder)
    {
        _context = context;
        _appDataFolder = appDataFolder;
    }

    /// <summary>
    /// Sits in the folder the composition root takes from the database path, beside the database
    /// and license.json.
    /// </summary>
    public string GetDefaultExcelStoragePath() => Path.Combine(_appDataFolder, "SaaSAccounting_Data.xlsx");

    public async Task<string> SyncAllDataToExcelAsync(string? customPath = null, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace path falls back to the default file.
        var path = string.IsNullOrWhiteSpace(customPath) ? GetDefaultExcelStoragePath() : customPath;
        using var workbook = new XLWorkbook();

        // AsNoTracking because rows are only read; the export leaves nothing in the change tracker
        // for a later save.
        Sheet(workbook, "Accounts", new[] { "Code", "Name", "Type", "Category", "Active", "Opening Balance", "Current Balance" },
            (await _context.Accounts.AsNoTracking().OrderBy(a => a.Code).ToListAsync(cancellationToken))
            .Select(a => new object?[] { a.Code, a.Name, a.AccountType.ToString(), a.AccountCategory.ToString(), a.IsActive, a.OpeningBalance, a.CurrentBalance }));
        // Ordering by date and then Id keeps rows that share a date in a stable order from one
        // export to the next.
        Sheet(workbook, "Vouchers", new[] { "Number", "Type", "Date", "Status", "Reference", "Narration", "Total Debit", "Total Credit" },
            (await _context.Vouchers.AsNoTracking().OrderBy(v => v.VoucherDate).ThenBy(v => v.Id).ToListAsync(cancellationToken))
            .Select(v => new object?[] { v.VoucherNumber, v.VoucherType.ToString(), v.VoucherDate, v.Status.ToString(), v.ReferenceNo, v.Narration, v.TotalDebit, v.TotalCredit }));
        // Include loads each entry's Account so its Code can be written; Account?.Code leaves the
        // cell blank when none is attached.
        Sheet(workbook, "General Ledger", new[] { "Date", "Voucher", "Account", "Narration", "Debit", "Credit" },
            (await _context.GeneralLedgerEntries.AsNoTracking().Include(g => g.Account).OrderBy(g => g.EntryDate).ThenBy(g => g.Id).ToListAsync(cancellationToken))
            .Select(g => new object?[] { g.EntryDate, g.VoucherNumber, g.Account?.Code, g.Narration, g.BaseDebitAmount, g.BaseCreditAmount }));
        Sheet(workbook, "Customers", new[] { "Code", "Name", "Phone", "Email", "Credit Limit", "Balance" },
            (await _context.Customers.AsNoTracking().OrderBy(c => c.Code).ToListAsync(cancellationToken))
            .Select(c => new object?[] { c.Code, c.Name, c.Phone, c.Email, c.CreditLimit, c.CurrentBalance }));
        Sheet(workbook, "Vendors", new[] { "Code", "Name", "Phone", "Email", "Balance" },
            (await _context.Vendors.AsNoTracking().OrderBy(v => v.Code).ToListAsync(cancellationToken))
            .Select(v => new object?[] { v.Code, v.Name, v.Phone, v.Email, v.CurrentBalance }));
        Sheet(workbook, "Products", new[] { "SKU", "Name", "Stock", "Cost", "Sales Price", "Valuation" },
            (await _context.Products.AsNoTracking().OrderBy(p => p.SKU).ToListAsync(cancellationToken))
            .Select(p => new object?[] { p.SKU, p.Name, p.CurrentStockQuantity, p.CostPrice, p.SalesPrice, p.CurrentValuation }));
        Sheet(workbook, "Sales Invoices", new[] { "Number", "Customer", "Date", "Due", "Status", "Grand Total", "Balance Due" },
            (await _context.SalesInvoices.AsNoTracking().Include(i => i.Customer).OrderBy(i => i.InvoiceDate).ThenBy(i => i.Id).ToListAsync(cancellationToken))
            .Select(i => new object?[] { i.InvoiceNumber, i.Customer?.Name, i.InvoiceDate, i.DueDate, i.Status.ToString(), i.GrandTotal, i.BalanceDue }));
        Sheet(workbook, "Purchase Bills", new[] { "Number", "Vendor", "Date", "Due", "Status", "Grand Total", "Balance Due" },
            (await _context.PurchaseBills.AsNoTracking().Include(b => b.Vendor).OrderBy(b => b.BillDate).ThenBy(b => b.Id).ToListAsync(cancellationToken))
            .Select(b => new object?[] { b.BillNumber, b.Vendor?.Name, b.BillDate, b.DueDate, b.Status.ToString(), b.GrandTotal, b.BalanceDue }));
        Sheet(workbook, "Bank & Cash", new[] { "Account", "Type", "Bank", "Currency", "Balance" },
            (await _context.BankCashAccounts.AsNoTracking().OrderBy(b => b.AccountName).ToListAsync(cancellationToken))
            .Select(b => new object?[] { b.AccountName, b.AccountType, b.BankName, b.CurrencyCode, b.CurrentBalance }));

        // Creates the target folder, needed when a custom path points somewhere new; an existing
        // folder is left as it is.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        workbook.SaveAs(path);
        return path;
    }

    /// <summary>
    /// The workbook is written whole, so one changed record is brought in by writing it again.
    /// </summary>
    public async Task AutoSyncEntityChangeAsync(string entityType, object entity, CancellationToken cancellationToken = default)
        => await SyncAllDataToExcelAsync(null, cancellationToken);

    /// <summary>
    /// ClosedXML counts rows and columns from 1, hence column + 1; headings fill row 1 in bold and
    /// data starts at row 2. Sheet names must differ within one workbook.
    /// </summary>
    private static void Sheet(XLWorkbook workbook, string name, string[] headings, IEnumerable<object?[]> rows)
    {
        var sheet = workbook.Worksheets.Add(name);
        for (var column = 0; column < headings.Length; column++)
        {
            sheet.Cell(1, column + 1).Value = headings[column];
        }
        sheet.Row(1).Style.Font.Bold = true;

        var row = 2;
        // The Select projections run lazily here, one row at a time, after ToListAsync has already
        // loaded the query results.
        foreach (var values in rows)
        {
            for (var column = 0; column < values.Length; column++)
            {
                // FromObject turns a null into a blank cell and keeps strings, numbers, dates and
                // booleans as typed values, so totals stay numeric in the sheet.
                sheet.Cell(row, column + 1).Value = XLCellValue.FromObject(values[column]);
            }
            row++;
        }
    }
}
