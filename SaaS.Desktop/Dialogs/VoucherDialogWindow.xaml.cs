/*
 * Backs a WPF dialog that creates, edits or clones a double-entry accounting voucher. The
 * constructor resolves services and starts an async load. That load fills the account and payee
 * lists, then either copies a stored voucher's header and lines into the form or seeds two default
 * lines. Each line is a VoucherLineItem whose OnChanged callback reruns RecalculateTotals, so
 * account and amount edits refresh the totals, the balance badge and, for two-line vouchers, the
 * auto-filled opposite side. Save validates the lines, then either rewrites a stored voucher and
 * its ledger rows through the database context, or hands a DTO to the voucher service to create
 * and post a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Desktop.Dialogs
{
    public partial class VoucherDialogWindow : Window
    {
        /// <summary>
        /// These are resolved once from App.Services in the constructor. The accounting service
        /// supplies the account list, the voucher service creates and posts new vouchers, and the
        /// tenant context supplies the branch for new vouchers.
        /// </summary>
        private readonly IVoucherService _voucherService;
        private readonly IAccountingService _accountingService;
        private readonly ITenantContext _tenantContext;
        /// <summary>
        /// Null means save creates a new voucher; a value means load that voucher and, unless
        /// cloning, overwrite it on save. Duplicate mode clears it after loading so the copy takes
        /// the create path.
        /// </summary>
        private int? _voucherId;
        /// <summary>
        /// When true, the voucher named by _voucherId is only read as a template and is not changed
        /// by this dialog.
        /// </summary>
        private readonly bool _isDuplicate;

        /// <summary>
        /// Replaced once by the load. It holds only accounts that allow direct posting, and its
        /// first entries seed the account of default and added lines.
        /// </summary>
        public List<AccountLookupItem> AccountsList { get; private set; } = new();
        /// <summary>
        /// Bound to IcLines in the constructor. Its order is the order in which lines are saved,
        /// and the edit path numbers them from 1 in that order.
        /// </summary>
        public ObservableCollection<VoucherLineItem> Lines { get; set; } = new();

        /// <summary>
        /// The optional arguments select the mode: no id for a new voucher, an id to edit, and an
        /// id plus isDuplicate to clone.
        /// </summary>
        public VoucherDialogWindow(int? voucherId = null, bool isDuplicate = false)
        {
            InitializeComponent();
            _voucherId = voucherId;
            _isDuplicate = isDuplicate;

            _voucherService = App.Services.GetRequiredService<IVoucherService>();
            _accountingService = App.Services.GetRequiredService<IAccountingService>();
            _tenantContext = App.Services.GetRequiredService<ITenantContext>();

            // Default date for a new voucher; edit mode overwrites it with the stored date once
            // loading finishes.
            DpDate.SelectedDate = DateTime.Now;
            IcLines.ItemsSource = Lines;

            // This is async void, so the constructor does not wait for it. The window can show
            // before the lists and lines arrive, and the rest of the load resumes on the UI thread
            // after each await.
            LoadAccountsAndInitLines();
        }

        /// <summary>
        /// Any exception here ends in the catch below, because an async void method has no task a
        /// caller could observe. The dialog then stays open with whatever was filled before the
        /// failure.
        /// </summary>
        private async void LoadAccountsAndInitLines()
        {
            try
            {
                var accounts = await _accountingService.GetFlatAccountsAsync(null, null, true);
                AccountsList = accounts.Where(a => a.AllowDirectPosting)
                                       .Select(a => new AccountLookupItem
                                       {
                                           Id = a.Id,
                                           DisplayName = $"{a.Code} - {a.Name} ({a.AccountType})"
                                       }).ToList();

                // Load Customers & Vendors
                var salesService = App.Services.GetService<ISalesService>();
                // GetService, unlike GetRequiredService, returns null for an unregistered service,
                // so either party list can be absent without failing the load.
                var purchaseService = App.Services.GetService<IPurchaseService>();

                var partyList = new List<PayeePartyItem>();
                if (salesService != null)
                {
                    var customers = await salesService.GetCustomersAsync();
                    // Inactive parties are left out. The bracketed prefix labels the entry in the
                    // list, and CboPayee_SelectionChanged strips it again.
                    foreach (var c in customers.Where(x => x.IsActive))
                        partyList.Add(new PayeePartyItem { Name = $"[Customer] {c.Name}", Type = "Customer", CustomerId = c.Id });
                }
                if (purchaseService != null)
                {
                    var vendors = await purchaseService.GetVendorsAsync();
                    foreach (var v in vendors.Where(x => x.IsActive))
                        partyList.Add(new PayeePartyItem { Name = $"[Vendor] {v.Name}", Type = "Vendor", VendorId = v.Id });
                }
                CboPayee.ItemsSource = partyList;

                // If Edit / Duplicate Mode: Load the existing or source voucher from Database using AppDbContext
                if (_voucherId.HasValue)
                {
                    // A separate scope gives a fresh context that is disposed when the block ends,
                    // so the loaded voucher is not tracked afterwards.
                    using (var scope = App.Services.CreateScope())
                    {
                        var db = scope.ServiceProvider.GetRequiredService<SaaS.Infrastructure.Persistence.AppDbContext>();
                        // Lines are included because they are rebuilt into the form below. If no
                        // voucher has this id, the code falls through to the default two lines but
                        // keeps the id, so a later save reports that the record could not be
                        // found.
                        var existingVoucher = await db.Vouchers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == _voucherId.Value);

                        if (existingVoucher != null)
                        {
                            if (_isDuplicate)
                            {
                                // Mode: Clone / Duplicate voucher
                                Title = $"📋 Duplicate / Clone Voucher (Copy of #{existingVoucher.VoucherNumber})";
                                DpDate.SelectedDate = DateTime.Now; // Set todays date for the new copy
                                // The clone gets a marked reference and narration so it can be
                                // told apart from its source. For example, 'Rent' becomes 'Rent
                                // (Cloned Copy)', and an empty narration becomes 'Copy of ' plus
                                // the source number.
                                TxtReference.Text = $"COPY-{existingVoucher.VoucherNumber}";
                                CboPayee.Text = existingVoucher.Payee ?? string.Empty;
                                TxtNarration.Text = string.IsNullOrWhiteSpace(existingVoucher.Narration) ? $"Copy of {existingVoucher.VoucherNumber}" : existingVoucher.Narration + " (Cloned Copy)";

                                BtnSaveVoucher.Content = "💾 Post Duplicate Voucher";
                                _voucherId = null; // Clear ID so that we save a BRAND NEW voucher record
                            }
                            else
                            {
                                // Mode: Edit / Adjust active voucher
                                Title = $"✏️ Edit / Adjust Voucher #{existingVoucher.VoucherNumber}";
                                DpDate.SelectedDate = existingVoucher.VoucherDate;
                                TxtReference.Text = existingVoucher.ReferenceNo ?? string.Empty;
                                CboPayee.Text = existingVoucher.Payee ?? string.Empty;
                                TxtNarration.Text = existingVoucher.Narration ?? string.Empty;
                            }

                            // This runs in both modes; if no combo item matches the stored type,
                            // the previous selection stays.
                            SelectVoucherTypeInComboBox(existingVoucher.VoucherType);

                            // Each stored line goes through CreateNewLine so that later edits
                            // trigger totals like any other line. A zero side is shown as empty
                            // text, and 250.50 shows as 250.5 under the 0.## format.
                            Lines.Clear();
                            foreach (var l in existingVoucher.Lines.OrderBy(x => x.LineNumber))
                            {
                                var item = CreateNewLine();
                                item.AccountId = l.AccountId;
                                item.DebitText = l.DebitAmount > 0 ? l.DebitAmount.ToString("0.##") : string.Empty;
                                item.CreditText = l.CreditAmount > 0 ? l.CreditAmount.ToString("0.##") : string.Empty;
                                item.Narration = l.Narration;
                                Lines.Add(item);
                            }
                            // The return skips the default-line seeding below, which only runs
                            // when no voucher id was given or no voucher was found.
                            RecalculateTotals();
                            return;
                        }
                    }
                }

                // Default two lines for quick filling
                var line1 = CreateNewLine();
                // Two lines are the minimum a voucher needs. With at least two postable accounts
                // they start on the first two; otherwise their account stays 0 and save rejects
                // them until one is picked.
                var line2 = CreateNewLine();
                if (AccountsList.Count >= 2)
                {
                    line1.AccountId = AccountsList[0].Id;
                    line2.AccountId = AccountsList[1].Id;
                }
                Lines.Add(line1);
                Lines.Add(line2);

                RecalculateTotals();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading chart of accounts / parties: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Only fills the narration when it is empty, so typed text is never replaced. For example,
        /// picking '[Vendor] North Store' gives 'Transaction allocation with North Store'.
        /// </summary>
        private void CboPayee_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CboPayee.SelectedItem is PayeePartyItem selectedParty)
            {
                string cleanName = selectedParty.Name.Replace("[Customer] ", "").Replace("[Vendor] ", "");
                if (string.IsNullOrWhiteSpace(TxtNarration.Text))
                {
                    TxtNarration.Text = $"Transaction allocation with {cleanName}";
                }
            }
        }

        /// <summary>
        /// Every line must come from here, because the OnChanged callback is what ties a line's
        /// edits to RecalculateTotals.
        /// </summary>
        private VoucherLineItem CreateNewLine()
        {
            var line = new VoucherLineItem();
            line.OnChanged = () => RecalculateTotals();
            return line;
        }

        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            var newLine = CreateNewLine();
            // New lines default to the first postable account, or stay at 0 when the list is
            // empty.
            if (AccountsList.Any()) newLine.AccountId = AccountsList.First().Id;
            Lines.Add(newLine);
            RecalculateTotals();
        }

        private void BtnRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // The remove button carries its line in Tag; a sender without one is ignored.
            if (sender is Button btn && btn.Tag is VoucherLineItem line)
            {
                // Removal is refused at two lines, matching the two-line minimum that save checks.
                if (Lines.Count <= 2)
                {
                    MessageBox.Show("An accounting voucher requires a minimum of 2 lines (at least one Debit and one Credit entry).", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Lines.Remove(line);
                RecalculateTotals();
            }
        }

        /// <summary>
        /// Called after every account or amount change, add and remove. It can call itself once
        /// through OnChanged when it fills the opposite side; that nested call stops because the
        /// filled line is no longer empty.
        /// </summary>
        private void RecalculateTotals()
        {
            // Auto-Balance magic for 2-line vouchers: Automatically balance the opposite side if empty
            if (Lines.Count == 2)
            {
                // Only a fully empty second line is filled, so typed amounts are never
                // overwritten. A debit of 1500 on the first line writes 1500 into the second
                // line's credit. Because 0.## rounds beyond two decimals, a debit of 12.347
                // produces 12.35 on the other side.
                if (Lines[0].DebitAmount > 0 && Lines[1].DebitAmount == 0 && Lines[1].CreditAmount == 0)
                {
                    Lines[1].CreditText = Lines[0].DebitAmount.ToString("0.##");
                }
                else if (Lines[0].CreditAmount > 0 && Lines[1].DebitAmount == 0 && Lines[1].CreditAmount == 0)
                {
                    Lines[1].DebitText = Lines[0].CreditAmount.ToString("0.##");
                }
            }

            // Totals use the parsed amounts, where unparsable or negative text counts as 0.
            decimal totalDebit = Lines.Sum(l => l.DebitAmount);
            decimal totalCredit = Lines.Sum(l => l.CreditAmount);
            // The difference is absolute, so the badge shows how far apart the sides are but not
            // which is larger: 1000 debit and 800 credit show 200.
            decimal difference = Math.Abs(totalDebit - totalCredit);

            TxtTotalDebit.Text = $"₨ {totalDebit:N2}";
            TxtTotalCredit.Text = $"₨ {totalCredit:N2}";
            TxtDifference.Text = $"₨ {difference:N2}";

            // Green needs both a zero difference and some amount. An all-empty voucher is also
            // balanced, but it is flagged as zero amounts instead.
            if (difference == 0m && totalDebit > 0)
            {
                BorderBalancingStatus.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DCFCE7");
                BorderBalancingStatus.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#86EFAC");
                TxtBalancingBadge.Text = "✅ BALANCED";
                TxtBalancingBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#15803D");
                TxtDifference.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#15803D");
            }
            else
            {
                BorderBalancingStatus.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FEE2E2");
                BorderBalancingStatus.BorderBrush = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#FCA5A5");
                TxtBalancingBadge.Text = totalDebit == 0 && totalCredit == 0 ? "⚠️ ZERO AMOUNTS" : "⚠️ OUT OF BALANCE";
                TxtBalancingBadge.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
                TxtDifference.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
            }
        }

        /// <summary>
        /// This is an async void handler, so failures after validation are caught below and shown.
        /// The dialog only closes after a successful save.
        /// </summary>
        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (Lines.Count < 2)
            {
                MessageBox.Show("A valid accounting transaction must have at least 2 lines.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Validate each line has an account selected and a non-zero, positive amount
            foreach (var l in Lines)
            {
                // Account id 0 is the unpicked state of lines created when no account was
                // assigned.
                if (l.AccountId <= 0)
                {
                    MessageBox.Show("Please ensure every line has a valid Account selected.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                // The text setters clear the opposite side whenever one side turns positive. Once
                // this check passes, each line therefore carries exactly one positive amount.
                if (l.DebitAmount <= 0 && l.CreditAmount <= 0)
                {
                    MessageBox.Show("Every line must have either a Debit or Credit amount greater than 0.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            decimal totalDebit = Lines.Sum(l => l.DebitAmount);
            decimal totalCredit = Lines.Sum(l => l.CreditAmount);

            // Both totals must be positive. A voucher whose lines are all debits, say 300 and 200,
            // stops here before the balance check.
            if ((totalDebit == 0 && totalCredit == 0) || totalDebit <= 0 || totalCredit <= 0)
            {
                MessageBox.Show("Transaction amount cannot be zero.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Decimal comparison is exact, so even a 0.01 gap blocks the save.
            if (totalDebit != totalCredit)
            {
                MessageBox.Show($"Voucher is not balanced! Total Debit (₨ {totalDebit:N2}) must strictly equal Total Credit (₨ {totalCredit:N2}). Difference is ₨ {Math.Abs(totalDebit - totalCredit):N2}.", "Out of Balance", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Header values are read once here and shared by both save paths.
            var voucherType = ParseSelectedVoucherType();
            string voucherHeaderNarration = TxtNarration.Text.Trim();
            // A picked party stores its full list label, prefix included, such as '[Customer]
            // Name'; otherwise the typed text is used.
            string payeeText = CboPayee.SelectedItem is PayeePartyItem selectedParty ? selectedParty.Name : (CboPayee.Text?.Trim() ?? string.Empty);
            // A cleared date picker falls back to the current time.
            var voucherDate = DpDate.SelectedDate ?? DateTime.Now;

            try
            {
                // CASE 1: EDIT EXISTING
                if (_voucherId.HasValue)
                {
                    // The edit path bypasses the voucher service and works on entities tracked by
                    // a fresh scope, so it writes the header, lines and ledger rows itself.
                    using (var scope = App.Services.CreateScope())
                    {
                        var db = scope.ServiceProvider.GetRequiredService<SaaS.Infrastructure.Persistence.AppDbContext>();
                        // The voucher is reloaded here because the instance from the load belonged
                        // to a scope that has already been disposed.
                        var existingVoucher = await db.Vouchers.Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == _voucherId.Value);

                        if (existingVoucher == null)
                        {
                            MessageBox.Show("Voucher record could not be found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }

                        // Both saves below commit together or not at all, so a failed second save
                        // leaves the old lines and ledger rows in place
                        using var transaction = await db.BeginTransactionAsync();

                        // Update header fields
                        existingVoucher.VoucherType = voucherType;
                        // The posting date follows the voucher date, and the base totals equal the
                        // totals because the exchange rate is fixed at 1.
                        existingVoucher.VoucherDate = voucherDate;
                        existingVoucher.PostingDate = voucherDate;
                        existingVoucher.ReferenceNo = TxtReference.Text.Trim();
                        existingVoucher.Payee = payeeText;
                        existingVoucher.Narration = voucherHeaderNarration;
                        existingVoucher.TotalDebit = totalDebit;
                        existingVoucher.TotalCredit = totalCredit;
                        existingVoucher.BaseTotalDebit = totalDebit;
                        existingVoucher.BaseTotalCredit = totalCredit;

                        // Remove existing general ledger rows and voucher lines
                        var existingGLs = await db.GeneralLedgerEntries.Where(g => g.VoucherId == existingVoucher.Id).ToListAsync();
                        db.GeneralLedgerEntries.RemoveRange(existingGLs);
                        db.VoucherLines.RemoveRange(existingVoucher.Lines);
                        existingVoucher.Lines.Clear();

                        // Line numbers follow the on-screen order, starting at 1.
                        int lineNo = 1;
                        foreach (var l in Lines)
                        {
                            // A line without its own narration inherits the header narration. An
                            // empty line note under 'Office rent' saves as 'Office rent'.
                            string actualLineNarration = string.IsNullOrWhiteSpace(l.Narration) ? voucherHeaderNarration : l.Narration.Trim();
                            // Currency is fixed to PKR at rate 1, so each base amount equals the
                            // entered amount.
                            var dbLine = new VoucherLine
                            {
                                TenantId = existingVoucher.TenantId,
                                BranchId = existingVoucher.BranchId,
                                AccountId = l.AccountId,
                                LineNumber = lineNo++,
                                DebitAmount = l.DebitAmount,
                                CreditAmount = l.CreditAmount,
                                BaseDebitAmount = l.DebitAmount,
                                BaseCreditAmount = l.CreditAmount,
                                CurrencyCode = "PKR",
                                ExchangeRate = 1.0m,
                                Narration = actualLineNarration
                            };
                            existingVoucher.Lines.Add(dbLine);
                        }

                        await db.SaveChangesAsync(); // Save to yield Line IDs for GLs

                        // Re-generate General Ledger Entries
                        foreach (var dbLine in existingVoucher.Lines)
                        {
                            // Adds one ledger row per saved line, pointing at the line id assigned
                            // by the first save. RunningBalance holds only that line's own net, so
                            // a credit of 750 stores -750.
                            db.GeneralLedgerEntries.Add(new GeneralLedgerEntry
                            {
                                TenantId = existingVoucher.TenantId,
                                BranchId = existingVoucher.BranchId,
                                FiscalYearId = existingVoucher.FiscalYearId,
                                FiscalPeriodId = existingVoucher.FiscalPeriodId,
                                VoucherId = existingVoucher.Id,
                                VoucherLineId = dbLine.Id,
                                AccountId = dbLine.AccountId,
                                EntryDate = existingVoucher.VoucherDate,
                                PostingDate = existingVoucher.PostingDate ?? existingVoucher.VoucherDate,
                                VoucherType = existingVoucher.VoucherType,
                                VoucherNumber = existingVoucher.VoucherNumber,
                                Narration = dbLine.Narration,
                                DebitAmount = dbLine.DebitAmount,
                                CreditAmount = dbLine.CreditAmount,
                                BaseDebitAmount = dbLine.BaseDebitAmount,
                                BaseCreditAmount = dbLine.BaseCreditAmount,
                                RunningBalance = dbLine.DebitAmount - dbLine.CreditAmount
                            });
                        }

                        // The second save writes the ledger rows; the voucher and line changes
                        // were already saved by the first one, in the same transaction.
                        await db.SaveChangesAsync(); // Final synchronization commit
                        // The commit comes after both saves, and the success message and close
                        // only follow a completed commit.
                        await transaction.CommitAsync();

                        MessageBox.Show($"Voucher {existingVoucher.VoucherNumber} updated and General Ledger synchronized successfully!", "Voucher Updated", MessageBoxButton.OK, MessageBoxImage.Information);
                        // Setting DialogResult makes ShowDialog return true to the opener, and the
                        // return keeps the create path below from running.
                        DialogResult = true;
                        Close();
                        return;
                    }
                }

                // CASE 2: CREATE NEW VOUCHER
                var dto = new SaaS.Application.DTOs.CreateVoucherDto
                {
                    BranchId = _tenantContext.CurrentBranchId ?? 1,
                    VoucherType = voucherType,
                    VoucherDate = voucherDate,
                    CurrencyCode = "PKR",
                    ExchangeRate = 1.0m,
                    ReferenceNo = TxtReference.Text.Trim(),
                    Payee = payeeText,
                    Narration = voucherHeaderNarration,
                    Lines = Lines.Select(l => new SaaS.Application.DTOs.CreateVoucherLineDto
                    {
                        AccountId = l.AccountId,
                        DebitAmount = l.DebitAmount,
                        CreditAmount = l.CreditAmount,
                        CurrencyCode = "PKR",
                        ExchangeRate = 1.0m,
                        Narration = string.IsNullOrWhiteSpace(l.Narration) ? voucherHeaderNarration : l.Narration.Trim()
                    }).ToList()
                };

                // New vouchers take the current branch, or branch 1 when none is set. The voucher
                // is created as a draft and then posted by its PublicId. A failure in either call
                // ends in the catch and leaves the dialog open.
                var newVoucher = await _voucherService.CreateDraftVoucherAsync(dto);
                await _voucherService.PostVoucherAsync(newVoucher.PublicId);

                MessageBox.Show($"Voucher {newVoucher.VoucherNumber} created and posted to General Ledger successfully with {dto.Lines.Count} allocation lines!", "Voucher Posted", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving voucher: {ex.Message}", "Posting Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Maps the combo text back to a type by substring tests in a fixed order, so earlier tests
        /// win. 'CPV' and 'BPV' both contain 'PV', which is why the cash and bank payments are
        /// tested before Purchase. No selection reads as 'Journal (JV)', and unmatched text falls
        /// to Journal.
        /// </summary>
        private VoucherType ParseSelectedVoucherType()
        {
            var selected = CboVoucherType.SelectedItem as ComboBoxItem;
            string itemText = selected?.Content?.ToString() ?? "Journal (JV)";

            if (itemText.Contains("Cash Payment") || itemText.Contains("CPV")) return VoucherType.CashPayment;
            if (itemText.Contains("Cash Receipt") || itemText.Contains("CRV")) return VoucherType.CashReceipt;
            if (itemText.Contains("Bank Payment") || itemText.Contains("BPV")) return VoucherType.BankPayment;
            if (itemText.Contains("Bank Receipt") || itemText.Contains("BRV")) return VoucherType.BankReceipt;
            if (itemText.Contains("Contra") || itemText.Contains("CV")) return VoucherType.Contra;
            if (itemText.Contains("Purchase") || itemText.Contains("PV")) return VoucherType.Purchase;
            if (itemText.Contains("Sales") || itemText.Contains("SV")) return VoucherType.Sales;
            if (itemText.Contains("Debit Note") || itemText.Contains("DNV")) return VoucherType.DebitNote;
            if (itemText.Contains("Credit Note") || itemText.Contains("CNV")) return VoucherType.CreditNote;
            if (itemText.Contains("Opening Balance") || itemText.Contains("OBV")) return VoucherType.OpeningBalance;
            if (itemText.Contains("Adjustment") || itemText.Contains("ADJ")) return VoucherType.Adjustment;
            if (itemText.Contains("Reversal") || itemText.Contains("REV")) return VoucherType.Reversal;

            return VoucherType.Journal;
        }

        /// <summary>
        /// Selects the first combo item whose text holds the type's code. Purchase matches '(PV)'
        /// with brackets, so items holding 'CPV' or 'BPV' are not picked for it. Any type not
        /// listed, Journal included, matches 'JV' or 'Journal'.
        /// </summary>
        private void SelectVoucherTypeInComboBox(VoucherType voucherType)
        {
            foreach (ComboBoxItem item in CboVoucherType.Items)
            {
                string text = item.Content?.ToString() ?? "";
                bool match = voucherType switch
                {
                    VoucherType.CashPayment => text.Contains("CPV"),
                    VoucherType.CashReceipt => text.Contains("CRV"),
                    VoucherType.BankPayment => text.Contains("BPV"),
                    VoucherType.BankReceipt => text.Contains("BRV"),
                    VoucherType.Contra => text.Contains("CV") || text.Contains("Contra"),
                    VoucherType.Purchase => text.Contains("(PV)"),
                    VoucherType.Sales => text.Contains("SV"),
                    VoucherType.DebitNote => text.Contains("DNV"),
                    VoucherType.CreditNote => text.Contains("CNV"),
                    VoucherType.OpeningBalance => text.Contains("OBV"),
                    VoucherType.Adjustment => text.Contains("ADJ"),
                    VoucherType.Reversal => text.Contains("REV"),
                    _ => text.Contains("JV") || text.Contains("Journal")
                };

                if (match)
                {
                    CboVoucherType.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Closes without saving, and ShowDialog returns false.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        // -- View Models defined directly for seamless data binding --

        public class AccountLookupItem
        {
            public int Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Holds one editable line. The amounts are read-only and change only through the text
        /// properties, which parse what was typed.
        /// </summary>
        public class VoucherLineItem : System.ComponentModel.INotifyPropertyChanged
        {
            private int _accountId;
            private string _narration = string.Empty;
            private decimal _debitAmount;
            private decimal _creditAmount;
            private string _debitText = string.Empty;
            private string _creditText = string.Empty;

            /// <summary>
            /// Set by CreateNewLine. It is raised after account and amount changes but not
            /// narration changes, since narration does not affect the totals.
            /// </summary>
            public Action? OnChanged { get; set; }

            public int AccountId
            {
                get => _accountId;
                set
                {
                    // Setting the same account again is ignored and does not rerun the totals.
                    if (_accountId != value)
                    {
                        _accountId = value;
                        OnPropertyChanged(nameof(AccountId));
                        OnChanged?.Invoke();
                    }
                }
            }

            public string Narration
            {
                get => _narration;
                set
                {
                    if (_narration != value)
                    {
                        _narration = value;
                        OnPropertyChanged(nameof(Narration));
                    }
                }
            }

            public decimal DebitAmount => _debitAmount;
            public decimal CreditAmount => _creditAmount;

            public string DebitText
            {
                get => _debitText;
                set
                {
                    // The raw text is kept even when it does not parse, so the box shows what was
                    // typed while the amount counts as 0; '-50' and 'abc' both give a debit of 0.
                    _debitText = value;
                    if (decimal.TryParse(value, out decimal parsed) && parsed >= 0)
                    {
                        _debitAmount = parsed;
                        // A positive debit wipes any credit on the same line. Typing 100 as the
                        // debit of a line with credit 40 leaves debit 100 and an empty credit, and
                        // CreditText is notified so its box clears.
                        if (parsed > 0 && _creditAmount > 0) { _creditAmount = 0m; _creditText = string.Empty; OnPropertyChanged(nameof(CreditText)); }
                    }
                    else
                    {
                        _debitAmount = 0m;
                    }
                    // Unlike AccountId, this setter notifies and reruns the totals even when the
                    // text is unchanged.
                    OnPropertyChanged(nameof(DebitText));
                    OnChanged?.Invoke();
                }
            }

            public string CreditText
            {
                get => _creditText;
                set
                {
                    _creditText = value;
                    if (decimal.TryParse(value, out decimal parsed) && parsed >= 0)
                    {
                        _creditAmount = parsed;
                        // This mirrors the debit rule: a positive credit clears the debit and
                        // notifies DebitText.
                        if (parsed > 0 && _debitAmount > 0) { _debitAmount = 0m; _debitText = string.Empty; OnPropertyChanged(nameof(DebitText)); }
                    }
                    else
                    {
                        _creditAmount = 0m;
                    }
                    OnPropertyChanged(nameof(CreditText));
                    OnChanged?.Invoke();
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
                => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public class PayeePartyItem
        {
            public string Name { get; set; } = string.Empty;
            public string Type { get; set; } = string.Empty;
            /// <summary>
            /// Only the id that matches Type is set; the other stays null.
            /// </summary>
            public int? CustomerId { get; set; }
            public int? VendorId { get; set; }
            /// <summary>
            /// Returns the label, so a combo without an item template shows the prefixed name.
            /// </summary>
            public override string ToString() => Name;
        }
    }
}
