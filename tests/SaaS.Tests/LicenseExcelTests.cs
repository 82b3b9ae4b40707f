/*
 * Checks the licence gate and the Excel export against a started TestApp. The licence tests drive
 * ILicenseSecurityService through refused activations, a demo and a block, using Locked after each
 * step to see whether the gate is shut. The export test posts a bill and an invoice with the
 * TradingTests helpers, writes the workbook, and reads it back with ClosedXML.
 */
using ClosedXML.Excel;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using static SaaS.Tests.AccountingTests;
using static SaaS.Tests.TradingTests;

namespace SaaS.Tests;

/// <summary>
/// The gate refusing: no test makes or applies a key that unlocks, nor sets a master password.
/// </summary>
public class LicenseExcelTests
{
    /// <summary>
    /// Applies the gate's rule as the tests read it: shut when blocked, when unlicensed, or when a
    /// non-lifetime licence has zero or fewer days left.
    /// </summary>
    private static bool Locked(LicenseStatusDto status) => status.IsBlocked || !status.IsLicensed || (!status.IsLifetime && status.DaysRemaining <= 0);

    [Fact]
    public async Task Fresh_machine_is_locked_and_refuses_bad_foreign_and_expired_keys()
    {
        using var app = await TestApp.StartAsync();
        var licence = app.Get<ILicenseSecurityService>();
        // The hardware id is the same on repeated calls and has five hyphen-separated groups of
        // four uppercase hex digits.
        var hardwareId = licence.GetMachineHardwareId();
        Assert.Equal(hardwareId, licence.GetMachineHardwareId());
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){4}$", hardwareId);

        var status = licence.GetLicenseStatus();
        Assert.True(Locked(status));
        Assert.False(status.HasUsedDemo);
        Assert.Equal(hardwareId, status.MachineHardwareId);

        // A malformed key is refused as not valid, a key made for another hardware id as belonging
        // to another machine, and a key for this machine dated yesterday as expired.
        Assert.False(licence.ValidateAndApplyActivationKey("ABCD-1234-not-a-key", "Acme", out var message));
        Assert.Contains("not valid", message);
        var foreign = licence.GenerateActivationKey("0000-0000-0000-0000-0000", DateTime.UtcNow.AddYears(1));
        Assert.False(licence.ValidateAndApplyActivationKey(foreign, "Acme", out message));
        Assert.Contains("another machine", message);
        var expired = licence.GenerateActivationKey(hardwareId, DateTime.UtcNow.AddDays(-1));
        Assert.False(licence.ValidateAndApplyActivationKey(expired, out message));
        Assert.Contains("expired", message);
        // Swaps the foreign key's first dot-separated part for the expired key's; the spliced key
        // is still refused.
        var altered = foreign.Replace(foreign.Split('.')[0], expired.Split('.')[0]);
        Assert.False(licence.ValidateAndApplyActivationKey(altered, out _));

        Assert.True(Locked(licence.GetLicenseStatus()));
        // After the refusals the machine is still locked and no company name was stored.
        Assert.Equal(string.Empty, licence.GetLicenseStatus().CompanyName);
    }

    [Fact]
    public async Task Demo_runs_once_and_a_block_or_wrong_master_password_keeps_the_gate_shut()
    {
        using var app = await TestApp.StartAsync();
        var licence = app.Get<ILicenseSecurityService>();

        // The demo opens the gate for three days and cannot be started a second time.
        Assert.True(licence.StartThreeDayDemo(out _));
        var demo = licence.GetLicenseStatus();
        Assert.False(Locked(demo));
        Assert.True(demo.IsDemo);
        Assert.Equal(3, demo.DaysRemaining);
        Assert.False(licence.StartThreeDayDemo(out var message));
        Assert.Contains("already", message);

        // Locking during the demo shuts the gate and keeps the given reason.
        licence.LockApplication("Unpaid invoice");
        var blocked = licence.GetLicenseStatus();
        Assert.True(Locked(blocked));
        Assert.Equal("Unpaid invoice", blocked.BlockReason);

        // No master password is set here, so every verification fails, both resets fail, and the
        // new password passed to the reset is not accepted afterwards.
        Assert.False(licence.VerifyMasterPassword("<MASTER_PASSWORD>"));
        Assert.False(licence.VerifyMasterPassword("guess"));
        Assert.False(licence.ResetDemoForMachine("guess", out _));
        Assert.False(licence.ResetLicenseWithMasterPassword("<MASTER_PASSWORD>", 36500, "newpassword", out _));
        Assert.False(licence.VerifyMasterPassword("newpassword"));
        Assert.True(Locked(licence.GetLicenseStatus()));
        // The block does not clear the record that the demo was used.
        Assert.True(licence.GetLicenseStatus().HasUsedDemo);
    }

    [Fact]
    public async Task Excel_export_holds_accounts_vouchers_customers_and_invoices()
    {
        using var app = await TestApp.StartAsync();
        var product = await Product(app);
        await PostedBill(app, product.Id);
        var customer = await app.Get<ISalesService>().CreateCustomerAsync(new CreateCustomerDto { Code = "C-1", Name = "Acme" });
        var invoice = await PostedInvoice(app, customer.Id, product.Id);

        var excel = app.Get<IExcelStorageSyncService>();
        // Called without an argument, the export writes to the default path, which lies inside the
        // app's folder.
        var path = await excel.SyncAllDataToExcelAsync();
        Assert.Equal(excel.GetDefaultExcelStoragePath(), path);
        Assert.StartsWith(app.Folder, path);

        using var workbook = new XLWorkbook(path);
        var accounts = workbook.Worksheet("Accounts").RowsUsed().Skip(1).ToList();
        // Skip(1) drops the header row, leaving 25 account rows; receivable 1121 shows 105.3 in
        // column 7.
        Assert.Equal(25, accounts.Count);
        Assert.Equal(105.3, accounts.Single(r => r.Cell(1).GetString() == "1121").Cell(7).GetDouble(), 2);
        var vouchers = workbook.Worksheet("Vouchers").RowsUsed().Skip(1).Select(r => r.Cell(1).GetString()).ToList();
        // The Vouchers sheet holds exactly the service's voucher numbers, compared sorted so the
        // sheet's order does not matter.
        Assert.Equal((await app.Get<IVoucherService>().GetVouchersAsync()).Select(v => v.VoucherNumber).OrderBy(n => n), vouchers.OrderBy(n => n));
        Assert.Equal("Acme", workbook.Worksheet("Customers").Cell(2, 2).GetString());
        var invoiceRow = workbook.Worksheet("Sales Invoices").Row(2);
        // Row 2, the first data row, holds the invoice number and its 105.30 total.
        Assert.Equal(invoice.InvoiceNumber, invoiceRow.Cell(1).GetString());
        Assert.Equal(105.3, invoiceRow.Cell(6).GetDouble(), 2);
        Assert.Equal(3 + 5, workbook.Worksheet("General Ledger").RowsUsed().Count() - 1); // the bill's 3 ledger lines, the invoice's 5

        var custom = Path.Combine(app.Folder, "export", "books.xlsx");
        // Given a path, the export writes there and returns that same path.
        Assert.Equal(custom, await excel.SyncAllDataToExcelAsync(custom));
        Assert.True(File.Exists(custom));
    }
}
