/*
 * Builds a sales invoice in a WPF dialog from a chosen customer and editable product lines, then
 * creates and posts it through the sales service. The constructor resolves services from the app
 * container and starts an async load. That load fills the customer and product lookups, then
 * either copies lines from an existing invoice read straight from the database or adds one default
 * line. Each line model reports edits through a callback that recomputes the grand total. Saving
 * validates the input, sends only lines with a positive quantity, creates the invoice once, posts
 * it, and cancels the source invoice when editing rather than duplicating.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Infrastructure.Persistence;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace SaaS.Desktop.Dialogs
{
    /// <summary>
    /// Interaction logic for SalesInvoiceDialogWindow.xaml
    /// </summary>
    public partial class SalesInvoiceDialogWindow : Window
    {
        /// <summary>
        /// All three services are resolved from App.Services in the constructor rather than
        /// injected.
        /// </summary>
        private readonly ISalesService _salesService;
        private readonly IInventoryService _inventoryService;
        private readonly ITenantContext _tenantContext;
        /// <summary>
        /// Id of the invoice to prefill from; null opens a blank invoice.
        /// </summary>
        private int? _sourceInvoiceId;
        /// <summary>
        /// When true the source invoice is left alone and the notes are marked as a copy; when
        /// false, saving cancels the source.
        /// </summary>
        private readonly bool _isDuplicate;
        /// <summary>
        /// Set only when the source invoice is found on load, so a missing source never triggers a
        /// cancel on save.
        /// </summary>
        private Guid? _sourceInvoicePublicId;
        /// <summary>
        /// Holds the first successfully created invoice so a later save attempt reuses it instead
        /// of creating a second one.
        /// </summary>
        private SalesInvoiceDto? _createdInvoice;

        public List<CustomerLookupItem> CustomersList { get; private set; } = new();
        public List<ProductLookupItem> ProductsList { get; private set; } = new();
        /// <summary>
        /// Bound to IcLines in the constructor; every entry is made through CreateNewLine so it
        /// carries the total callback.
        /// </summary>
        public ObservableCollection<InvoiceLineModel> Lines { get; set; } = new();

        /// <summary>
        /// Chains with a null source, so this opens an empty new invoice.
        /// </summary>
        public SalesInvoiceDialogWindow() : this(null)
        {
        }

        public SalesInvoiceDialogWindow(int? sourceInvoiceId, bool isDuplicate = false)
        {
            // Must run before the named controls such as DpDate are touched, since it creates
            // them.
            InitializeComponent();
            _sourceInvoiceId = sourceInvoiceId;
            _isDuplicate = isDuplicate;
            _salesService = App.Services.GetRequiredService<ISalesService>();
            _inventoryService = App.Services.GetRequiredService<IInventoryService>();
            _tenantContext = App.Services.GetRequiredService<ITenantContext>();

            // Defaults to today with a due date 30 days later.
            DpDate.SelectedDate = DateTime.Now;
            DpDueDate.SelectedDate = DateTime.Now.AddDays(30);
            IcLines.ItemsSource = Lines;
            // Lets XAML bindings reach the lookup lists on this window.
            DataContext = this;
            
            // LoadData is async void, so the constructor returns before the lookups are filled;
            // its own catch handles load errors.
            LoadData();
        }

        private async void LoadData()
        {
            try
            {
                // Load Customers
                var customers = await _salesService.GetCustomersAsync();
                // Only active customers are offered, shown as code and name.
                CustomersList = customers
                    .Where(c => c.IsActive)
                    .Select(c => new CustomerLookupItem
                    {
                        Id = c.Id,
                        DisplayName = $"{c.Code} - {c.Name}"
                    }).ToList();
                CboCustomer.ItemsSource = CustomersList;
                CboCustomer.DisplayMemberPath = "DisplayName";
                // Makes SelectedValue the customer's int Id, which BtnSave_Click casts directly.
                CboCustomer.SelectedValuePath = "Id";
                if (CustomersList.Any())
                {
                    CboCustomer.SelectedIndex = 0;
                }

                // Load Products
                var products = await _inventoryService.GetProductsAsync();
                // Only active products are kept, so a copied line whose product is now inactive
                // falls back to the first active product below.
                ProductsList = products
                    .Where(p => p.IsActive)
                    .Select(p => new ProductLookupItem
                    {
                        Id = p.Id,
                        DisplayName = $"{p.SKU} - {p.Name} (₨ {p.SalesPrice:N2})",
                        SalesPrice = p.SalesPrice
                    }).ToList();

                // Prefill from the source invoice
                if (_sourceInvoiceId.HasValue)
                {
                    // A separate scope gives its own AppDbContext, disposed when LoadData leaves
                    // this block.
                    using var scope = App.Services.CreateScope();
                    var dbContext = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    // Lines are included so they can be copied into line models.
                    var srcInvoice = await dbContext.SalesInvoices
                        .Include(i => i.Lines)
                        .FirstOrDefaultAsync(i => i.Id == _sourceInvoiceId.Value);

                    if (srcInvoice != null)
                    {
                        _sourceInvoicePublicId = srcInvoice.PublicId;
                        CboCustomer.SelectedValue = srcInvoice.CustomerId;
                        // A duplicate gets its notes prefixed with the source invoice number; an
                        // edit keeps the notes unchanged.
                        TxtNotes.Text = _isDuplicate ? $"[Duplicate of #{srcInvoice.InvoiceNumber}] {srcInvoice.Notes}" : srcInvoice.Notes;

                        // Clears any existing rows before the source lines are copied in.
                        Lines.Clear();
                        foreach (var srcLine in srcInvoice.Lines)
                        {
                            var modelLine = CreateNewLine();
                            // If no active product exists at all, ProductId stays 0 and the line
                            // is later saved with a null product.
                            if (srcLine.ProductId.HasValue && ProductsList.Any(p => p.Id == srcLine.ProductId.Value))
                            {
                                modelLine.ProductId = srcLine.ProductId.Value;
                            }
                            else if (ProductsList.Any())
                            {
                                modelLine.ProductId = ProductsList.First().Id;
                            }
                            // The "0.##" format drops trailing zeros and rounds to two places,
                            // e.g. 3m gives "3" and 1.234m gives "1.23".
                            modelLine.QuantityText = srcLine.Quantity.ToString("0.##");
                            // The source invoice's own unit price is kept, not the product's
                            // current sales price.
                            modelLine.UnitPriceText = srcLine.UnitPrice.ToString("0.##");
                            Lines.Add(modelLine);
                        }

                        RecalculateGrandTotal();
                        // Skips the default first line that a blank invoice gets.
                        return;
                    }
                }

                // Default first line
                var firstLine = CreateNewLine();
                if (ProductsList.Any())
                {
                    firstLine.ProductId = ProductsList.First().Id;
                    firstLine.UnitPriceText = ProductsList.First().SalesPrice.ToString("0.##");
                }
                Lines.Add(firstLine);
                RecalculateGrandTotal();
            }
            catch (Exception ex)
            {
                // Appends the inner exception message when there is one.
                var details = ex.InnerException != null ? $"{ex.Message}\nDetails: {ex.InnerException.Message}" : ex.Message;
                MessageBox.Show($"Error loading customers/products: {details}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private InvoiceLineModel CreateNewLine()
        {
            // The callback ties every property edit on the line to a fresh grand total.
            return new InvoiceLineModel { OnChanged = () => RecalculateGrandTotal() };
        }

        /// <summary>
        /// New rows default to the first active product at its sales price, or to an empty product
        /// with price 0.00.
        /// </summary>
        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            var newLine = CreateNewLine();
            if (ProductsList.Any())
            {
                newLine.ProductId = ProductsList.First().Id;
                newLine.UnitPriceText = ProductsList.First().SalesPrice.ToString("0.##");
            }
            Lines.Add(newLine);
            RecalculateGrandTotal();
        }

        private void BtnRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // Each remove button's Tag carries the line it belongs to.
            if (sender is Button btn && btn.Tag is InvoiceLineModel lineModel)
            {
                // Keeps at least one row so the invoice never becomes empty.
                if (Lines.Count <= 1)
                {
                    MessageBox.Show("An invoice requires at least 1 product line item.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Lines.Remove(lineModel);
                RecalculateGrandTotal();
            }
        }

        private void CboProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.DataContext is InvoiceLineModel lineModel)
            {
                // SelectedValue is null when nothing is selected, so the price is left unchanged.
                // The binding's first selection (a new row, or a prefilled one) removes nothing
                // and keeps the line's own price.
                if (e.RemovedItems.Count > 0 && combo.SelectedValue is int prodId)
                {
                    var product = ProductsList.FirstOrDefault(x => x.Id == prodId);
                    if (product != null)
                    {
                        // Choosing another product replaces the unit price with that product's
                        // current sales price, overwriting anything typed.
                        lineModel.UnitPriceText = product.SalesPrice.ToString("0.##");
                        RecalculateGrandTotal();
                    }
                }
            }
        }

        /// <summary>
        /// Unparseable text counts as 0, e.g. rows 2 × 150 and "abc" × 10 give a total of 300.00.
        /// </summary>
        private void RecalculateGrandTotal()
        {
            var total = Lines.Sum(l => l.LineTotal);
            TxtGrandTotal.Text = $"₨ {total:N2}";
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // SelectedValue is null when no customer is selected, including when the customer list
            // is empty.
            if (CboCustomer.SelectedValue == null)
            {
                MessageBox.Show("Please select a valid customer.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Rows with zero, negative or unparseable quantity are allowed here but are left out
            // of the DTO below.
            if (!Lines.Any() || Lines.All(l => l.Quantity <= 0))
            {
                MessageBox.Show("Please add at least one line with a valid quantity.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var customerId = (int)CboCustomer.SelectedValue;
            // ProductId 0 becomes null; the description is the product's display text, price
            // included, or "Standard Item" when no product matches.
            var createDto = new CreateSalesInvoiceDto
            {
                CustomerId = customerId,
                InvoiceDate = DpDate.SelectedDate ?? DateTime.Now,
                DueDate = DpDueDate.SelectedDate ?? DateTime.Now.AddDays(30),
                Notes = TxtNotes.Text.Trim(),
                Lines = Lines.Where(l => l.Quantity > 0).Select(l => new CreateSalesInvoiceLineDto
                {
                    ProductId = l.ProductId > 0 ? l.ProductId : null,
                    ItemDescription = ProductsList.FirstOrDefault(x => x.Id == l.ProductId)?.DisplayName ?? "Standard Item",
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice
                }).ToList()
            };

            try
            {
                // Create and post directly
                var invoice = _createdInvoice ??= await _salesService.CreateInvoiceAsync(createDto);
                // Posting is a separate call after creation. If it throws, the invoice has already
                // been created, and the dialog stays open with the error; saving again posts that
                // invoice instead of creating another.
                await _salesService.PostInvoiceAsync(invoice.PublicId);
                // Editing replaces the source invoice: it is cancelled through the service, which
                // reverses its stock, ledger and receivable.
                if (_sourceInvoicePublicId.HasValue && !_isDuplicate)
                    await _salesService.CancelInvoiceAsync(_sourceInvoicePublicId.Value, $"Replaced by Invoice #{invoice.InvoiceNumber}");

                MessageBox.Show($"Sales Invoice {invoice.InvoiceNumber} created and posted successfully! Total: ₨ {invoice.GrandTotal:N2}.", "Invoice Created", MessageBoxButton.OK, MessageBoxImage.Information);
                
                // Reports success to the caller before closing.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // _createdInvoice may already be set here, so the next save will only retry
                // posting and cancelling.
                var details = ex.InnerException != null ? $"{ex.Message}\n\nDetails: {ex.InnerException.Message}" : ex.Message;
                MessageBox.Show($"Error creating sales invoice: {details}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Reports that nothing was saved; an invoice already created by an earlier failed save
            // is left as it is.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Lookup row for the customer combo; Id is the selected value.
        /// </summary>
        public class CustomerLookupItem
        {
            public int Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        /// <summary>
        /// Lookup row for products; SalesPrice fills a line's unit price when its product is
        /// chosen.
        /// </summary>
        public class ProductLookupItem
        {
            public int Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
            public decimal SalesPrice { get; set; }
        }

        /// <summary>
        /// Keeps quantity and price as the raw text typed by the user and parses them on every
        /// read, so invalid input never throws.
        /// </summary>
        public class InvoiceLineModel : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler? PropertyChanged;
            public Action? OnChanged { get; set; }

            private int _productId;
            public int ProductId
            {
                get => _productId;
                // Changing the product alone does not refresh LineTotalDisplay; price changes
                // arrive through UnitPriceText.
                set { _productId = value; OnPropertyChanged(nameof(ProductId)); OnChanged?.Invoke(); }
            }

            /// <summary>
            /// New rows start at quantity 1 and price 0.00.
            /// </summary>
            private string _quantityText = "1";
            public string QuantityText
            {
                get => _quantityText;
                set { _quantityText = value; OnPropertyChanged(nameof(QuantityText)); OnPropertyChanged(nameof(LineTotalDisplay)); OnChanged?.Invoke(); }
            }

            private string _unitPriceText = "0.00";
            public string UnitPriceText
            {
                get => _unitPriceText;
                set { _unitPriceText = value; OnPropertyChanged(nameof(UnitPriceText)); OnPropertyChanged(nameof(LineTotalDisplay)); OnChanged?.Invoke(); }
            }

            /// <summary>
            /// Parsing uses the current culture; failed parses yield 0.
            /// </summary>
            public decimal Quantity => decimal.TryParse(_quantityText, out var qty) ? qty : 0;
            public decimal UnitPrice => decimal.TryParse(_unitPriceText, out var up) ? up : 0;
            /// <summary>
            /// For example "3" × "12.50" gives 37.50, shown as "₨ 37.50".
            /// </summary>
            public decimal LineTotal => Quantity * UnitPrice;
            public string LineTotalDisplay => $"₨ {LineTotal:N2}";

            /// <summary>
            /// Callers here pass the property name explicitly, so CallerMemberName is not relied
            /// on.
            /// </summary>
            protected void OnPropertyChanged([CallerMemberName] string? name = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
