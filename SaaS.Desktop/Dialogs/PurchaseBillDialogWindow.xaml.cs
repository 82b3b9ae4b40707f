/*
 * Runs a window for entering a vendor purchase bill, either blank or prefilled from an existing
 * bill that is being edited or duplicated. The constructor resolves services from the application
 * container and starts loading active vendors and products, which fill the lookups and seed the
 * line list. Each line's edits call back into the grand total recalculation through its OnChanged
 * hook. Saving checks the vendor and quantities, builds a create DTO from the lines, then creates
 * and posts the bill, and when editing rather than duplicating it cancels the source bill
 * afterwards. The created bill is kept in a field so that a retried save reuses it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Infrastructure.Persistence;

namespace SaaS.Desktop.Dialogs
{
    public partial class PurchaseBillDialogWindow : Window
    {
        private readonly IPurchaseService _purchaseService;
        private readonly IInventoryService _inventoryService;
        private readonly ITenantContext _tenantContext;
        /// <summary>
        /// When set, LoadData copies this bill's vendor, invoice number, notes and lines into the
        /// form.
        /// </summary>
        private int? _sourceBillId;
        /// <summary>
        /// Decides whether save cancels the source bill (edit) or leaves it alone (duplicate).
        /// </summary>
        private readonly bool _isDuplicate;
        /// <summary>
        /// Filled only once the source bill is found; save needs it to cancel that bill by its
        /// public id.
        /// </summary>
        private Guid? _sourceBillPublicId;
        /// <summary>
        /// Set after CreateBillAsync succeeds and never cleared, so a save retried after a failed
        /// post reuses this bill.
        /// </summary>
        private PurchaseBillDto? _createdBill;

        /// <summary>
        /// Both lookup lists are replaced whole in LoadData and stay empty until it completes.
        /// </summary>
        public List<VendorLookupItem> VendorsList { get; private set; } = new();
        public List<ProductLookupItem> ProductsList { get; private set; } = new();
        /// <summary>
        /// Bound to IcLines; every item comes from CreateNewLine, so its OnChanged points at
        /// RecalculateGrandTotal.
        /// </summary>
        public ObservableCollection<BillLineModel> Lines { get; set; } = new();

        public class VendorLookupItem
        {
            public int Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
        }

        public class ProductLookupItem
        {
            public int Id { get; set; }
            public string DisplayName { get; set; } = string.Empty;
            public decimal CostPrice { get; set; }
        }

        /// <summary>
        /// Keeps quantity and unit cost as raw text so the user can type freely, and parses them
        /// only when read. Each setter raises change notifications and then OnChanged, which keeps
        /// the window total current.
        /// </summary>
        public class BillLineModel : System.ComponentModel.INotifyPropertyChanged
        {
            private int _productId;
            private string _quantityText = "1";
            private string _unitCostText = "0.00";

            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
            public Action? OnChanged { get; set; }

            public int ProductId { get => _productId; set { _productId = value; OnPropertyChanged(); OnChanged?.Invoke(); } }
            /// <summary>
            /// Quantity and cost changes also notify LineTotalDisplay, because that value is
            /// derived and has no setter of its own.
            /// </summary>
            public string QuantityText { get => _quantityText; set { _quantityText = value; OnPropertyChanged(); OnPropertyChanged(nameof(LineTotalDisplay)); OnChanged?.Invoke(); } }
            public string UnitCostText { get => _unitCostText; set { _unitCostText = value; OnPropertyChanged(); OnPropertyChanged(nameof(LineTotalDisplay)); OnChanged?.Invoke(); } }

            /// <summary>
            /// Parsed with the current culture; text that does not parse counts as 0, so such a
            /// line adds nothing to the total and is dropped at save.
            /// </summary>
            public decimal Quantity => decimal.TryParse(_quantityText, out var q) ? q : 0;
            public decimal UnitCost => decimal.TryParse(_unitCostText, out var c) ? c : 0;
            /// <summary>
            /// For example, quantity "2.5" and cost "40" give 100, which shows as "₨ 100.00"
            /// through the N2 format.
            /// </summary>
            public decimal LineTotal => Quantity * UnitCost;
            public string LineTotalDisplay => $"₨ {LineTotal:N2}";

            protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }


        /// <summary>
        /// Opens a blank new bill with no source.
        /// </summary>
        public PurchaseBillDialogWindow() : this(null) { }

        public PurchaseBillDialogWindow(int? sourceBillId, bool isDuplicate = false)
        {
            InitializeComponent();

            _sourceBillId = sourceBillId;
            _isDuplicate = isDuplicate;
            _purchaseService = App.Services.GetRequiredService<IPurchaseService>();
            _inventoryService = App.Services.GetRequiredService<IInventoryService>();
            _tenantContext = App.Services.GetRequiredService<ITenantContext>();

            // The bill date defaults to now and the due date to 30 days later; save falls back to
            // the same values if a picker is cleared.
            DpDate.SelectedDate = DateTime.Now;
            DpDueDate.SelectedDate = DateTime.Now.AddDays(30);
            IcLines.ItemsSource = Lines;

            // The window is its own DataContext so XAML bindings can reach VendorsList,
            // ProductsList and Lines.
            this.DataContext = this;
            // LoadData is async void, so the constructor returns at its first await and the lists
            // fill in later; its errors appear in a message box instead of reaching the caller.
            LoadData();
        }


        private async void LoadData()
        {
            try
            {
                // Load active vendors
                var vendors = await _purchaseService.GetVendorsAsync();
                // Inactive vendors are left out, and each entry shows its code and name together.
                VendorsList = vendors.Where(v => v.IsActive).Select(v => new VendorLookupItem
                {
                    Id = v.Id,
                    DisplayName = $"{v.Code} - {v.Name}"
                }).ToList();

                CboVendor.ItemsSource = VendorsList;
                CboVendor.DisplayMemberPath = "DisplayName";
                CboVendor.SelectedValuePath = "Id";
                // The first vendor is preselected; a source bill below overrides this choice.
                if (VendorsList.Any()) CboVendor.SelectedIndex = 0;

                // Load active stock items (products)
                var products = await _inventoryService.GetProductsAsync();
                // Products load before the prefill because source lines are matched against this
                // list.
                ProductsList = products.Where(p => p.IsActive).Select(p => new ProductLookupItem
                {
                    Id = p.Id,
                    DisplayName = $"{p.SKU} - {p.Name} (₨ {p.CostPrice:N2})",
                    CostPrice = p.CostPrice
                }).ToList();

                if (_sourceBillId.HasValue)
                {
                    // The source bill and its lines are read straight from a scoped AppDbContext,
                    // which is disposed when the enclosing block ends.
                    using var scope = App.Services.CreateScope();
                    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    var sourceBill = await db.PurchaseBills.Include(b => b.Lines).FirstOrDefaultAsync(b => b.Id == _sourceBillId.Value);
                    // If no bill has that id, execution falls through to the single default line,
                    // as for a new bill.
                    if (sourceBill != null)
                    {
                        _sourceBillPublicId = sourceBill.PublicId;
                        CboVendor.SelectedValue = sourceBill.VendorId;
                        // A duplicate gets "-DUP" on the vendor invoice number and a note prefix
                        // naming the source bill number; an edit copies both unchanged.
                        TxtVendorInvNo.Text  = _isDuplicate ? sourceBill.VendorInvoiceNo + "-DUP" : sourceBill.VendorInvoiceNo;
                        TxtNotes.Text        = _isDuplicate ? "[Duplicate of #" + sourceBill.BillNumber + "] " + sourceBill.Notes : sourceBill.Notes;
                        Lines.Clear();
                        foreach (var sourceLine in sourceBill.Lines)
                        {
                            var newLine = CreateNewLine();
                            // A source line whose product is missing or inactive falls back to the
                            // first active product; with no products at all it keeps ProductId 0,
                            // which save sends as no product.
                            if (sourceLine.ProductId.HasValue && ProductsList.Any(p => p.Id == sourceLine.ProductId.Value))
                                newLine.ProductId = sourceLine.ProductId.Value;
                            else if (ProductsList.Any()) newLine.ProductId = ProductsList.First().Id;
                            // The format "0.##" drops trailing zeros, so 5.00 becomes "5" and
                            // 12.50 becomes "12.5".
                            newLine.QuantityText = sourceLine.Quantity.ToString("0.##");
                            newLine.UnitCostText = sourceLine.UnitPrice.ToString("0.##");
                            Lines.Add(newLine);
                        }
                        RecalculateGrandTotal();
                        // Returning here skips the default line that a new bill gets.
                        return;
                    }
                }

                // Add initial line
                var initial = CreateNewLine();
                // A new bill starts with one line on the first active product, priced at that
                // product's cost.
                if (ProductsList.Any())
                {
                    initial.ProductId = ProductsList.First().Id;
                    initial.UnitCostText = ProductsList.First().CostPrice.ToString("0.##");
                }
                Lines.Add(initial);
                RecalculateGrandTotal();
            }
            catch (Exception ex)
            {
                // Only one level of inner exception is added to the message.
                string innerMsg = ex.InnerException != null ? $"{ex.Message}\nDetails: {ex.InnerException.Message}" : ex.Message;
                MessageBox.Show("Error loading vendors/products: " + innerMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        /// <summary>
        /// Lines are created through here so that their edits recompute the grand total.
        /// </summary>
        private BillLineModel CreateNewLine()
        {
            return new BillLineModel
            {
                OnChanged = RecalculateGrandTotal
            };
        }

        private void BtnAddLine_Click(object sender, RoutedEventArgs e)
        {
            var newLine = CreateNewLine();
            // New lines default to the first active product and its cost, just as the initial line
            // does.
            if (ProductsList.Any())
            {
                newLine.ProductId = ProductsList.First().Id;
                newLine.UnitCostText = ProductsList.First().CostPrice.ToString("0.##");
            }
            Lines.Add(newLine);
            RecalculateGrandTotal();
        }

        /// <summary>
        /// This also fires when SelectedValue is set through the binding, including during prefill,
        /// with nothing removed; only a change from one product to another sets the cost, so a
        /// source line's stored unit price stays.
        /// </summary>
        private void CboProduct_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox cb && cb.DataContext is BillLineModel line)
            {
                if (e.RemovedItems.Count > 0 && cb.SelectedValue is int selectedProdId)
                {
                    // A selected id that is not in ProductsList leaves the cost as it was.
                    var product = ProductsList.FirstOrDefault(x => x.Id == selectedProdId);
                    if (product != null)
                    {
                        line.UnitCostText = product.CostPrice.ToString("0.##");
                        RecalculateGrandTotal();
                    }
                }
            }
        }

        private void BtnRemoveLine_Click(object sender, RoutedEventArgs e)
        {
            // The remove button's Tag carries the line it belongs to.
            if (sender is Button btn && btn.Tag is BillLineModel line)
            {
                // Removal is refused at a count of 1, so at least one line stays on screen.
                if (Lines.Count <= 1)
                {
                    MessageBox.Show("A purchase bill requires at least 1 line item.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                Lines.Remove(line);
                RecalculateGrandTotal();
            }
        }

        private void RecalculateGrandTotal()
        {
            // Sums every line, including those with zero or unparsable quantities, which
            // contribute 0.
            decimal total = Lines.Sum(l => l.LineTotal);
            TxtGrandTotal.Text = $"₨ {total:N2}";
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (CboVendor.SelectedValue == null)
            {
                MessageBox.Show("Please select a valid vendor.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Lines with a quantity of 0 or less, or with unparsable text, are dropped without a
            // message; quantities "3", "0" and "x" leave one line.
            var validLines = Lines.Where(l => l.Quantity > 0).ToList();
            if (!validLines.Any())
            {
                MessageBox.Show("Please add at least one line with a valid quantity.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // SelectedValue holds the vendor Id because SelectedValuePath is "Id".
            int selectedVendorId = (int)CboVendor.SelectedValue;

            // Each line's description is the product's lookup text, including code and cost;
            // "Stock Item" is used when the id matches no active product.
            var dto = new CreatePurchaseBillDto
            {
                VendorId          = selectedVendorId,
                VendorInvoiceNo   = TxtVendorInvNo.Text.Trim(),
                BillDate          = DpDate.SelectedDate ?? DateTime.Now,
                DueDate           = DpDueDate.SelectedDate ?? DateTime.Now.AddDays(30),
                Notes             = TxtNotes.Text.Trim(),
                Lines             = validLines.Select(l => new CreatePurchaseBillLineDto
                {
                    ProductId       = l.ProductId > 0 ? l.ProductId : null,
                    ItemDescription = ProductsList.FirstOrDefault(x => x.Id == l.ProductId)?.DisplayName ?? "Stock Item",
                    Quantity        = l.Quantity,
                    UnitPrice       = l.UnitCost
                }).ToList()
            };

            try
            {
                // Create and post are two separate calls. If posting fails, the error shows and
                // the bill stays created; pressing save again posts that bill, creating no other.
                var bill = _createdBill ??= await _purchaseService.CreateBillAsync(dto);
                await _purchaseService.PostBillAsync(bill.PublicId);
                // Editing replaces the source bill: it is cancelled through the service, which
                // reverses its stock, ledger and payable.
                if (_sourceBillPublicId.HasValue && !_isDuplicate)
                    await _purchaseService.CancelBillAsync(_sourceBillPublicId.Value, $"Replaced by Bill #{bill.BillNumber}");

                MessageBox.Show($"Purchase Bill {bill.BillNumber} created and posted successfully! Total: ₨ {bill.GrandTotal:N2}.",
                    "Bill Created", MessageBoxButton.OK, MessageBoxImage.Information);
                // Setting DialogResult to true makes ShowDialog report to the caller that the bill
                // was saved.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // As in LoadData, only the first inner exception's message is appended.
                string innerMsg = ex.InnerException != null ? $"{ex.Message}\n\nDetails: {ex.InnerException.Message}" : ex.Message;
                MessageBox.Show("Error creating purchase bill: " + innerMsg, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes with a false result, which ShowDialog returns to the caller.
            DialogResult = false;
            Close();
        }
    }
}
