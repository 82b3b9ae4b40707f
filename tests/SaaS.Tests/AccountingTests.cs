/*
 * Exercises the accounting services end to end against a started TestApp: the chart of accounts,
 * fiscal years and their periods, the voucher workflow from draft to reversal, and the audit log.
 * Each test starts its own app and resolves services with Get, then checks results both through
 * the services and directly on IApplicationDbContext. Journal and AccountId are shared with the
 * other test classes through using static. The tests rely on seeded account codes such as 1111 for
 * the postable cash account and 5210 for the expense side.
 */
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Enums;

namespace SaaS.Tests;

public class AccountingTests
{
    /// <summary>
    /// Builds a balanced two-line journal for branch 1 that debits the first account and credits
    /// the second with the same amount. It is dated at the given date, or else today's local date.
    /// Callers mutate the returned DTO to make unbalanced or multi-rate cases.
    /// </summary>
    internal static CreateVoucherDto Journal(int debitAccountId, int creditAccountId, decimal amount, DateTime? date = null) => new()
    {
        BranchId = 1,
        VoucherType = VoucherType.Journal,
        VoucherDate = date ?? DateTime.Now.Date,
        Narration = "test journal",
        Lines =
        {
            new CreateVoucherLineDto { AccountId = debitAccountId, DebitAmount = amount },
            new CreateVoucherLineDto { AccountId = creditAccountId, CreditAmount = amount }
        }
    };

    /// <summary>
    /// Finds an account's database id by its code; SingleAsync throws unless exactly one account
    /// the query sees has that code, so a missing seed fails the test at once.
    /// </summary>
    internal static async Task<int> AccountId(TestApp app, string code)
        => (await app.Get<IApplicationDbContext>().Accounts.SingleAsync(a => a.Code == code)).Id;

