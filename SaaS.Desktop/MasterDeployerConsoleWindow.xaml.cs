/*
 * Vendor console, unlocked with a master password, that manages this machine's licence. Its
 * actions are resetting the demo, extending the licence by a number of days, locking the
 * application, generating or directly applying activation keys, changing the master password and
 * exporting all data to Excel. A successful password check sets _isAuthenticated and enables the
 * control panel, and every action handler returns at once unless that flag is set. The demo reset,
 * extension and password change also pass the password box's current text back to the service.
 * DialogResult becomes true after a successful extension or lifetime unlock, and false after a
 * lock.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.Interfaces;

namespace SaaS.Desktop;

/// <summary>
/// Interaction logic for MasterDeployerConsoleWindow.xaml
/// </summary>
public partial class MasterDeployerConsoleWindow : Window
{
    private readonly ILicenseSecurityService _licenseService;
    private readonly IExcelStorageSyncService _excelService;
    /// <summary>
    /// Set only by a successful verification and never cleared while the window is open. Each
    /// action handler checks it, in addition to relying on the disabled panel.
    /// </summary>
    private bool _isAuthenticated = false;

    public MasterDeployerConsoleWindow()
    {
        InitializeComponent();
        _licenseService = App.Services.GetRequiredService<ILicenseSecurityService>();
        _excelService = App.Services.GetRequiredService<IExcelStorageSyncService>();
    }

    private void BtnVerifyPassword_Click(object sender, RoutedEventArgs e)
    {
        string pass = TxtMasterPassword.Password;
        // A wrong password leaves both the flag and the panel as they were.
        if (_licenseService.VerifyMasterPassword(pass))
        {
            _isAuthenticated = true;
            PanelControls.IsEnabled = true;
            PanelControls.Opacity = 1.0;
            TxtAuthStatus.Text = "✅ Authentication Successful. Master vendor controls unlocked.";
            TxtAuthStatus.Foreground = Brushes.LightGreen;
            // The demo status is shown only once the console is unlocked.
            RefreshDemoStatusDisplay();
        }
        else
        {
            TxtAuthStatus.Text = "❌ Invalid Master Password. Access denied.";
            TxtAuthStatus.Foreground = Brushes.Salmon;
        }
    }

    private void RefreshDemoStatusDisplay()
    {
        var status = _licenseService.GetLicenseStatus();
        if (status.HasUsedDemo)
        {
            TxtMasterDemoStatus.Text = "Status: ⛔ Used / Expired on this machine";
            TxtMasterDemoStatus.Foreground = Brushes.Crimson;
        }
        else
        {
            TxtMasterDemoStatus.Text = "Status: 🟢 Available (Client can claim 3-day demo)";
            TxtMasterDemoStatus.Foreground = Brushes.MediumSeaGreen;
        }
    }

    private void BtnResetDemo_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        // The password is read from the box at click time, so if it was edited after verification
        // the service receives the edited text.
        bool ok = _licenseService.ResetDemoForMachine(TxtMasterPassword.Password, out string msg);
        MessageBox.Show(msg, "Demo Reset", MessageBoxButton.OK, MessageBoxImage.Information);
        // The status is refreshed only when the service reports that the reset succeeded.
        if (ok) RefreshDemoStatusDisplay();
    }

    private void BtnExtendDays_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        // Zero, negative or non-numeric input is refused, so only a positive whole number of days
        // reaches the service.
        if (!int.TryParse(TxtExtendDays.Text.Trim(), out int days) || days <= 0)
        {
            MessageBox.Show("Please enter a valid positive number of days.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Null is passed where BtnChangePassword_Click passes a new password.
        bool ok = _licenseService.ResetLicenseWithMasterPassword(TxtMasterPassword.Password, days, null, out string msg);
        MessageBox.Show(msg, "License Updated", MessageBoxButton.OK, MessageBoxImage.Information);
        if (ok)
        {
            DialogResult = true;
            Close();
        }
    }

    private void BtnBlockNow_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        // A blank reason is replaced with a default text, so the lock always carries a reason.
        string reason = string.IsNullOrWhiteSpace(TxtLockReason.Text) ? "Application blocked by deployer." : TxtLockReason.Text.Trim();
        _licenseService.LockApplication(reason);
        MessageBox.Show($"Application successfully locked! Reason: '{reason}'. The client will be blocked upon opening.", "Killswitch Engaged", MessageBoxButton.OK, MessageBoxImage.Warning);
        DialogResult = false;
        Close();
    }

    private void BtnGenerateKey_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        string hwid = _licenseService.GetMachineHardwareId();

        // The days box is shared with the extension action. A positive number gives a timed key
        // expiring that many days from now in UTC; for example, 30 gives now plus 30 days. Blank,
        // zero or invalid input gives a lifetime key dated 100 years ahead.
        if (int.TryParse(TxtExtendDays.Text.Trim(), out int days) && days > 0)
        {
            var expiry = DateTime.UtcNow.AddDays(days);
            string key = _licenseService.GenerateActivationKey(hwid, expiry, isLifetime: false);
            TxtGeneratedKey.Text = key;
        }
        else
        {
            var lifetimeExpiry = DateTime.UtcNow.AddYears(100);
            string key = _licenseService.GenerateActivationKey(hwid, lifetimeExpiry, isLifetime: true);
            TxtGeneratedKey.Text = key;
        }
    }

    private void BtnUnlockLifetimeDirectly_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        string hwid = _licenseService.GetMachineHardwareId();
        // Generates a lifetime key for this machine and applies it immediately. The key is also
        // shown in the box so it stays visible.
        string lifetimeKey = _licenseService.GenerateActivationKey(hwid, DateTime.UtcNow.AddYears(100), isLifetime: true);
        TxtGeneratedKey.Text = lifetimeKey;
        
        // This overload takes no company name, unlike the one used by the activation dialog.
        bool ok = _licenseService.ValidateAndApplyActivationKey(lifetimeKey, out string msg);
        MessageBox.Show(msg, "License Activated", MessageBoxButton.OK, MessageBoxImage.Information);
        if (ok)
        {
            DialogResult = true;
            Close();
        }
    }

    private void BtnChangePassword_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        string newPass = TxtNewMasterPassword.Password.Trim();
        // Length is measured after Trim, so "  abcd  " counts as 4 characters and is refused.
        if (string.IsNullOrWhiteSpace(newPass) || newPass.Length < 6)
        {
            MessageBox.Show("New password must be at least 6 characters long.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The password change goes through the same service call as an extension, with 30 days and
        // the new password. Its result and message are discarded.
        _ = _licenseService.ResetLicenseWithMasterPassword(TxtMasterPassword.Password, 30, newPass, out _);
        MessageBox.Show("Master Deployer Password updated successfully!", "Password Changed", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The export runs behind the same authentication check that guards the other actions.
    /// </summary>
    private async void BtnExportExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!_isAuthenticated) return;
        try
        {
            // The service returns the path of the file it wrote. Opening it with UseShellExecute
            // hands the file to whatever application the system associates with it.
            string path = await _excelService.SyncAllDataToExcelAsync();
            if (MessageBox.Show($"All accounts, transactions, inventory, and ledger data exported to:\n{path}\n\nDo you want to open the Excel file now?", 
                "Excel Sync Completed", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error during Excel sync: {ex.Message}", "Excel Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false to the caller.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
