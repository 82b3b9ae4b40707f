/*
 * Dialog for activating a licence on this machine with a key, or starting the one-time three-day
 * demo. The constructor shows the machine's hardware ID, prefills the company name from the
 * current licence status, and enables or disables the demo button according to whether the demo
 * was used. Activation sends the key and company name to the licence service. On success it also
 * renames tenant 1 and that tenant's head-office branch to the company name in the database.
 * DialogResult is true after a successful activation or demo start, and false when the dialog is
 * closed.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using SaaS.Application.Interfaces;
using SaaS.Infrastructure.Persistence;
using SaaS.Domain.Entities;

namespace SaaS.Desktop.Dialogs;

/// <summary>
/// Interaction logic for ActivationKeyDialogWindow.xaml
/// </summary>
public partial class ActivationKeyDialogWindow : Window
{
    private readonly ILicenseSecurityService _licenseService;

    public ActivationKeyDialogWindow()
    {
        InitializeComponent();
        _licenseService = App.Services.GetRequiredService<ILicenseSecurityService>();
        // This hardware ID is what the copy button puts on the clipboard, so a key can be issued
        // for this machine.
        TxtHwid.Text = _licenseService.GetMachineHardwareId();
        
        // Only a non-blank stored company name is shown, so an unregistered install starts with an
        // empty box.
        var status = _licenseService.GetLicenseStatus();
        if (!string.IsNullOrWhiteSpace(status.CompanyName))
        {
            TxtCompanyName.Text = status.CompanyName;
        }
        
        RefreshDemoState();
    }

    /// <summary>
    /// The status is fetched anew on each call rather than kept, so the buttons reflect any demo
    /// started or refused since the window opened.
    /// </summary>
    private void RefreshDemoState()
    {
        var status = _licenseService.GetLicenseStatus();
        if (status.HasUsedDemo)
        {
            BtnStartDemo.IsEnabled = false;
            BtnStartDemo.Content = "❌ Demo Expired/Used";
            TxtDemoStatus.Text = "⛔ 3-Day Demo already consumed on this system.";
            TxtDemoStatus.Foreground = System.Windows.Media.Brushes.Crimson;
        }
        else
        {
            BtnStartDemo.IsEnabled = true;
            BtnStartDemo.Content = "⚡ Start Demo";
            TxtDemoStatus.Text = "Test all modules free for 3 days (one-time per machine).";
            // BrushConverter parses the hex colour string into a brush; the null-forgiving
            // operator is used because this literal is a valid colour.
            TxtDemoStatus.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString("#475569")!;
        }
    }

    private void BtnStartDemo_Click(object sender, RoutedEventArgs e)
    {
        // The service decides whether the demo may start and supplies the message for both
        // outcomes.
        bool success = _licenseService.StartThreeDayDemo(out string message);
        if (success)
        {
            MessageBox.Show(message, "⚡ 3-Day Demo Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        else
        {
            MessageBox.Show(message, "Demo Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            // After a refusal the state is read again, since the service may now report the demo
            // as used and the button must be disabled.
            RefreshDemoState();
        }
    }

    private void BtnCopyHwid_Click(object sender, RoutedEventArgs e)
    {
        System.Windows.Clipboard.SetText(TxtHwid.Text);
        MessageBox.Show("Hardware ID copied to clipboard! Share this with your vendor/admin to get your activation key.", "Copied", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnActivate_Click(object sender, RoutedEventArgs e)
    {
        // Clearing first means only the current attempt's message stays visible.
        TxtStatus.Text = string.Empty;
        string companyName = TxtCompanyName.Text.Trim();
        if (string.IsNullOrWhiteSpace(companyName))
        {
            TxtStatus.Text = "Please enter your Company / Business Name.";
            TxtCompanyName.Focus();
            return;
        }

        string key = TxtKey.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            TxtStatus.Text = "Please enter or paste your activation key.";
            TxtKey.Focus();
            return;
        }

        // The company name is passed along with the key, so the service has both the key and the
        // registered name.
        bool success = _licenseService.ValidateAndApplyActivationKey(key, companyName, out string message);
        if (success)
        {
            // Update tenant name in database
            try
            {
                // A new scope supplies its own AppDbContext, which is disposed when the try block
                // ends.
                using var scope = App.Services.CreateScope();
                var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // IgnoreQueryFilters bypasses the context's global query filters, so tenant 1 and
                // its branch are found whatever filters are active.
                var tenant = dbContext.Tenants.IgnoreQueryFilters().FirstOrDefault(t => t.Id == 1);
                if (tenant != null)
                {
                    tenant.Name = companyName;
                    var branch = dbContext.Branches.IgnoreQueryFilters().FirstOrDefault(b => b.TenantId == tenant.Id && b.IsHeadOffice);
                    if (branch != null)
                    {
                        branch.Name = companyName + " (Head Office)";
                    }
                    // A single SaveChanges writes both renames together. If no tenant 1 exists,
                    // nothing is written.
                    dbContext.SaveChanges();
                }
            }
            catch { }

            // This message is shown even if the database rename threw, because that exception is
            // caught and ignored above.
            MessageBox.Show($"✅ License Successfully Activated for:\n{companyName}\n\n{message}", "DorvoNex ERP Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        else
        {
            // On a rejected key the dialog stays open and shows the service's reason inline
            // instead of in a message box.
            TxtStatus.Text = message;
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