    [Fact]
    public async Task Chart_of_accounts_lists_filters_creates_updates_and_toggles()
    {
        using var app = await TestApp.StartAsync();
        var accounting = app.Get<IAccountingService>();

        // Filtering by type returns only that type. Filtering by the Cash category and keeping
        // postable accounts leaves only 1111, so any other Cash account returned must have
        // AllowDirectPosting false.
        var assets = await accounting.GetFlatAccountsAsync(AccountType.Asset);
        Assert.All(assets, a => Assert.Equal(AccountType.Asset, a.AccountType));
        Assert.Equal(new[] { "1111" }, (await accounting.GetFlatAccountsAsync(category: AccountCategory.Cash)).Where(a => a.AllowDirectPosting).Select(a => a.Code));

        var roots = await accounting.GetChartOfAccountsHierarchyAsync();
        // The hierarchy comes back as the five seeded roots in code order. The path 1000, its
        // single child, then 1110 leads to the group holding 1111 and 1112.
        Assert.Equal(new[] { "1000", "2000", "3000", "4000", "5000" }, roots.Select(r => r.Code));
        var cashAndBank = roots[0].Children.Single().Children.Single(c => c.Code == "1110");
        Assert.Equal(new[] { "1111", "1112" }, cashAndBank.Children.Select(c => c.Code));

        var parent = await AccountId(app, "5200");
        // The padded code " 5220 " is stored trimmed as 5220, the parent's name comes back as
        // Operating Expenses, and the opening balance of 40 becomes the current balance.
        var created = await accounting.CreateAccountAsync(new CreateAccountDto { Code = " 5220 ", Name = "Rent", AccountType = AccountType.Expense, AccountCategory = AccountCategory.OperatingExpense, ParentAccountId = parent, OpeningBalance = 40 });
        Assert.Equal("5220", created.Code);
        Assert.Equal("Operating Expenses", created.ParentAccountName);
        Assert.Equal(40, created.CurrentBalance);
        // A second account with the same code is refused, and so is a Revenue account placed under
        // the Expense parent 5200.
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounting.CreateAccountAsync(new CreateAccountDto { Code = "5220", Name = "Again", AccountType = AccountType.Expense }));
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounting.CreateAccountAsync(new CreateAccountDto { Code = "5230", Name = "Wrong type", AccountType = AccountType.Revenue, ParentAccountId = parent }));

        // The update passes no AccountType, yet the account stays Expense, so an update does not
        // overwrite the type with the DTO's default.
        var updated = await accounting.UpdateAccountAsync(created.PublicId, new CreateAccountDto { Code = "5220", Name = "Office Rent", AccountCategory = AccountCategory.OperatingExpense, AllowDirectPosting = true });
        Assert.Equal("Office Rent", updated.Name);
        Assert.Equal(AccountType.Expense, updated.AccountType);

        // Toggling an active account returns true and deactivates it. The default listing then
        // leaves it out, while onlyActive false still shows it as inactive.
        Assert.True(await accounting.ToggleAccountStatusAsync(created.PublicId));
        Assert.DoesNotContain(await accounting.GetFlatAccountsAsync(), a => a.Code == "5220");
        Assert.Contains(await accounting.GetFlatAccountsAsync(onlyActive: false), a => a.Code == "5220" && !a.IsActive);

        var cash = (await accounting.GetFlatAccountsAsync()).Single(a => a.Code == "1111");
        // The cash account 1111 can be neither deactivated nor edited, and both attempts throw. An
        // unknown id makes the toggle return false rather than throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounting.ToggleAccountStatusAsync(cash.PublicId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => accounting.UpdateAccountAsync(cash.PublicId, new CreateAccountDto { Code = "9999", Name = "Cash" }));
        Assert.False(await accounting.ToggleAccountStatusAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Fiscal_year_is_created_with_periods_locked_and_closed()
    {
        using var app = await TestApp.StartAsync();
        var years = app.Get<IFiscalYearService>();
        var today = DateTime.Now.Date;
        // The year runs January 1 to December 31 of the current year, so today falls inside it and
        // it becomes the current fiscal year.
        var start = new DateTime(today.Year, 1, 1);

        var year = await years.CreateFiscalYearAsync($"FY {today.Year}", start, new DateTime(today.Year, 12, 31));
        // Creating the year split it into twelve monthly periods, and a date of March 15 maps to
        // period 3, which ends on March 31.
        Assert.Equal(12, (await years.GetFiscalYearsAsync()).Single().Periods.Count);
        Assert.Equal(year.Id, (await years.GetCurrentFiscalYearAsync())!.Id);

        var march = (await years.GetPeriodForDateAsync(new DateTime(today.Year, 3, 15)))!;
        Assert.Equal(3, march.PeriodNumber);
        Assert.Equal(new DateTime(today.Year, 3, 31), march.EndDate);

        // a voucher drafted in an open period cannot be posted once the period is locked
        var draft = await app.Get<IVoucherService>().CreateDraftVoucherAsync(Journal(await AccountId(app, "5210"), await AccountId(app, "1111"), 10, march.StartDate));
        // Locking March blocks three things: posting the draft made while it was open, drafting a
        // new voucher dated in March, and moving an April draft's date into March.
        Assert.True(await years.LockPeriodAsync(march.Id, PeriodStatus.Locked, "audit"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Get<IVoucherService>().PostVoucherAsync(draft.PublicId));
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Get<IVoucherService>().CreateDraftVoucherAsync(Journal(1, 2, 10, march.StartDate)));
        var aprilJournal = Journal(await AccountId(app, "5210"), await AccountId(app, "1111"), 10, march.StartDate.AddMonths(1));
        var april = await app.Get<IVoucherService>().CreateDraftVoucherAsync(aprilJournal);
        // The DTO used for the April draft is reused with its date moved back to March, so the
        // update, not the creation, meets the lock.
        aprilJournal.VoucherDate = march.StartDate;
        await Assert.ThrowsAsync<InvalidOperationException>(() => app.Get<IVoucherService>().UpdateDraftVoucherAsync(april.PublicId, aprilJournal));
        // An unknown period id gives false instead of an exception.
        Assert.False(await years.LockPeriodAsync(-1, PeriodStatus.Locked, null));

        // Closing the year into account 3100 succeeds once and a second close returns false.
        // Afterwards no year is current and every period of the closed year reads Closed.
        Assert.True(await years.CloseFiscalYearAsync(year.Id, await AccountId(app, "3100")));
        Assert.False(await years.CloseFiscalYearAsync(year.Id, await AccountId(app, "3100")));
        Assert.Null(await years.GetCurrentFiscalYearAsync());
        Assert.All((await years.GetFiscalYearsAsync()).Single().Periods, p => Assert.Equal(PeriodStatus.Closed, p.Status));

        // A year from January 1 of next year to June 30 gets six periods, the last ending on the
        // year's end date.
        var shortYear = await years.CreateFiscalYearAsync("Short", start.AddYears(1), start.AddYears(1).AddMonths(6).AddDays(-1));
        Assert.Equal(6, shortYear.Periods.Count); // as the desktop reports it
        Assert.Equal(shortYear.EndDate, shortYear.Periods.Max(p => p.EndDate));
    }

    [Fact]
    public async Task Voucher_runs_through_draft_approval_posting_and_reversal()
    {
        using var app = await TestApp.StartAsync();
        var vouchers = app.Get<IVoucherService>();
        var expense = await AccountId(app, "5210");
        var cash = await AccountId(app, "1111");

        // A voucher with no lines is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vouchers.CreateDraftVoucherAsync(new CreateVoucherDto { BranchId = 1 }));

        var draft = await vouchers.CreateDraftVoucherAsync(Journal(expense, cash, 100));
        Assert.Equal(VoucherStatus.Draft, draft.Status);
        // Journal vouchers are numbered with the JV- prefix, and branch 1 is named Head Office.
        Assert.StartsWith("JV-", draft.VoucherNumber);
        Assert.Equal("Head Office", draft.BranchName);

        // Cutting the credit to 60 against a debit of 100 still saves as a draft, but posting
        // refuses it while unbalanced.
        var unbalanced = Journal(expense, cash, 100);
        unbalanced.Lines[1].CreditAmount = 60;
        var edited = await vouchers.UpdateDraftVoucherAsync(draft.PublicId, unbalanced);
        Assert.Equal(60, edited.TotalCredit);
        await Assert.ThrowsAsync<InvalidOperationException>(() => vouchers.PostVoucherAsync(draft.PublicId));
        // All exchange rates are set to zero. The balances of 250 checked after posting show the
        // amounts were not scaled to zero by them.
        var noRates = Journal(expense, cash, 250);
        noRates.ExchangeRate = 0;
        noRates.Lines.ForEach(l => l.ExchangeRate = 0);
        await vouchers.UpdateDraftVoucherAsync(draft.PublicId, noRates);

        // Submission, a rejection back, resubmission to PendingApproval, approval and then posting
        // each return true in this order.
        Assert.True(await vouchers.SubmitVoucherAsync(draft.PublicId));
        Assert.True(await vouchers.RejectVoucherAsync(draft.PublicId, "check"));
        Assert.True(await vouchers.SubmitVoucherAsync(draft.PublicId));
        Assert.Equal(VoucherStatus.PendingApproval, (await vouchers.GetVoucherByPublicIdAsync(draft.PublicId))!.Status);
        Assert.True(await vouchers.ApproveVoucherAsync(draft.PublicId));
        Assert.True(await vouchers.PostVoucherAsync(draft.PublicId));
        Assert.True(await vouchers.PostVoucherAsync(draft.PublicId)); // posting twice writes nothing twice

        var db = app.Get<IApplicationDbContext>();
        // Posting twice leaves only the two ledger lines of the first posting. The debit raises
        // expense 5210 to 250 and the credit takes cash 1111 to -250, so with both starting at
        // zero, balances here read as debits less credits.
        Assert.Equal(2, await db.GeneralLedgerEntries.CountAsync(g => g.VoucherId == draft.Id));
        Assert.Equal(250, (await db.Accounts.SingleAsync(a => a.Id == expense)).CurrentBalance);
        Assert.Equal(-250, (await db.Accounts.SingleAsync(a => a.Id == cash)).CurrentBalance);
        // A posted voucher cannot be cancelled; reversing it is the way back.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vouchers.CancelVoucherAsync(draft.PublicId, "no"));

        // Reversal creates a posted voucher of type Reversal and marks the original Reversed. It
        // also credits 5210 with the 250, returning that balance to 0.
        var reversal = await vouchers.ReverseVoucherAsync(draft.PublicId, "mistake");
        Assert.Equal(VoucherType.Reversal, reversal.VoucherType);
        Assert.Equal(VoucherStatus.Posted, (await vouchers.GetVoucherByIdAsync(reversal.Id))!.Status);
        Assert.Equal(VoucherStatus.Reversed, (await vouchers.GetVoucherByIdAsync(draft.Id))!.Status);
        Assert.Equal(0, (await db.Accounts.SingleAsync(a => a.Id == expense)).CurrentBalance);
        Assert.Equal(250, await db.GeneralLedgerEntries.Where(g => g.VoucherId == reversal.Id && g.AccountId == expense).SumAsync(g => (double)g.CreditAmount));
        // Rejecting a reversed voucher returns false.
        Assert.False(await vouchers.RejectVoucherAsync(draft.PublicId, "reversed already"));

        var mixedRates = Journal(expense, cash, 100);
        mixedRates.ExchangeRate = 2;
        mixedRates.Lines[1].ExchangeRate = 1; // the debit line takes the voucher's rate: 200 in base against 100
        var mixed = await vouchers.CreateDraftVoucherAsync(mixedRates);
        // Although the entered debit and credit match, their unbalanced base amounts make posting
        // throw.
        await Assert.ThrowsAsync<InvalidOperationException>(() => vouchers.PostVoucherAsync(mixed.PublicId));

        var other = await vouchers.CreateDraftVoucherAsync(Journal(expense, cash, 5));
        // Cancelling a draft works. The status and type filters then each return just the matching
        // voucher, and a fromDate of tomorrow matches nothing.
        Assert.True(await vouchers.CancelVoucherAsync(other.PublicId, "not needed"));
        Assert.Equal(new[] { other.Id }, (await vouchers.GetVouchersAsync(status: VoucherStatus.Cancelled)).Select(v => v.Id));
        Assert.Equal(new[] { reversal.Id }, (await vouchers.GetVouchersAsync(type: VoucherType.Reversal)).Select(v => v.Id));
        Assert.Empty(await vouchers.GetVouchersAsync(fromDate: DateTime.Now.Date.AddDays(1)));
    }

    [Fact]
    public async Task Audit_log_records_each_change_and_pages_by_type()
    {
        using var app = await TestApp.StartAsync();
        var vouchers = app.Get<IVoucherService>();
        var draft = await vouchers.CreateDraftVoucherAsync(Journal(await AccountId(app, "5210"), await AccountId(app, "1111"), 10));
        await vouchers.SubmitVoucherAsync(draft.PublicId);
        await vouchers.PostVoucherAsync(draft.PublicId);

        var audit = app.Get<IAuditService>();
        var rows = await audit.GetAuditLogsAsync("Voucher");
        // The log lists the voucher's actions newest first. The submit is recorded as an Edit, and
        // posting straight from PendingApproval, without an approval step, is recorded as Post.
        Assert.Equal(new[] { AuditAction.Post, AuditAction.Edit, AuditAction.Create }, rows.Select(r => r.Action));
        // Every row identifies the voucher by its number. Skip 1 with take 1 returns one row, and
        // a fromDate an hour ahead returns none.
        Assert.All(rows, r => Assert.Equal(draft.VoucherNumber, r.EntityIdentifier));
        Assert.Single(await audit.GetAuditLogsAsync("Voucher", skip: 1, take: 1));
        Assert.Empty(await audit.GetAuditLogsAsync("Voucher", fromDate: DateTime.Now.AddHours(1)));

        var year = await app.Get<IFiscalYearService>().GetCurrentFiscalYearAsync();
        // This test expects a current fiscal year without creating one. Closing it is logged once
        // under FiscalYear as PeriodClose, and the new account is logged under Account with its
        // code as identifier.
        await app.Get<IFiscalYearService>().CloseFiscalYearAsync(year!.Id, await AccountId(app, "3100"));
        await app.Get<IAccountingService>().CreateAccountAsync(new CreateAccountDto { Code = "5290", Name = "Sundry", AccountType = AccountType.Expense });
        Assert.Equal(AuditAction.PeriodClose, Assert.Single(await audit.GetAuditLogsAsync("FiscalYear")).Action);
        Assert.Equal("5290", Assert.Single(await audit.GetAuditLogsAsync("Account")).EntityIdentifier);
    }
}
