/*
 * Dialog that creates a chart-of-accounts entry or edits an existing one. The constructor resolves
 * the accounting service and database context from App.Services and fills both combo boxes from
 * the enum values. When it is given an id, it loads that account into the fields. On save, the
 * fields become a CreateAccountDto. If an id was given and its row still exists, the DTO goes to
 * the service's update with that row's PublicId; otherwise it goes to create. DialogResult is set
 * to true only after the service call returns without throwing.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;

namespace SaaS.Desktop.Dialogs;

public partial class AccountDialogWindow : Window
{
    private readonly IAccountingService _accountingService;
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Null means the dialog creates a new account. A value selects the row to edit, both when
    /// loading and again when saving.
    /// </summary>
    private readonly int? _accountId;

    public AccountDialogWindow(int? accountId = null)
    {
        InitializeComponent();
        _accountingService = App.Services.GetRequiredService<IAccountingService>();
        _context = App.Services.GetRequiredService<IApplicationDbContext>();
        _accountId = accountId;
        // Distinct drops the repeated entries Enum.GetValues returns when two enum names share one
        // value, so each value is listed once.
        CboType.ItemsSource = Enum.GetValues<AccountType>().Distinct().ToList();
        CboCategory.ItemsSource = Enum.GetValues<AccountCategory>().Distinct().ToList();
        // Selecting the first items means a new account starts with a type and category already
        // chosen.
        CboType.SelectedIndex = 0;
        CboCategory.SelectedIndex = 0;

        if (_accountId.HasValue)
        {
            TxtTitle.Text = "✏️ Edit Chart of Account";
            // The load is async void and not awaited, so the constructor returns and the window
            // can show before the fields are filled.
            LoadAccountDetails(_accountId.Value);
        }
    }

    /// <summary>
    /// Fills the fields from the account with this Id. If no row matches, the fields keep their
    /// defaults and a later save creates a new account.
    /// </summary>
    private async void LoadAccountDetails(int id)
    {
        try
        {
            var account = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == id);
            if (account != null)
            {
                TxtCode.Text = account.Code;
                TxtName.Text = account.Name;
                TxtOpeningBalance.Text = account.OpeningBalance.ToString("N2");
                TxtDescription.Text = account.Description ?? string.Empty;
                // The header box is the inverse of AllowDirectPosting, and BtnSave_Click applies
                // the same inversion when building the DTO.
                ChkIsHeader.IsChecked = !account.AllowDirectPosting;
                CboType.SelectedItem = account.AccountType;
                CboCategory.SelectedItem = account.AccountCategory;
                // Locking the code after loading means an edit cannot change an existing account's
                // code from this dialog.
                TxtCode.IsReadOnly = true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading account: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void CboType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }

    /// <summary>
    /// Creates the account, or updates the one being edited, through the accounting service.
    /// </summary>
    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // The pattern matches bind type and category for the DTO, and a null selection fails the
        // check.
        if (string.IsNullOrWhiteSpace(TxtCode.Text) || string.IsNullOrWhiteSpace(TxtName.Text) || CboType.SelectedItem is not AccountType type || CboCategory.SelectedItem is not AccountCategory category)
        {
            MessageBox.Show("Please enter the account code, title, type and category.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A failed parse leaves openingBalance at 0, so blank text saves a zero balance. The "N2"
        // text written on load, such as "1,250.00", parses back to 1250 under the same culture.
        decimal.TryParse(TxtOpeningBalance.Text, out var openingBalance);

        // AllowDirectPosting is true unless the header box is checked; an unchecked or
        // indeterminate box both count as posting allowed.
        var dto = new CreateAccountDto
        {
            Code = TxtCode.Text.Trim(),
            Name = TxtName.Text.Trim(),
            Description = TxtDescription.Text,
            AccountType = type,
            AccountCategory = category,
            AllowDirectPosting = ChkIsHeader.IsChecked != true,
            OpeningBalance = openingBalance,
            CurrencyCode = string.Empty
        };

        try
        {
            // The row is read again at save time instead of reusing the loaded one, so if it has
            // vanished the save falls back to create.
            var existing = _accountId.HasValue ? await _context.Accounts.FirstOrDefaultAsync(a => a.Id == _accountId.Value) : null;
            if (existing != null)
            {
                // The update is keyed by the row's PublicId, not its integer Id.
                await _accountingService.UpdateAccountAsync(existing.PublicId, dto);
            }
            else
            {
                await _accountingService.CreateAccountAsync(dto);
            }
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // On failure the window stays open with the user's input intact, so the save can be
            // retried.
            MessageBox.Show($"Error saving account: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // A false DialogResult tells the caller that nothing was saved.
        DialogResult = false;
        Close();
    }
}
