/*
 * Shows a form that creates a new product or edits an existing one, depending on whether a product
 * id was passed in. The constructor resolves the services and data context from App.Services, and
 * in edit mode it loads the stored product into the text boxes. Saving checks and parses the
 * inputs. It then either changes the tracked entity through the context, or creates the product
 * through the inventory service and books any opening stock as an adjustment. A successful save
 * sets DialogResult to true and closes the window, while cancel sets it to false.
 */
using System;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;

namespace SaaS.Desktop.Dialogs
{
    public partial class ProductDialogWindow : Window
    {
        private readonly IInventoryService _inventoryService;
        private readonly IApplicationDbContext _context;
        /// <summary>
        /// Null means the dialog creates a product; a value selects edit mode and is the id that
        /// both loading and saving look up.
        /// </summary>
        private readonly int? _productId;

        public ProductDialogWindow(int? productId = null)
        {
            InitializeComponent();
            _inventoryService = App.Services.GetRequiredService<IInventoryService>();
            _context = App.Services.GetRequiredService<IApplicationDbContext>();
            _productId = productId;

            if (_productId.HasValue)
            {
                TxtTitle.Text = "✏️ Edit Product";
                // The load is async void and not awaited, so the constructor returns and the
                // window can appear before the fields are filled.
                LoadProductDetails(_productId.Value);
            }
        }

        private async void LoadProductDetails(int id)
        {
            try
            {
                // If no product matches the id, the fields stay empty while the title still reads
                // as edit.
                var product = await _context.Products.FirstOrDefaultAsync(x => x.Id == id);
                if (product != null)
                {
                    TxtSku.Text = product.SKU;
                    TxtName.Text = product.Name;
                    // N2 adds group separators, e.g. 1234.5 becomes 1,234.50 under en-US culture;
                    // decimal.TryParse in save accepts thousands separators, so this reads back as
                    // 1234.50.
                    TxtCostPrice.Text = product.CostPrice.ToString("N2");
                    TxtSellingPrice.Text = product.SalesPrice.ToString("N2");
                    TxtInitialStock.Text = product.CurrentStockQuantity.ToString();
                    TxtReorderLevel.Text = product.ReorderLevel.ToString();
                    TxtDescription.Text = product.Description ?? string.Empty;
                    // SKU is locked in edit mode because the update path never writes it back.
                    TxtSku.IsReadOnly = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading product: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            string sku = TxtSku.Text.Trim();
            string name = TxtName.Text.Trim();

            if (string.IsNullOrWhiteSpace(sku) || string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show("Please enter SKU and Product Name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A failed parse leaves the value at 0, so a blank box or text such as abc saves 0
            // instead of stopping with a message.
            decimal.TryParse(TxtCostPrice.Text, out decimal cost);
            decimal.TryParse(TxtSellingPrice.Text, out decimal sell);
            decimal.TryParse(TxtInitialStock.Text, out decimal stock);
            decimal.TryParse(TxtReorderLevel.Text, out decimal reorder);

            try
            {
                if (_productId.HasValue)
                {
                    // The update path ignores the stock box and changes the entity in place for
                    // the context to save; if no product matches, nothing is saved but the dialog
                    // still closes as successful.
                    var existing = await _context.Products.FirstOrDefaultAsync(p => p.Id == _productId.Value);
                    if (existing != null)
                    {
                        existing.Name = name;
                        existing.CostPrice = cost;
                        existing.SalesPrice = sell;
                        existing.ReorderLevel = reorder;
                        existing.Description = TxtDescription.Text.Trim();

                        await _context.SaveChangesAsync();
                        MessageBox.Show("Product updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                else
                {
                    var dto = new CreateProductDto
                    {
                        SKU = sku,
                        Name = name,
                        CostPrice = cost,
                        SalesPrice = sell,
                        ReorderLevel = reorder,
                        Description = TxtDescription.Text.Trim()
                    };

                    var created = await _inventoryService.CreateProductAsync(dto);
                    // The create DTO carries no stock, so a count above 0 is added afterwards; 0
                    // or a negative value books nothing.
                    if (stock > 0)
                    {
                        // The initial stock is booked as an adjustment into the first warehouse,
                        // made as purchase posting makes it when none exists yet
                        var warehouse = await _context.Warehouses.FirstOrDefaultAsync();
                        if (warehouse == null)
                        {
                            var tenant = App.Services.GetRequiredService<ITenantContext>();
                            warehouse = new Warehouse { TenantId = tenant.TenantId, BranchId = tenant.CurrentBranchId, Code = "WH-01", Name = "Main Central Warehouse", IsActive = true };
                            _context.Warehouses.Add(warehouse);
                            // Saving here first gives warehouse.Id its stored key before the
                            // adjustment below refers to it.
                            await _context.SaveChangesAsync();
                        }
                        // Passes the typed quantity, e.g. 25, as PhysicalCount for the new
                        // product's Id with the AdjustmentIn type.
                        await _inventoryService.AdjustStockAsync(new StockAdjustmentDto
                        {
                            WarehouseId = warehouse.Id, Reason = "Initial stock", AdjustmentType = SaaS.Domain.Enums.StockMovementType.AdjustmentIn,
                            Lines = { new StockAdjustmentLineItemDto { ProductId = created.Id, PhysicalCount = stock } }
                        });
                    }
                    MessageBox.Show("Product created successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any failure from the lookups, saves or service calls lands here and keeps the
                // dialog open for another try.
                MessageBox.Show("Error saving product: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the opener that nothing was saved.
            DialogResult = false;
            Close();
        }
    }
}
