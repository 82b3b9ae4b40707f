/*
 * A WPF dialog that creates a vendor or edits an existing one, depending on whether a vendor id
 * was passed in. In edit mode the constructor starts filling the form from the database context.
 * Saving writes edits straight onto the tracked vendor entity, while new vendors are sent to the
 * purchase service as a DTO. Services come from App.Services when the window is built, and the
 * caller reads the outcome from DialogResult.
 */
using System;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;

namespace SaaS.Desktop.Dialogs
{
    public partial class VendorDialogWindow : Window
    {
        private readonly IPurchaseService _purchaseService;
        private readonly IApplicationDbContext _context;
        /// <summary>
        /// Null puts the dialog in create mode; any value puts it in edit mode for that vendor, for
        /// the whole life of the window.
        /// </summary>
        private readonly int? _vendorId;

        public VendorDialogWindow(int? vendorId = null)
        {
            InitializeComponent();
            _purchaseService = App.Services.GetRequiredService<IPurchaseService>();
            _context = App.Services.GetRequiredService<IApplicationDbContext>();
            _vendorId = vendorId;

            if (_vendorId.HasValue)
            {
                TxtTitle.Text = "✏️ Edit Vendor";
                // LoadVendorDetails is async void, so the constructor returns and the window can
                // appear before the query finishes and the boxes are filled.
                LoadVendorDetails(_vendorId.Value);
            }
        }

        private async void LoadVendorDetails(int id)
        {
            try
            {
                var v = await _context.Vendors.FirstOrDefaultAsync(x => x.Id == id);
                // When no vendor has this id, the form is left unchanged and no message is shown,
                // though the title already says edit.
                if (v != null)
                {
                    TxtName.Text = v.Name;
                    // Nullable columns are turned into empty strings so the text boxes never get
                    // null.
                    TxtPhone.Text = v.Phone ?? string.Empty;
                    TxtEmail.Text = v.Email ?? string.Empty;
                    TxtCreditDays.Text = v.PaymentTermDays.ToString();
                    TxtTaxNumber.Text = v.TaxNumber ?? string.Empty;
                    TxtAddress.Text = v.Address ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // An async void method has no caller to pass errors to, so they are handled here.
                // The form keeps whatever it held.
                MessageBox.Show($"Error loading vendor: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtName.Text.Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter vendor business name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int creditDays = 0;
            // A failed parse leaves creditDays at 0, so blank or "abc" saves as 0. "-5" parses and
            // is stored as -5.
            int.TryParse(TxtCreditDays.Text, out creditDays);

            try
            {
                if (_vendorId.HasValue)
                {
                    // The vendor is fetched again so the context tracks it, and SaveChangesAsync
                    // writes the changed properties. Empty optional boxes are stored as empty
                    // strings, not null.
                    var v = await _context.Vendors.FirstOrDefaultAsync(v => v.Id == _vendorId.Value);
                    if (v != null)
                    {
                        v.Name = name;
                        v.Phone = TxtPhone.Text.Trim();
                        v.Email = TxtEmail.Text.Trim();
                        v.PaymentTermDays = creditDays;
                        v.TaxNumber = TxtTaxNumber.Text.Trim();
                        v.Address = TxtAddress.Text.Trim();
                        await _context.SaveChangesAsync();
                        MessageBox.Show("Vendor updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        // Returning here skips DialogResult and Close, so the dialog stays open.
                        MessageBox.Show("This vendor no longer exists; nothing was saved.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                else
                {
                    // The code takes the local date and time to the second; a vendor created on
                    // 2026-12-14 at 14:07:32 gets "VEND-261214140732".
                    var dto = new CreateVendorDto
                    {
                        Code = $"VEND-{DateTime.Now:yyMMddHHmmss}",
                        Name = name,
                        Phone = TxtPhone.Text.Trim(),
                        Email = TxtEmail.Text.Trim(),
                        PaymentTermDays = creditDays,
                        TaxNumber = TxtTaxNumber.Text.Trim(),
                        Address = TxtAddress.Text.Trim()
                    };
                    await _purchaseService.CreateVendorAsync(dto);
                    MessageBox.Show("Vendor created successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                // This line is reached only when no exception was thrown and nothing was missing,
                // so the caller sees true only after a save completed.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // The dialog stays open with the entered values, so the user can correct them and
                // save again.
                MessageBox.Show($"Error saving vendor: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that nothing was saved.
            DialogResult = false;
            Close();
        }
    }
}
