/*
 * Creates or edits a customer in a dialog. A null id goes to create mode, where Save builds a DTO
 * with a generated code and passes it to the sales service. An id goes to edit mode: the record is
 * loaded from the database context into the text boxes, and Save writes the form back to a freshly
 * fetched entity and saves the context. DialogResult becomes true only after a save completes;
 * Cancel sets it to false.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;

namespace SaaS.Desktop.Dialogs;

public partial class CustomerDialogWindow : Window
{
    /// <summary>
    /// Used only when creating; edits skip the service and go straight through the context.
    /// </summary>
    private readonly ISalesService _salesService;
    private readonly IApplicationDbContext _context;
    private readonly int? _customerId;

    public CustomerDialogWindow(int? customerId = null)
    {
        InitializeComponent();
        // Services are resolved from the application container, so the dialog needs only an
        // optional customer id.
        _salesService = App.Services.GetRequiredService<ISalesService>();
        _context = App.Services.GetRequiredService<IApplicationDbContext>();
        _customerId = customerId;

        if (_customerId.HasValue)
        {
            TxtTitle.Text = "✏️ Edit Customer";
            // Not awaited; the window may appear before the fields are populated.
            LoadCustomerDetails(_customerId.Value);
        }
    }

    /// <summary>
    /// Async void because it starts from the constructor; exceptions are handled here.
    /// </summary>
    private async void LoadCustomerDetails(int id)
    {
        try
        {
            var c = await _context.Customers.FirstOrDefaultAsync(x => x.Id == id);
            // An unknown id leaves the fields empty under the edit title; a later save then
            // reports that the customer no longer exists.
            if (c != null)
            {
                TxtName.Text = c.Name;
                TxtPhone.Text = c.Phone ?? string.Empty;
                TxtEmail.Text = c.Email ?? string.Empty;
                // "N2" adds group separators, e.g. 2500 becomes "2,500.00".
                TxtCreditLimit.Text = c.CreditLimit.ToString("N2");
                TxtCreditDays.Text = c.PaymentTermDays.ToString();
                TxtTaxNumber.Text = c.TaxNumber ?? string.Empty;
                TxtAddress.Text = c.BillingAddress ?? string.Empty;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading customer: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtName.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Please enter customer name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Parse failures are ignored, so empty or invalid entries save as 0 credit limit and 0
        // days.
        decimal.TryParse(TxtCreditLimit.Text, out var creditLimit);
        // The decimal parse above accepts the group separators that loading writes, so "2,500.00"
        // reads back as 2500. Days must be a whole number: "30.5" fails and saves as 0.
        int.TryParse(TxtCreditDays.Text, out var creditDays);

        try
        {
            if (_customerId.HasValue)
            {
                // The record is fetched again rather than reusing the loaded one; the assignments
                // below change this instance, and SaveChangesAsync writes them.
                var customer = await _context.Customers.FirstOrDefaultAsync(c => c.Id == _customerId.Value);
                if (customer != null)
                {
                    customer.Name = name;
                    // Optional fields are stored as trimmed text, so a cleared box saves an empty
                    // string rather than null.
                    customer.Phone = TxtPhone.Text.Trim();
                    customer.Email = TxtEmail.Text.Trim();
                    customer.CreditLimit = creditLimit;
                    customer.PaymentTermDays = creditDays;
                    customer.TaxNumber = TxtTaxNumber.Text.Trim();
                    customer.BillingAddress = TxtAddress.Text.Trim();

                    await _context.SaveChangesAsync();
                    MessageBox.Show("Customer updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("This customer no longer exists; nothing was saved.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returning here skips DialogResult, so the dialog stays open.
                    return;
                }
            }
            else
            {
                // The code is "CUST-" plus the local clock's two-digit year, month, day, hour,
                // minute and second, so it changes at most once per second.
                var dto = new CreateCustomerDto
                {
                    Code = $"CUST-{DateTime.Now:yyMMddHHmmss}",
                    Name = name,
                    Phone = TxtPhone.Text.Trim(),
                    Email = TxtEmail.Text.Trim(),
                    CreditLimit = creditLimit,
                    PaymentTermDays = creditDays,
                    TaxNumber = TxtTaxNumber.Text.Trim(),
                    BillingAddress = TxtAddress.Text.Trim()
                };

                await _salesService.CreateCustomerAsync(dto);
                MessageBox.Show("Customer created successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            // Set only after a successful save, letting callers refresh on a true result.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure leaves DialogResult unset and the dialog open, so the user can correct
            // the input and retry.
            MessageBox.Show("Error saving customer: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult works only on a window opened with ShowDialog; WPF throws
        // otherwise.
        DialogResult = false;
        Close();
    }
}
