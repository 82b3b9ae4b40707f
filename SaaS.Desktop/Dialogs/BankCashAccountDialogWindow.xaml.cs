/*
 * A WPF dialog that either creates a new bank or cash account or edits an existing one, depending
 * on whether an id is passed to the constructor. In edit mode the constructor starts an
 * asynchronous load that fills the form from the database, and the opening balance is locked.
 * Saving validates the name and collects the form values. Edits are written straight through the
 * database context, while new accounts are built as a DTO and handed to the banking service. On
 * success the dialog sets its result to true and closes; on any exception it shows the message and
 * stays open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;

namespace SaaS.Desktop.Dialogs;

public partial class BankCashAccountDialogWindow : Window
{
    private readonly IBankingService _bankingService;
    private readonly IApplicationDbContext _context;
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// Null means create mode; a value selects the record to load and later update.
    /// </summary>
    private readonly int? _bankAccountId;

    public BankCashAccountDialogWindow(int? bankAccountId = null)
    {
        InitializeComponent();
        _bankingService = App.Services.GetRequiredService<IBankingService>();
        _context = App.Services.GetRequiredService<IApplicationDbContext>();
        _tenantContext = App.Services.GetRequiredService<ITenantContext>();
        _bankAccountId = bankAccountId;

        if (_bankAccountId.HasValue)
        {
            TxtTitle.Text = "✏️ Edit Bank / Cash Account";
            // The load is async void, so the constructor returns before the fields are filled, and
            // the form can show empty until the query finishes.
            LoadAccountDetails(_bankAccountId.Value);
        }
    }

    /// <summary>
    /// Any failure, including the query itself, is caught here and shown in a message box, because
    /// an async void method has no caller to receive the exception.
    /// </summary>
    private async void LoadAccountDetails(int id)
    {
        try
        {
            var b = await _context.BankCashAccounts
                .Include(x => x.Account)
                .FirstOrDefaultAsync(x => x.Id == id);

            // If no record has this id, the form stays blank and no message is shown.
            if (b != null)
            {
                TxtAccountName.Text = b.AccountName;
                TxtBankName.Text = b.BankName ?? string.Empty;
                TxtBranchName.Text = b.BranchName ?? string.Empty;
                TxtAccountNumber.Text = b.AccountNumberMasked ?? string.Empty;
                TxtIBAN.Text = b.IBAN ?? string.Empty;
                TxtSwiftCode.Text = b.SwiftCode ?? string.Empty;
                // N2 gives two decimals with group separators, so 1500 becomes "1,500.00" in an
                // en-US culture. The field is read-only because the edit save never writes
                // OpeningBalance.
                TxtOpeningBalance.Text = b.OpeningBalance.ToString("N2");
                TxtOpeningBalance.IsReadOnly = true;
                ChkIsActive.IsChecked = b.IsActive;

                // The stored string is matched against each item's displayed text. If nothing
                // matches, the combo keeps its default selection. The loop casts every item to
                // ComboBoxItem.
                foreach (ComboBoxItem item in CboAccountType.Items)
                {
                    if (item.Content?.ToString() == b.AccountType)
                    {
                        CboAccountType.SelectedItem = item;
                        break;
                    }
                }
                foreach (ComboBoxItem item in CboCurrency.Items)
                {
                    if (item.Content?.ToString() == b.CurrencyCode)
                    {
                        CboCurrency.SelectedItem = item;
                        break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading bank account: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CboAccountType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before PanelBankDetails is
        // assigned, so the guard skips that call.
        if (PanelBankDetails == null) return;
        // No selection counts as "Bank", so the bank detail panel stays visible.
        var type = (CboAccountType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Bank";
        PanelBankDetails.Visibility = type == "Bank" ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var accountName = TxtAccountName.Text.Trim();
        if (string.IsNullOrWhiteSpace(accountName))
        {
            MessageBox.Show("Please enter account name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Fallbacks are "Bank" and "BDT" when a combo has no selection.
        var accountType = (CboAccountType.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Bank";
        var currencyCode = (CboCurrency.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "BDT";
        var bankName = TxtBankName.Text.Trim();
        var branch = TxtBranchName.Text.Trim();
        var accountNumber = TxtAccountNumber.Text.Trim();
        var iban = TxtIBAN.Text.Trim();
        var swift = TxtSwiftCode.Text.Trim();
        // The parse result is ignored, so text such as "abc" leaves balance at 0. The value is
        // only used when creating an account.
        decimal.TryParse(TxtOpeningBalance.Text, out var balance);

        try
        {
            if (_bankAccountId.HasValue)
            {
                var account = await _context.BankCashAccounts.FirstOrDefaultAsync(x => x.Id == _bankAccountId.Value);
                // When the record is not found, nothing is saved or shown, and execution still
                // reaches the close below with a true result.
                if (account != null)
                {
                    account.AccountName = accountName;
                    account.AccountType = accountType;
                    account.CurrencyCode = currencyCode;
                    account.BankName = bankName;
                    account.BranchName = branch;
                    account.AccountNumberMasked = accountNumber;
                    account.IBAN = iban;
                    account.SwiftCode = swift;
                    // An indeterminate checkbox is treated as active.
                    account.IsActive = ChkIsActive.IsChecked ?? true;

                    await _context.SaveChangesAsync();
                    MessageBox.Show("Bank / Cash Account updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            else
            {
                var dto = new CreateBankCashAccountDto
                {
                    AccountName = accountName,
                    AccountType = accountType,
                    CurrencyCode = currencyCode,
                    BankName = bankName,
                    BranchName = branch,
                    AccountNumber = accountNumber,
                    IBAN = iban,
                    SwiftCode = swift,
                    OpeningBalance = balance
                };
                // The opening balance travels only through this create path and is set by the
                // service.
                await _bankingService.CreateAccountAsync(dto);
                MessageBox.Show("Bank / Cash Account created successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // A true result tells the ShowDialog caller that a save happened. Because exceptions
            // jump past this line, the dialog stays open so the user can retry.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error saving account: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // A false result tells the ShowDialog caller that nothing was saved.
        DialogResult = false;
        Close();
    }
}
