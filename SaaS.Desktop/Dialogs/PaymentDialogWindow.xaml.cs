/*
 * Records a payment against either a sales invoice (money received) or a purchase bill (money paid
 * out), as chosen by the constructor flag. When the window loads, it reads the active bank and
 * cash accounts and the target document, fills the display and proposes the whole balance due as
 * the amount. Each change to the amount redraws a status preview from the balance cached at load.
 * On submit the document is read again and ledger accounts are picked through ordered fallbacks. A
 * balanced two-line voucher is then created and posted through IVoucherService, after which the
 * document, party balance, bank/cash balance and a new BankTransaction are saved through the
 * shared AppDbContext.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using SaaS.Infrastructure.Persistence;

namespace SaaS.Desktop.Dialogs
{
    public partial class PaymentDialogWindow : Window
    {
        /// <summary>
        /// Id of the SalesInvoices row or PurchaseBills row, depending on _isSalesInvoice; it is
        /// used both at load and again at submit.
        /// </summary>
        private readonly int _docId;
        private readonly bool _isSalesInvoice;
        /// <summary>
        /// One context is resolved in the constructor and used for every query and save in this
        /// dialog, so entities loaded at load time are still tracked when submit runs.
        /// </summary>
        private readonly AppDbContext _context;
        private readonly IVoucherService _voucherService;
        private readonly ITenantContext _tenantContext;

        /// <summary>
        /// Snapshot of the document's totals taken at load, used only for display and the preview;
        /// submit never uses these and recomputes from freshly reloaded rows.
        /// </summary>
        private decimal _grandTotal;
        private decimal _paidAmount;
        /// <summary>
        /// The balance the preview subtracts the typed amount from.
        /// </summary>
        private decimal _balanceDue;
        /// <summary>
        /// Every active bank/cash account, whatever its type; PopulateAccountDropdown filters this
        /// list each time the payment method changes.
        /// </summary>
        private List<BankCashLookupItem> _accountsList = new();

        /// <summary>
        /// docId must match the table implied by isSalesInvoice; a mismatch just finds no row and
        /// the load shows a not-found message.
        /// </summary>
        public PaymentDialogWindow(int docId, bool isSalesInvoice)
        {
            InitializeComponent();
            _docId = docId;
            _isSalesInvoice = isSalesInvoice;

            // Services come from the application-wide provider, not through constructor injection,
            // so the dialog can be created with plain new.
            _context = App.Services.GetRequiredService<AppDbContext>();
            _voucherService = App.Services.GetRequiredService<IVoucherService>();
            _tenantContext = App.Services.GetRequiredService<ITenantContext>();

            // Defaults the payment date to now; submit also falls back to DateTime.Now if the
            // picker is cleared.
            DpPaymentDate.SelectedDate = DateTime.Now;
            // Loading waits for Loaded so the named controls exist. Exceptions cannot escape the
            // async lambda because LoadDocumentDataAsync catches everything itself.
            Loaded += async (s, e) => await LoadDocumentDataAsync();
        }

        /// <summary>
        /// Fills the account list first so the dropdown is ready, then branches on document kind to
        /// set titles, totals, overdue or cancelled state, and the default amount.
        /// </summary>
        private async Task LoadDocumentDataAsync()
        {
            try
            {
                // 1. Load Bank & Cash Accounts
                var accounts = await _context.BankCashAccounts
                    .Include(b => b.Account)
                    .Where(b => b.IsActive)
                    .ToListAsync();

                // DisplayName folds name, type and current balance into one string for the combo
                // box; Id and AccountId are kept apart because submit needs both.
                _accountsList = accounts.Select(b => new BankCashLookupItem
                {
                    Id = b.Id,
                    AccountId = b.AccountId,
                    DisplayName = $"{b.AccountName} ({b.AccountType} - Bal: ₨ {b.CurrentBalance:N2})",
                    Type = b.AccountType
                }).ToList();

                // Populated before the document query, so the account list shows up even if the
                // document turns out to be missing.
                PopulateAccountDropdown();

                // Both branches mirror each other; only the entity, wording and enum type differ.
                if (_isSalesInvoice)
                {
                    Title = "💳 Receive Customer Payment (Sales Invoice)";
                    TxtTitle.Text = "💳 Receive Customer Payment";
                    TxtSubtitle.Text = "Record customer payment, update Accounts Receivable, and mark invoice as Paid";
                    TxtPartyHeader.Text = "CUSTOMER (DEBTOR):";

                    var invoice = await _context.SalesInvoices
                        .Include(x => x.Customer)
                        .FirstOrDefaultAsync(x => x.Id == _docId);

                    // A missing row closes the dialog right away without setting DialogResult.
                    if (invoice == null)
                    {
                        MessageBox.Show("Invoice record not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                        return;
                    }

                    // Taken as stored on the invoice, not recomputed from line items.
                    _grandTotal = invoice.GrandTotal;
                    _paidAmount = invoice.PaidAmount;
                    _balanceDue = invoice.BalanceDue;

                    TxtPartyName.Text = invoice.Customer?.Name ?? "Customer";
                    TxtDocumentRef.Text = $"Invoice #{invoice.InvoiceNumber} (Due: {invoice.DueDate:yyyy-MM-dd})";
                    TxtTotalAmount.Text = $"₨ {_grandTotal:N2}";
                    TxtPaidAmount.Text = $"Already Paid: ₨ {_paidAmount:N2}";
                    TxtBalanceDue.Text = $"₨ {_balanceDue:N2}";

                    // A cancelled invoice disables both the amount box and the submit button;
                    // submit checks again anyway, since the status may change after load.
                    if (invoice.Status == InvoiceStatus.Cancelled)
                    {
                        TxtDueStatus.Text = "🚫 CANCELLED - Payment Disallowed";
                        TxtDueStatus.Foreground = System.Windows.Media.Brushes.Red;
                        BtnSubmitPayment.IsEnabled = false;
                        TxtAmount.IsEnabled = false;
                    }
                    else
                    {
                        // Overdue needs both a due date before today and a positive balance. For
                        // example, a fully paid invoice that is past due shows its status instead.
                        TxtDueStatus.Text = (invoice.DueDate < DateTime.Now.Date && _balanceDue > 0) ? "⚠️ OVERDUE" : $"Status: {invoice.Status}";
                    }

                    // "0.##" drops trailing zeros and group separators (1250.50 becomes "1250.5"),
                    // so decimal.TryParse in the preview and submit can read it back.
                    TxtAmount.Text = _balanceDue.ToString("0.##");
                }
                else
                {
                    Title = "💸 Pay Vendor Bill (Purchase Payable)";
                    TxtTitle.Text = "💸 Pay Vendor Bill";
                    TxtSubtitle.Text = "Record outgoing supplier payment, update Accounts Payable, and settle purchase bill";
                    TxtPartyHeader.Text = "SUPPLIER / VENDOR:";

                    var bill = await _context.PurchaseBills
                        .Include(x => x.Vendor)
                        .FirstOrDefaultAsync(x => x.Id == _docId);

                    if (bill == null)
                    {
                        MessageBox.Show("Purchase bill not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        Close();
                        return;
                    }

                    _grandTotal = bill.GrandTotal;
                    _paidAmount = bill.PaidAmount;
                    _balanceDue = bill.BalanceDue;

                    TxtPartyName.Text = bill.Vendor?.Name ?? "Supplier";
                    TxtDocumentRef.Text = $"Bill #{bill.BillNumber} (Due: {bill.DueDate:yyyy-MM-dd})";
                    TxtTotalAmount.Text = $"₨ {_grandTotal:N2}";
                    TxtPaidAmount.Text = $"Already Paid: ₨ {_paidAmount:N2}";
                    TxtBalanceDue.Text = $"₨ {_balanceDue:N2}";

                    if (bill.Status == BillStatus.Cancelled)
                    {
                        TxtDueStatus.Text = "🚫 CANCELLED - Payment Disallowed";
                        TxtDueStatus.Foreground = System.Windows.Media.Brushes.Red;
                        BtnSubmitPayment.IsEnabled = false;
                        TxtAmount.IsEnabled = false;
                    }
                    else
                    {
                        TxtDueStatus.Text = (bill.DueDate < DateTime.Now.Date && _balanceDue > 0) ? "⚠️ OVERDUE" : $"Status: {bill.Status}";
                    }

                    TxtAmount.Text = _balanceDue.ToString("0.##");
                }

                // Called explicitly because setting Text raises TextChanged only when the value
                // actually changes.
                UpdateStatusPreview();
            }
            catch (Exception ex)
            {
                // Load errors are shown but the dialog stays open, with whatever fields were
                // already filled.
                MessageBox.Show("Error loading document details: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Lists cash accounts when the selected payment method's Tag is "Cash", otherwise every
        /// non-cash account, comparing Type case-insensitively.
        /// </summary>
        private void PopulateAccountDropdown()
        {
            var isCash = (CboPaymentMethod.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Cash";
            var filtered = _accountsList.Where(a => isCash
                ? a.Type.Equals("Cash", StringComparison.OrdinalIgnoreCase)
                : !a.Type.Equals("Cash", StringComparison.OrdinalIgnoreCase)).ToList();

            // If no account fits the chosen method, the full list is shown instead, so the user
            // can still choose something.
            if (!filtered.Any()) filtered = _accountsList;

            CboBankCashAccount.ItemsSource = filtered;
            CboBankCashAccount.DisplayMemberPath = "DisplayName";
            CboBankCashAccount.SelectedValuePath = "Id";
            // Selects the first entry so submit has a default; an empty list leaves nothing
            // selected and submit will refuse.
            if (filtered.Any()) CboBankCashAccount.SelectedIndex = 0;
        }

        /// <summary>
        /// Refilters the account list whenever cash/bank is switched.
        /// </summary>
        private void CboPaymentMethod_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while InitializeComponent is still creating controls,
            // before CboBankCashAccount exists.
            if (CboBankCashAccount != null) PopulateAccountDropdown();
        }

        private void TxtAmount_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateStatusPreview();
        }

        /// <summary>
        /// The null-conditional on TxtAmount and the PnlStatusPreview check cover TextChanged
        /// firing during InitializeComponent, before the other controls are built.
        /// </summary>
        private void UpdateStatusPreview()
        {
            // Empty, non-numeric, zero and negative amounts all give the red prompt.
            if (!decimal.TryParse(TxtAmount?.Text, out decimal amount) || amount <= 0)
            {
                if (PnlStatusPreview != null)
                {
                    TxtStatusPreview.Text = "⚠️ Please enter a valid payment amount.";
                    TxtStatusPreview.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#DC2626");
                }
                return;
            }

            // Overpayment is clamped to zero. With a balance of 1,000, an amount of 400 leaves 600
            // (partial), while 1,200 gives 0 (fully paid).
            decimal remaining = Math.Max(0, _balanceDue - amount);
            if (remaining == 0)
            {
                TxtStatusPreview.Text = "🟢 Fully Settle: Document will be marked as FULLY PAID (Remaining Balance: ₨ 0.00)";
                TxtStatusPreview.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#15803D");
            }
            else
            {
                TxtStatusPreview.Text = $"🟡 Partial Settlement: Remaining Balance Due will be ₨ {remaining:N2} (Status: Partially Paid)";
                TxtStatusPreview.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#D97706");
            }
        }

        /// <summary>
        /// async void because it is an event handler. Everything after the validation runs inside
        /// try/catch, so failures show as a message box and do not crash the app.
        /// </summary>
        private async void BtnSubmitPayment_Click(object sender, RoutedEventArgs e)
        {
            if (!decimal.TryParse(TxtAmount.Text, out decimal payAmount) || payAmount <= 0)
            {
                MessageBox.Show("Please enter a valid positive payment amount.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedItem is a BankCashLookupItem because the combo box's ItemsSource is a list
            // of them.
            var selectedAccount = CboBankCashAccount.SelectedItem as BankCashLookupItem;
            if (selectedAccount == null)
            {
                MessageBox.Show("Please select a valid deposit / clearing account.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Read before disabling the button so the values reflect what was on screen at the
            // time of the click.
            var paymentDate = DpPaymentDate.SelectedDate ?? DateTime.Now;
            // Decides both the voucher type (cash or bank) and the fallback GL code used in the
            // cash-account chain.
            var isCash = (CboPaymentMethod.SelectedItem as ComboBoxItem)?.Tag?.ToString() == "Cash";

            // One submit at a time: a second click while this one awaits the database does nothing
            BtnSubmitPayment.IsEnabled = false;
            try
            {
                if (_isSalesInvoice)
                {
                    // The document is reloaded at submit time rather than trusting the values
                    // cached at load, so the cancelled check and the balance arithmetic use
                    // current data. The context tracks what it loaded before, so the rows are
                    // read again from the database.
                    var invoice = await _context.SalesInvoices
                        .Include(x => x.Customer)
                        .FirstOrDefaultAsync(x => x.Id == _docId);

                    if (invoice == null)
                    {
                        MessageBox.Show("Sales Invoice record not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // Reload refreshes only this entry, so the Customer navigation is reloaded on
                    // its own before its balance is changed.
                    await _context.Entry(invoice).ReloadAsync();
                    if (invoice.Customer != null) await _context.Entry(invoice.Customer).ReloadAsync();

                    if (invoice.Status == InvoiceStatus.Cancelled)
                    {
                        MessageBox.Show("Cannot process payment on a cancelled invoice.", "Cancelled Document", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Find AR Account (receivable category, then 1120 / 1121 / 1102 or "Receivable", then any asset)
                    var arAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountCategory == AccountCategory.AccountsReceivable && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "1120" || a.Code == "1121" || a.Code == "1102" || a.Name.Contains("Receivable")) && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive);

                    // Get GL Account (Bank/Cash)
                    var cashAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == selectedAccount.AccountId && a.IsActive && a.AllowDirectPosting)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => a.Code == (isCash ? "1111" : "1112") && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => (a.AccountCategory == AccountCategory.Cash || a.AccountCategory == AccountCategory.Bank) && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive);

                    // Nothing has been written at this point, so returning leaves no partial
                    // change behind.
                    if (cashAccount == null || arAccount == null)
                    {
                        MessageBox.Show("Please ensure you have active Cash/Bank and Accounts Receivable accounts in Chart of Accounts.", "Accounting Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // The voucher is balanced by construction: one debit line and one credit line,
                    // both for payAmount. A null BranchId falls back to 1.
                    var createDto = new CreateVoucherDto
                    {
                        BranchId = invoice.BranchId ?? 1,
                        VoucherType = isCash ? VoucherType.CashReceipt : VoucherType.BankReceipt,
                        VoucherDate = paymentDate,
                        ReferenceNo = "REC-" + invoice.InvoiceNumber,
                        ChequeNumber = TxtChequeNumber.Text.Trim(),
                        Payee = invoice.Customer?.Name,
                        Narration = "Customer Payment received for Invoice #" + invoice.InvoiceNumber + ": " + TxtReference.Text.Trim(),
                        Lines = new List<CreateVoucherLineDto>
                        {
                            new CreateVoucherLineDto
                            {
                                // Receipt side: the cash or bank GL account is debited and
                                // receivables are credited, with the credit line tagged with the
                                // customer.
                                AccountId = cashAccount.Id,
                                DebitAmount = payAmount,
                                CreditAmount = 0,
                                Narration = "Deposit from " + invoice.Customer?.Name
                            },
                            new CreateVoucherLineDto
                            {
                                AccountId = arAccount.Id,
                                DebitAmount = 0,
                                CreditAmount = payAmount,
                                CustomerId = invoice.CustomerId,
                                Narration = "AR Settlement against " + invoice.InvoiceNumber
                            }
                        }
                    };

                    // The voucher is created as a draft and then posted by PublicId; its Id and
                    // VoucherNumber are used below for the bank transaction and the message.
                    var voucher = await _voucherService.CreateDraftVoucherAsync(createDto);
                    await _voucherService.PostVoucherAsync(voucher.PublicId);

                    // BalanceDue is recomputed from the freshly reloaded totals. For example, with
                    // GrandTotal 5,000 and PaidAmount 3,000, paying 2,000 gives BalanceDue 0 and
                    // status Paid, while paying 500 gives 1,500 and PartiallyPaid.
                    invoice.PaidAmount += payAmount;
                    invoice.BalanceDue = Math.Max(0, invoice.GrandTotal - invoice.PaidAmount);
                    invoice.Status = invoice.BalanceDue == 0 ? InvoiceStatus.Paid : InvoiceStatus.PartiallyPaid;

                    if (invoice.Customer != null)
                    {
                        // An overpayment takes the customer balance below zero, so the excess is
                        // carried as a credit, as the ledger carries it.
                        invoice.Customer.CurrentBalance -= payAmount;
                    }

                    // BankCashAccounts is looked up by the lookup item's Id, not its AccountId. It
                    // is tracked by the same context, so the balance change and the new
                    // BankTransaction are saved in the one SaveChangesAsync below. If the row is
                    // missing, the voucher still stands but no bank transaction is logged. Its
                    // balance is read again, so changes made since the load are kept.
                    var bankEntity = await _context.BankCashAccounts.FirstOrDefaultAsync(b => b.Id == selectedAccount.Id);
                    if (bankEntity != null)
                    {
                        await _context.Entry(bankEntity).ReloadAsync();
                        bankEntity.CurrentBalance += payAmount;
                        _context.BankTransactions.Add(new BankTransaction
                        {
                            TenantId = _tenantContext.TenantId,
                            BranchId = invoice.BranchId,
                            BankCashAccountId = bankEntity.Id,
                            TransactionDate = paymentDate,
                            TransactionType = "Deposit",
                            Amount = payAmount,
                            ReferenceNo = "REC-" + invoice.InvoiceNumber,
                            Description = "Customer Receipt against Invoice #" + invoice.InvoiceNumber + " - " + invoice.Customer?.Name,
                            VoucherId = voucher.Id,
                            IsReconciled = false
                        });
                    }

                    // One save covers the invoice, customer balance, bank balance and new
                    // BankTransaction, since all are tracked by _context.
                    await _context.SaveChangesAsync();

                    // When no bank row was found, the account name and balance in this message are
                    // empty.
                    MessageBox.Show($"Payment of ₨ {payAmount:N2} recorded successfully!\n\n" +
                                    $"• Voucher: {voucher.VoucherNumber}\n" +
                                    $"• Invoice Status: {invoice.Status}\n" +
                                    $"• Remaining Balance Due: ₨ {invoice.BalanceDue:N2}\n" +
                                    $"• Bank/Cash Account Updated: {bankEntity?.AccountName} (₨ {bankEntity?.CurrentBalance:N2})",
                                    "Payment Settled", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // Purchase path: same steps as the invoice path, with AP replacing AR and
                    // money leaving the bank/cash account.
                    var bill = await _context.PurchaseBills
                        .Include(x => x.Vendor)
                        .FirstOrDefaultAsync(x => x.Id == _docId);

                    if (bill == null)
                    {
                        MessageBox.Show("Purchase Bill record not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // As on the invoice side, the bill and its Vendor are reloaded separately so
                    // the cancelled check and the balance arithmetic use current values.
                    await _context.Entry(bill).ReloadAsync();
                    if (bill.Vendor != null) await _context.Entry(bill.Vendor).ReloadAsync();

                    if (bill.Status == BillStatus.Cancelled)
                    {
                        MessageBox.Show("Cannot process payment on a cancelled purchase bill.", "Cancelled Document", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Find AP Account (payable category, then 2110 / 2111 / 2102 or "Payable", then any liability)
                    var apAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.AccountCategory == AccountCategory.AccountsPayable && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => (a.Code == "2110" || a.Code == "2111" || a.Code == "2102" || a.Name.Contains("Payable")) && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Liability && a.AllowDirectPosting && a.IsActive);

                    // Get GL Account (Bank/Cash)
                    var cashAccount = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == selectedAccount.AccountId && a.IsActive && a.AllowDirectPosting)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => a.Code == (isCash ? "1111" : "1112") && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => (a.AccountCategory == AccountCategory.Cash || a.AccountCategory == AccountCategory.Bank) && a.AllowDirectPosting && a.IsActive)
                                 ?? await _context.Accounts.FirstOrDefaultAsync(a => a.AccountType == AccountType.Asset && a.AllowDirectPosting && a.IsActive);

                    // As with receipts, nothing has been written yet when either lookup fails.
                    if (cashAccount == null || apAccount == null)
                    {
                        MessageBox.Show("Please ensure you have active Cash/Bank and Accounts Payable accounts in Chart of Accounts.", "Accounting Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Payment side: BankPayment or CashPayment, using the same BranchId fallback
                    // to 1 as receipts.
                    var createDto = new CreateVoucherDto
                    {
                        BranchId = bill.BranchId ?? 1,
                        VoucherType = isCash ? VoucherType.CashPayment : VoucherType.BankPayment,
                        VoucherDate = paymentDate,
                        ReferenceNo = "PAY-" + bill.BillNumber,
                        ChequeNumber = TxtChequeNumber.Text.Trim(),
                        Payee = bill.Vendor?.Name,
                        Narration = "Vendor Bill payment for #" + bill.BillNumber + ": " + TxtReference.Text.Trim(),
                        Lines = new List<CreateVoucherLineDto>
                        {
                            new CreateVoucherLineDto
                            {
                                // Debit goes to payables, tagged with the vendor, and the credit
                                // comes out of the cash or bank GL account, the reverse of the
                                // receipt lines.
                                AccountId = apAccount.Id,
                                DebitAmount = payAmount,
                                CreditAmount = 0,
                                VendorId = bill.VendorId,
                                Narration = "AP Settlement against bill #" + bill.BillNumber
                            },
                            new CreateVoucherLineDto
                            {
                                AccountId = cashAccount.Id,
                                DebitAmount = 0,
                                CreditAmount = payAmount,
                                Narration = "Payment disbursed to " + (bill.Vendor?.Name ?? "")
                            }
                        }
                    };

                    // Posted before the bill, vendor and bank changes are saved below.
                    var voucher = await _voucherService.CreateDraftVoucherAsync(createDto);
                    await _voucherService.PostVoucherAsync(voucher.PublicId);

                    // Same settlement arithmetic as invoices, with overpayment clamped so
                    // BalanceDue never goes below zero.
                    bill.PaidAmount += payAmount;
                    bill.BalanceDue = Math.Max(0, bill.GrandTotal - bill.PaidAmount);
                    bill.Status = bill.BalanceDue == 0 ? BillStatus.Paid : BillStatus.PartiallyPaid;

                    if (bill.Vendor != null)
                    {
                        bill.Vendor.CurrentBalance -= payAmount;
                    }

                    // Looked up by the lookup item's Id, as on the receipt path; a missing row
                    // skips the balance change and the Withdrawal record.
                    var bankEntity = await _context.BankCashAccounts.FirstOrDefaultAsync(b => b.Id == selectedAccount.Id);
                    if (bankEntity != null)
                    {
                        await _context.Entry(bankEntity).ReloadAsync();
                        // Outgoing money lowers the account balance; there is no check against the
                        // balance going negative.
                        bankEntity.CurrentBalance -= payAmount;
                        _context.BankTransactions.Add(new BankTransaction
                        {
                            TenantId = _tenantContext.TenantId,
                            BranchId = bill.BranchId,
                            BankCashAccountId = bankEntity.Id,
                            TransactionDate = paymentDate,
                            TransactionType = "Withdrawal",
                            Amount = payAmount,
                            ReferenceNo = "PAY-" + bill.BillNumber,
                            Description = "Vendor Payment for Bill #" + bill.BillNumber + " - " + bill.Vendor?.Name,
                            VoucherId = voucher.Id,
                            IsReconciled = false
                        });
                    }

                    // Saves the bill, vendor balance, bank balance and Withdrawal transaction
                    // together.
                    await _context.SaveChangesAsync();

                    MessageBox.Show($"Payment of ₨ {payAmount:N2} disbursed successfully!\n\n" +
                                    $"• Voucher: {voucher.VoucherNumber}\n" +
                                    $"• Bill Status: {bill.Status}\n" +
                                    $"• Remaining Balance Due: ₨ {bill.BalanceDue:N2}\n" +
                                    $"• Bank/Cash Account Updated: {bankEntity?.AccountName} (₨ {bankEntity?.CurrentBalance:N2})",
                                    "Payment Disbursed", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // Lets the caller's ShowDialog return true. WPF allows DialogResult to be set only
                // on a window opened with ShowDialog.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Adds the inner exception's message, since EF Core save failures usually carry
                // the database error there.
                string details = ex.InnerException != null ? $"{ex.Message}\n\nDetails: {ex.InnerException.Message}" : ex.Message;
                MessageBox.Show("Error processing payment: " + details, "Payment Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every exit: validation returns after the button was disabled, errors,
                // and success before the close completes.
                BtnSubmitPayment.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns false to a ShowDialog caller without touching the database.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Row shape for the account combo box: Id is the BankCashAccounts key used to update the
        /// balance, and AccountId is the linked GL account used on voucher lines.
        /// </summary>
        public class BankCashLookupItem
        {
            public int Id { get; set; }
            public int AccountId { get; set; }
            public string DisplayName { get; set; } = string.Empty;
            /// <summary>
            /// Defaults to "Bank", so an item is treated as non-cash unless its Type is set to
            /// "Cash" (in any case).
            /// </summary>
            public string Type { get; set; } = "Bank";
        }
    }
}
