/*
 * Runs the program's single main window. It takes every service and the shared EF Core context
 * from App.Services, then checks the license on load and on each 15-second timer tick, covering
 * the window with a lock overlay whenever the status is blocked, unlicensed or out of days.
 * Navigation passes a view name to SwitchViewAsync, which sets toolbar button visibility, loads
 * that module's rows as anonymous objects and stores them in _currentRawData. The grid, the search
 * box, PDF export and the record buttons all read that field. Record buttons find the selected
 * row's Id by reflection, open a dialog or call a service, then call SwitchViewAsync again to
 * reload; backup, restore, Excel sync and activation run here too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using SaaS.Application.DTOs;
using SaaS.Application.Interfaces;
using SaaS.Domain.Enums;
using SaaS.Desktop.Dialogs;

namespace SaaS.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// All of these are resolved once in the constructor and held for the window's whole life, so
    /// every handler below shares the same service instances.
    /// </summary>
    private readonly ILicenseSecurityService _licenseService;
    private readonly IReportingService _reportingService;
    private readonly IAccountingService _accountingService;
    private readonly IVoucherService _voucherService;
    private readonly ISalesService _salesService;
    private readonly IPurchaseService _purchaseService;
    private readonly IInventoryService _inventoryService;
    private readonly IBankingService _bankingService;
    private readonly IExcelStorageSyncService _excelService;
    private readonly ITenantContext _tenantContext;
    /// <summary>
    /// The void, delete and PDF paths query and edit through this context directly rather than
    /// through a service, and their edits persist only when they call SaveChangesAsync on it.
    /// </summary>
    private readonly IApplicationDbContext _context;
    private readonly IPdfReportGenerator _pdfGenerator;
    /// <summary>
    /// Rows of the last loaded grid view: a list of anonymous objects for record views, or a
    /// List&lt;object&gt; of Section/Item/Amount rows for statements. TxtSearch filters it and the
    /// record buttons read the selected row's Id from it. It keeps the previous rows if a load
    /// throws before assigning.
    /// </summary>
    private object? _currentRawData;
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so the license check it runs can update
    /// controls directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _licenseTimer;
    /// <summary>
    /// True only while SetupStatusFilterForView rebuilds the combo box, so that
    /// CboStatusFilter_SelectionChanged ignores the selection changes the rebuild causes instead of
    /// reloading the view from inside the rebuild.
    /// </summary>
    private bool _isUpdatingFilterDropdown = false;
    /// <summary>
    /// Names the module now shown; every toolbar handler branches on it. It starts as Dashboard,
    /// the view whose metrics Window_Loaded loads.
    /// </summary>
    private string _currentView = "Dashboard";

    /// <summary>
    /// Persists across visits to Accounts, so returning to the Chart of Accounts keeps the last
    /// section chosen; only BtnCoaFilter_Click changes it.
    /// </summary>
    private string _coaFilter = "All"; // "All", "Assets", "Liabilities", "Equity", "Revenue", "Expense"

    /// <summary>
    /// App.OnStartup must have built App.Services before this runs; GetRequiredService throws when
    /// a service is not registered. Every dependency is resolved before the timer starts, so the
    /// first Tick always finds them set.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _licenseService = App.Services.GetRequiredService<ILicenseSecurityService>();
        _reportingService = App.Services.GetRequiredService<IReportingService>();
        _accountingService = App.Services.GetRequiredService<IAccountingService>();
        _voucherService = App.Services.GetRequiredService<IVoucherService>();
        _salesService = App.Services.GetRequiredService<ISalesService>();
        _purchaseService = App.Services.GetRequiredService<IPurchaseService>();
        _inventoryService = App.Services.GetRequiredService<IInventoryService>();
        _bankingService = App.Services.GetRequiredService<IBankingService>();
        _excelService = App.Services.GetRequiredService<IExcelStorageSyncService>();
        _tenantContext = App.Services.GetRequiredService<ITenantContext>();
        _context = App.Services.GetRequiredService<IApplicationDbContext>();
        _pdfGenerator = App.Services.GetRequiredService<IPdfReportGenerator>();

        // Live 15-Second License/Deployment Watchdog: Ensures licensed machine cannot keep app open indefinitely once deployment/license expires
        _licenseTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        _licenseTimer.Tick += LicenseTimer_Tick;
        // The timer starts here, before Window_Loaded runs its own check, so a license that lapses
        // while the window stays open is caught within about 15 seconds.
        _licenseTimer.Start();
    }

    private void LicenseTimer_Tick(object? sender, EventArgs e)
    {
        // The return value is dropped because CheckAndEnforceLicense already shows or hides the
        // overlay and badge by itself.
        CheckAndEnforceLicense();
    }

    private async void Window_Loaded(object? sender, RoutedEventArgs e)
    {
        // On a locked start the method returns here, so the subtitle and dashboard are never
        // loaded and only the overlay and zeroed cards are shown.
        if (!CheckAndEnforceLicense())
        {
            return;
        }

        TxtTenantSubtitle.Text = $"{_tenantContext.TenantName} | Base Currency: PKR (₨) | ACID Relational Storage";
        await LoadDashboardMetricsAsync();
    }

    /// <summary>
    /// Returns true when the program may be used. It locks when the status is blocked, when it is
    /// not licensed, or when a non-lifetime license has DaysRemaining at 0 or below; a lifetime
    /// license is never locked for days alone. For example, IsLicensed true, IsLifetime false and
    /// DaysRemaining 0 locks, while the same status with IsLifetime true passes. UpdateLicenseBadge
    /// repeats this condition, so the two must change together.
    /// </summary>
    public bool CheckAndEnforceLicense()
    {
        var status = _licenseService.GetLicenseStatus();
        
        if (status.IsBlocked || !status.IsLicensed || (!status.IsLifetime && status.DaysRemaining <= 0))
        {
            // System blocked / license expired: display overlay IMMEDIATELY, and update sidebar status
            TxtLicenseBadge.Text = "⛔ Locked / Blocked";
            TxtLicenseBadge.Foreground = Brushes.Crimson;
            // A non-empty BlockReason replaces the generic expiry text in the sidebar and again on
            // the overlay below.
            TxtDaysRemaining.Text = string.IsNullOrEmpty(status.BlockReason) ? "0 Days Remaining - License Expired" : status.BlockReason;
            
            PanelLockOverlay.Visibility = Visibility.Visible;
            // The hardware ID shown here is the text BtnOverlayCopyHwid_Click later copies to the
            // clipboard.
            TxtOverlayHwid.Text = status.MachineHardwareId;
            TxtOverlayLockReason.Text = string.IsNullOrEmpty(status.BlockReason)
                ? "License / Deployment Period Expired (0 Days Remaining). Payment or Activation Required."
                : status.BlockReason;

            // Clear any stale UI data
            TxtOverlayError.Text = string.Empty;
            // The demo button is enabled only while the service reports no earlier demo on this
            // machine, so the three-day demo can be started once.
            if (status.HasUsedDemo)
            {
                BtnOverlayStartDemo.IsEnabled = false;
                BtnOverlayStartDemo.Content = "❌ Demo Expired/Used";
                TxtOverlayDemoHint.Text = "⛔ 3-Day Demo already consumed on this system.";
                TxtOverlayDemoHint.Foreground = Brushes.Crimson;
            }
            else
            {
                BtnOverlayStartDemo.IsEnabled = true;
                BtnOverlayStartDemo.Content = "⚡ Start 3-Day Demo";
                TxtOverlayDemoHint.Text = "Test all modules & features free for 3 days (1-time only).";
                TxtOverlayDemoHint.Foreground = (Brush)new BrushConverter().ConvertFromString("#475569");
            }

            // Clear dashboard data since app is locked
            TxtCashInHand.Text = "₨ 0.00";
            TxtBankBalance.Text = "₨ 0.00";
            TxtReceivables.Text = "₨ 0.00";
            TxtInventoryValuation.Text = "₨ 0.00";
            TxtMonthRevenue.Text = "₨ 0.00";
            TxtMonthExpense.Text = "₨ 0.00";
            TxtNetProfit.Text = "₨ 0.00";

            return false;
        }
        else
        {
            // Runs on every passing check, which is how an activation made in another window
            // clears the lock at the next tick.
            PanelLockOverlay.Visibility = Visibility.Collapsed;
            // The badge is refreshed from a second status read inside UpdateLicenseBadge rather
            // than from the status read above.
            UpdateLicenseBadge();

            return true;
        }
    }

    /// <summary>
    /// Picks the sidebar badge in priority order: locked first, then lifetime, then demo, then an
    /// ordinary term license. A status that is both lifetime and demo shows as lifetime because
    /// that branch is tested first.
    /// </summary>
    public void UpdateLicenseBadge()
    {
        var status = _licenseService.GetLicenseStatus();
        if (status.IsBlocked || !status.IsLicensed || (!status.IsLifetime && status.DaysRemaining <= 0))
        {
            TxtLicenseBadge.Text = "⛔ Locked / Blocked";
            TxtLicenseBadge.Foreground = Brushes.Crimson;
            TxtDaysRemaining.Text = string.IsNullOrEmpty(status.BlockReason) ? "0 Days Remaining - License Expired" : status.BlockReason;
        }
        else if (status.IsLifetime)
        {
            TxtLicenseBadge.Text = "⭐ Lifetime Enterprise";
            TxtLicenseBadge.Foreground = Brushes.Gold;
            TxtDaysRemaining.Text = "Unlimited Machine License";
        }
        else if (status.IsDemo)
        {
            TxtLicenseBadge.Text = "⏳ 3-Day Demo Active";
            TxtLicenseBadge.Foreground = Brushes.DarkOrange;
            TxtDaysRemaining.Text = $"{status.DaysRemaining} Day(s) Left (Trial Demo)";
        }
        else
        {
            TxtLicenseBadge.Text = "🟢 Active License";
            TxtLicenseBadge.Foreground = (Brush)new BrushConverter().ConvertFromString("#059669");
            TxtDaysRemaining.Text = $"{status.DaysRemaining} Days Remaining";
        }
    }

    /// <summary>
    /// Fetches one metrics object and fills the cards, the three dashboard grids and the two bar
    /// charts from it. Any exception shows a warning and leaves whatever had already been drawn in
    /// place.
    /// </summary>
    private async Task LoadDashboardMetricsAsync()
    {
        try
        {
            var metrics = await _reportingService.GetDashboardMetricsAsync();
            
            // Gradient executive metric cards
            TxtCashInHand.Text = $"₨ {metrics.CashInHand:N2}";
            TxtBankBalance.Text = $"₨ {metrics.BankBalance:N2}";
            TxtReceivables.Text = $"₨ {metrics.TotalReceivables:N2}";
            TxtInventoryValuation.Text = $"₨ {metrics.InventoryValuation:N2}";
            TxtMonthRevenue.Text = $"₨ {metrics.MonthRevenue:N2}";
            TxtMonthExpense.Text = $"₨ {metrics.MonthExpense:N2}";
            TxtNetProfit.Text = $"₨ {metrics.MonthNetProfit:N2}";

            // Dashboard grids
            GridRecentVouchers.ItemsSource = metrics.RecentVouchers;
            GridLowStock.ItemsSource = metrics.LowStockItems;
            GridTopCustomers.ItemsSource = metrics.TopCustomers;

            // Modern Revenue vs Expense vs Profit Bar Chart scaled dynamically
            decimal barScaleMax = Math.Max(metrics.MonthRevenue, Math.Max(metrics.MonthExpense, Math.Max(metrics.MonthNetProfit, 1)));
            // Each bar is its share of the scale times 280 pixels, never thinner than 12 so a zero
            // value still shows a stub. Continuing the example, the bars are 280, 168 and 112
            // pixels wide; a negative profit is clamped to 0 first and so draws at 12.
            BarRevenue.Width = Math.Max(12, (double)(metrics.MonthRevenue / barScaleMax) * 280);
            BarExpense.Width = Math.Max(12, (double)(metrics.MonthExpense / barScaleMax) * 280);
            BarProfit.Width = Math.Max(12, (double)(Math.Max(0, metrics.MonthNetProfit) / barScaleMax) * 280);

            // Both ratios are percentages of revenue and fall back to 0 when revenue is 0 or less.
            // Example: revenue 50,000 with profit 20,000 shows Margin: 40.0%, and expense 30,000
            // shows an expense ratio of 60.0%.
            decimal marginPct = metrics.MonthRevenue > 0 ? (metrics.MonthNetProfit / metrics.MonthRevenue) * 100 : 0;
            decimal expRatio = metrics.MonthRevenue > 0 ? (metrics.MonthExpense / metrics.MonthRevenue) * 100 : 0;
            TxtProfitMarginBadge.Text = $"Margin: {marginPct:N1}%";
            TxtChartRevStat.Text = $"🟢 Revenue: ₨ {metrics.MonthRevenue:N0}";
            TxtChartExpStat.Text = $"🔴 Expense Ratio: {expRatio:N1}%";

            // Modern Asset Distribution Bar scaled dynamically
            decimal totalAssets = metrics.CashInHand + metrics.BankBalance + metrics.TotalReceivables + metrics.InventoryValuation;
            if (totalAssets > 0)
            {
                ColCash.Width = new GridLength((double)Math.Max(0.5m, metrics.CashInHand / totalAssets * 100), GridUnitType.Star);
                ColBank.Width = new GridLength((double)Math.Max(0.5m, metrics.BankBalance / totalAssets * 100), GridUnitType.Star);
                ColReceivables.Width = new GridLength((double)Math.Max(0.5m, metrics.TotalReceivables / totalAssets * 100), GridUnitType.Star);
                ColInventory.Width = new GridLength((double)Math.Max(0.5m, metrics.InventoryValuation / totalAssets * 100), GridUnitType.Star);
            }

            // The legends are rewritten even when the bar widths were left unchanged, and use
            // whole rupees (N0) where the cards use two decimals.
            TxtLegendCash.Text = $"Cash: ₨ {metrics.CashInHand:N0}";
            TxtLegendBank.Text = $"Bank: ₨ {metrics.BankBalance:N0}";
            TxtLegendReceivables.Text = $"Receivables: ₨ {metrics.TotalReceivables:N0}";
            TxtLegendInventory.Text = $"Stock: ₨ {metrics.InventoryValuation:N0}";
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading dashboard data: " + ex.Message, "Data Error", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Restyles each sidebar button from a fixed table of button and view name. The match ignores
    /// case; the matching button gets the primary style with a blue background and white text, and
    /// every other button returns to the secondary style. Button fields that are still null are
    /// skipped.
    /// </summary>
    private void HighlightNavButton(string view)
    {
        var buttons = new[] {
            (NavDashboard, "Dashboard"), (NavAccounts, "Accounts"), (NavVouchers, "Vouchers"), (NavFiscalYears, "FiscalYears"),
            (NavSales, "Sales"), (NavCustomers, "Customers"), (NavPurchases, "Purchases"),
            (NavVendors, "Vendors"), (NavInventory, "Inventory"), (NavBanking, "Banking"),
            (NavTrialBalance, "TrialBalance"), (NavGeneralLedger, "GeneralLedger"), (NavProfitLoss, "ProfitLoss"), (NavBalanceSheet, "BalanceSheet"), (NavExcel, "Excel")
        };

        var defaultBg = (Brush)new BrushConverter().ConvertFromString("#334155")!;
        var activeBg = (Brush)new BrushConverter().ConvertFromString("#0284C7")!; // Primary blue active state

        foreach (var (btn, v) in buttons)
        {
            if (btn != null)
            {
                if (v.Equals(view, StringComparison.OrdinalIgnoreCase))
                {
                    btn.Style = (Style)FindResource("ModernButton");
                    btn.Background = activeBg;
                    btn.Foreground = Brushes.White;
                }
                else
                {
                    btn.Background = Brushes.Transparent;
                    btn.Foreground = defaultBg;
                    btn.Style = (Style)FindResource("SecondaryButton");
                }
            }
        }
    }

    /// <summary>
    /// Navigation buttons carry their view name in Tag; a click from a button whose Tag is not a
    /// string does nothing. _currentView is set before the await so handlers fired during the load
    /// already see the new view.
    /// </summary>
    private async void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string view)
        {
            _currentView = view;
            await SwitchViewAsync(_currentView);
        }
    }

    /// <summary>
    /// Switches and reloads a view. It clears the search, restyles the sidebar and sets toolbar
    /// visibility, then either shows the dashboard or fills _currentRawData for the grid. Every
    /// add, edit, void, delete and filter handler calls it again to refresh after a change. A name
    /// that matches no case below leaves _currentRawData as it was and rebinds it.
    /// </summary>
    private async Task SwitchViewAsync(string view)
    {
        // If the box held text, clearing it fires TxtSearch_TextChanged, which rebinds the old
        // rows; the ItemsSource set at the end of the load then replaces them.
        TxtSearch.Text = string.Empty;
        HighlightNavButton(view);

        bool isCrudView = view is "Accounts" or "Vouchers" or "Sales" or "Customers" or "Purchases" or "Inventory" or "Vendors" or "Banking";
        bool isEditableView = view is "Accounts" or "Vouchers" or "Sales" or "Customers" or "Purchases" or "Inventory" or "Vendors" or "Banking";
        // Add, Edit and Delete appear only for the eight record modules; statement views and the
        // dashboard hide them.
        BtnGridAdd.Visibility = isCrudView ? Visibility.Visible : Visibility.Collapsed;
        BtnGridEdit.Visibility = isEditableView ? Visibility.Visible : Visibility.Collapsed;
        BtnGridDelete.Visibility = isEditableView ? Visibility.Visible : Visibility.Collapsed;

        // The dashboard returns early and leaves the grid-only buttons as they were, since their
        // container is hidden.
        if (view == "Dashboard")
        {
            TxtViewTitle.Text = "Executive Financial Dashboard";
            ViewDashboard.Visibility = Visibility.Visible;
            ViewDataGridContainer.Visibility = Visibility.Collapsed;
            await LoadDashboardMetricsAsync();
            return;
        }

        ViewDashboard.Visibility = Visibility.Collapsed;
        ViewDataGridContainer.Visibility = Visibility.Visible;
        
        // Toggle Duplicate button (only in Vouchers)
        if (BtnGridDuplicate != null)
        {
            BtnGridDuplicate.Visibility = (view == "Vouchers") ? Visibility.Visible : Visibility.Collapsed;
        }

        // Toggle Void button (only in Vouchers, Sales, Purchases)
        if (BtnGridVoid != null)
        {
            // Void is offered only for the three document types whose handler in BtnGridVoid_Click
            // has a cancel path.
            BtnGridVoid.Visibility = (view is "Vouchers" or "Sales" or "Purchases") ? Visibility.Visible : Visibility.Collapsed;
        }

        // Toggle Professional PDF Export button (documents and financial statements)
        if (BtnGridPrintDoc != null)
        {
            // The print button is shown for documents and statements, but
            // GenerateAndOpenPdfForCurrentContextAsync can also be reached through the grid export
            // button for the other views.
            BtnGridPrintDoc.Visibility = (view is "Sales" or "Purchases" or "Vouchers" or "TrialBalance" or "BalanceSheet" or "ProfitLoss" or "GeneralLedger") ? Visibility.Visible : Visibility.Collapsed;
        }

        // Toggle Receipts button (Sales) / Bill Payment button (Purchases)
        if (BtnGridPayment != null)
        {
            // One button is relabelled per module; BtnGridPayment_Click decides receipts or bill
            // payments from _currentView, not from the label.
            if (view == "Sales")
            {
                BtnGridPayment.Visibility = Visibility.Visible;
                BtnGridPayment.Content = "💳 Receive Payment (CRV/BRV)";
            }
            else if (view == "Purchases")
            {
                BtnGridPayment.Visibility = Visibility.Visible;
                BtnGridPayment.Content = "💸 Pay Bill (CPV/BPV)";
            }
            else
            {
                BtnGridPayment.Visibility = Visibility.Collapsed;
            }
        }

        // Toggle Account Head Filter panel (only for Accounts module)
        if (PnlAccountHeadFilter != null)
        {
            PnlAccountHeadFilter.Visibility = (view == "Accounts") ? Visibility.Visible : Visibility.Collapsed;
        }

        // Dynamic Status Filter setup based on current sub-module
        SetupStatusFilterForView(view);

        // The status filter was rebuilt just above, before the Vouchers, Sales and Purchases cases
        // read CboStatusFilter.SelectedIndex, so an index left over from another module is reset
        // before use. Any exception while loading is shown as a View Error, and the grid keeps its
        // previous source.
        try
        {
            switch (view)
            {
                case "Accounts":
                    TxtViewTitle.Text = "Chart of Accounts (COA) — 5 Main Heads";
                    TxtGridHeader.Text = _coaFilter == "All" 
                        ? "Chart of Accounts Directory (Standard 5 Master Heads: 1000 Assets, 2000 Liab, 3000 Equity, 4000 Rev, 5000 Exp)" 
                        : $"Chart of Accounts Directory ({_coaFilter} Section)";
                    
                    // Fetches the full flat account list once and narrows it in memory to the
                    // chosen section; any _coaFilter not matched below, including All, keeps every
                    // account.
                    var allAccounts = await _accountingService.GetFlatAccountsAsync(null, null, true);
                    
                    // Apply section filter
                    if (_coaFilter == "Assets")
                    {
                        allAccounts = allAccounts.Where(a => a.AccountType == AccountType.Asset).ToList();
                    }
                    else if (_coaFilter == "Liabilities")
                    {
                        allAccounts = allAccounts.Where(a => a.AccountType == AccountType.Liability).ToList();
                    }
                    else if (_coaFilter == "Equity")
                    {
                        allAccounts = allAccounts.Where(a => a.AccountType == AccountType.Equity).ToList();
                    }
                    else if (_coaFilter == "Revenue")
                    {
                        allAccounts = allAccounts.Where(a => a.AccountType == AccountType.Revenue).ToList();
                    }
                    else if (_coaFilter == "Expense")
                    {
                        allAccounts = allAccounts.Where(a => a.AccountType == AccountType.Expense).ToList();
                    }
                    
                    // Grid rows are projections with amounts preformatted as rupee strings, so
                    // those columns sort as text in the grid. Id stays an int because the record
                    // buttons cast it back with (int).
                    _currentRawData = allAccounts.Select(a => new { a.Id, a.Code, a.Name, AccountType = a.AccountType.ToString(), AccountCategory = a.AccountCategory.ToString(), OpeningBalance = $"₨ {a.OpeningBalance:N2}", CurrentBalance = $"₨ {a.CurrentBalance:N2}", ControlType = a.AllowDirectPosting ? "Posting Account" : "Header Head", Status = a.IsActive ? "Active" : "Inactive" }).ToList();
                    break;

                case "Vouchers":
                    TxtViewTitle.Text = "Journal & Transaction Vouchers";
                    TxtGridHeader.Text = "Double-Entry Transaction Vouchers (JV, CPV, CRV, BPV, BRV, CV, PV, SV, DNV, CNV, OBV, ADJ)";
                    
                    // Reads vouchers straight from the context. Filter index 0 hides cancelled
                    // vouchers, 1 shows only cancelled ones, and any other index, such as 2 for
                    // both, applies no status filter; a null combo counts as index 0.
                    var vouchersQuery = _context.Vouchers.AsQueryable();
                    int voucherFilter = CboStatusFilter?.SelectedIndex ?? 0;
                    if (voucherFilter == 0) // Active
                    {
                        vouchersQuery = vouchersQuery.Where(v => v.Status != VoucherStatus.Cancelled);
                    }
                    else if (voucherFilter == 1) // Cancelled
                    {
                        vouchersQuery = vouchersQuery.Where(v => v.Status == VoucherStatus.Cancelled);
                    }
                    
                    // Newest voucher date first, with ties broken by the higher Id first.
                    var vouchers = await vouchersQuery.OrderByDescending(v => v.VoucherDate).ThenByDescending(v => v.Id).ToListAsync();
                    _currentRawData = vouchers.Select(v => new { v.Id, v.VoucherNumber, VoucherType = v.VoucherType.ToString(), VoucherDate = v.VoucherDate.ToString("yyyy-MM-dd"), TotalDebit = $"₨ {v.TotalDebit:N2}", TotalCredit = $"₨ {v.TotalCredit:N2}", Status = v.Status == VoucherStatus.Cancelled ? "Cancelled" : v.Status.ToString(), Reference = v.ReferenceNo ?? "-", Description = v.Narration ?? "-" }).ToList();
                    break;

                case "Sales":
                    TxtViewTitle.Text = "Sales Invoices & Receivables (AR)";
                    TxtGridHeader.Text = "Sales Orders, Invoices, Payment Tracking & Dues";
                    
                    // Loads every invoice and filters in memory. today is read once so the filter
                    // and the status column below use the same date.
                    var allInvoices = await _salesService.GetInvoicesAsync(null, null);
                    DateTime today = DateTime.Today;
                    
                    // Indices match the five entries built in SetupStatusFilterForView: 0 all, 1
                    // nothing paid with a balance owed, 2 something paid with a balance owed, 3
                    // Paid status or a balance at or below zero, 4 past due with a balance owed.
                    // Cancelled invoices pass only index 0.
                    int salesFilter = CboStatusFilter?.SelectedIndex ?? 0;
                    if (salesFilter == 1)
                    {
                        // Unpaid Only
                        allInvoices = allInvoices.Where(i => i.Status != InvoiceStatus.Cancelled && i.PaidAmount == 0 && i.BalanceDue > 0).ToList();
                    }
                    else if (salesFilter == 2)
                    {
                        // Partially Paid
                        allInvoices = allInvoices.Where(i => i.Status != InvoiceStatus.Cancelled && i.PaidAmount > 0 && i.BalanceDue > 0).ToList();
                    }
                    else if (salesFilter == 3)
                    {
                        // Fully Paid
                        allInvoices = allInvoices.Where(i => i.Status == InvoiceStatus.Paid || (i.BalanceDue <= 0 && i.Status != InvoiceStatus.Cancelled)).ToList();
                    }
                    else if (salesFilter == 4)
                    {
                        // Overdue Invoices
                        allInvoices = allInvoices.Where(i => i.Status != InvoiceStatus.Cancelled && i.DueDate.Date < today && i.BalanceDue > 0).ToList();
                    }
                    
                    // Status text is derived rather than copied: Cancelled wins, then a balance at
                    // or below zero reads Paid, then a past due date reads Overdue with the day
                    // count, then any payment reads Partially Paid, else Unpaid. Example: due on
                    // the 1st, viewed on the 11th, 500 still owed, shows Overdue (10d) even if
                    // part was paid. BtnGridPayment_Click compares this string to refuse cancelled
                    // rows.
                    _currentRawData = allInvoices.Select(i => new { 
                        i.Id,
                        i.InvoiceNumber, 
                        i.CustomerName, 
                        InvoiceDate = i.InvoiceDate.ToString("yyyy-MM-dd"), 
                        DueDate = i.DueDate.ToString("yyyy-MM-dd"), 
                        GrandTotal = $"₨ {i.GrandTotal:N2}", 
                        Paid = $"₨ {i.PaidAmount:N2}", 
                        Due = $"₨ {i.BalanceDue:N2}", 
                        Status = i.Status == InvoiceStatus.Cancelled 
                            ? "Cancelled" 
                            : (i.BalanceDue <= 0 
                                ? "Paid" 
                                : (i.DueDate.Date < today 
                                    ? $"Overdue ({(today - i.DueDate.Date).Days}d)" 
                                    : (i.PaidAmount > 0 ? "Partially Paid" : "Unpaid")))
                    }).ToList();
                    break;

                case "Customers":
                    TxtViewTitle.Text = "Customer Directory & Receivables Ledger";
                    TxtGridHeader.Text = "Client Accounts & Debtors";
                    var customers = await _salesService.GetCustomersAsync();
                    // Customer rows carry credit limit and terms; null phone or email shows as a
                    // dash.
                    _currentRawData = customers.Select(c => new { c.Id, c.Name, Phone = c.Phone ?? "-", Email = c.Email ?? "-", CreditLimit = $"₨ {c.CreditLimit:N2}", CreditTerms = $"{c.PaymentTermDays} Days", Balance = $"₨ {c.CurrentBalance:N2}", Status = c.IsActive ? "Active" : "Inactive" }).ToList();
                    break;

                case "Purchases":
                    TxtViewTitle.Text = "Purchase Bills & Payables (AP)";
                    TxtGridHeader.Text = "Supplier Purchase Bills, Payment Settlements & Dues";
                    // Bills use the same in-memory filtering as invoices, with BillStatus and
                    // their own date read once into pToday.
                    var allBills = await _purchaseService.GetBillsAsync(null, null);
                    DateTime pToday = DateTime.Today;
                    
                    int purchaseFilter = CboStatusFilter?.SelectedIndex ?? 0;
                    // Same index meaning as the sales filter: 1 unpaid, 2 partly paid, 3 fully
                    // paid, 4 overdue, and only index 0 includes cancelled bills.
                    if (purchaseFilter == 1)
                    {
                        // Unpaid Only
                        allBills = allBills.Where(b => b.Status != BillStatus.Cancelled && b.PaidAmount == 0 && b.BalanceDue > 0).ToList();
                    }
                    else if (purchaseFilter == 2)
                    {
                        // Partially Paid
                        allBills = allBills.Where(b => b.Status != BillStatus.Cancelled && b.PaidAmount > 0 && b.BalanceDue > 0).ToList();
                    }
                    else if (purchaseFilter == 3)
                    {
                        // Fully Paid
                        allBills = allBills.Where(b => b.Status == BillStatus.Paid || (b.BalanceDue <= 0 && b.Status != BillStatus.Cancelled)).ToList();
                    }
                    else if (purchaseFilter == 4)
                    {
                        // Overdue Bills
                        allBills = allBills.Where(b => b.Status != BillStatus.Cancelled && b.DueDate.Date < pToday && b.BalanceDue > 0).ToList();
                    }
                    
                    // Bill status text follows the same order as invoices: Cancelled, then Paid
                    // when nothing is owed, then Overdue with days past due, then Partially Paid
                    // or Unpaid.
                    _currentRawData = allBills.Select(b => new { 
                        b.Id,
                        BillNumber = b.BillNumber, 
                        VendorName = b.VendorName, 
                        BillDate = b.BillDate.ToString("yyyy-MM-dd"), 
                        DueDate = b.DueDate.ToString("yyyy-MM-dd"), 
                        GrandTotal = $"₨ {b.GrandTotal:N2}", 
                        Paid = $"₨ {b.PaidAmount:N2}", 
                        Due = $"₨ {b.BalanceDue:N2}", 
                        Status = b.Status == BillStatus.Cancelled 
                            ? "Cancelled" 
                            : (b.BalanceDue <= 0 
                                ? "Paid" 
                                : (b.DueDate.Date < pToday 
                                    ? $"Overdue ({(pToday - b.DueDate.Date).Days}d)" 
                                    : (b.PaidAmount > 0 ? "Partially Paid" : "Unpaid")))
                    }).ToList();
                    break;

                case "Vendors":
                    TxtViewTitle.Text = "Vendor Directory & Payables Ledger";
                    TxtGridHeader.Text = "Suppliers & Creditors";
                    var vendors = await _purchaseService.GetVendorsAsync();
                    _currentRawData = vendors.Select(v => new { v.Id, v.Name, Phone = v.Phone ?? "-", Email = v.Email ?? "-", CreditTerms = $"{v.PaymentTermDays} Days", Balance = $"₨ {v.CurrentBalance:N2}", Status = v.IsActive ? "Active" : "Inactive" }).ToList();
                    break;

                case "Inventory":
                    TxtViewTitle.Text = "Inventory & Stock Valuation";
                    TxtGridHeader.Text = "Item Master Catalog & Weighted Average Costing";
                    var products = await _inventoryService.GetProductsAsync();
                    // The Status column reflects IsActive only, not the stock quantity, and Stock
                    // is shown as plain text.
                    _currentRawData = products.Select(p => new { p.Id, p.SKU, p.Name, Stock = $"{p.CurrentStockQuantity}", CostPrice = $"₨ {p.CostPrice:N2}", SalesPrice = $"₨ {p.SalesPrice:N2}", Valuation = $"₨ {p.CurrentValuation:N2}", p.ReorderLevel, Status = p.IsActive ? "In Stock" : "Disabled" }).ToList();
                    break;

                case "Banking":
                    TxtViewTitle.Text = "Bank & Cash Accounts";
                    TxtGridHeader.Text = "Bank Accounts, Drawers & Petty Cash Vaults";
                    var banks = await _bankingService.GetAccountsAsync();
                    // A bank account with no BankName is labelled Cash Drawer, and only the masked
                    // account number is shown.
                    _currentRawData = banks.Select(b => new { b.Id, AccountName = b.AccountName, AccountType = b.AccountType, BankName = b.BankName ?? "Cash Drawer", AccountNumber = b.AccountNumberMasked ?? "-", CurrentBalance = $"₨ {b.CurrentBalance:N2}", Status = b.IsActive ? "Active" : "Inactive" }).ToList();
                    break;

                case "TrialBalance":
                    TxtViewTitle.Text = "Financial Statement — Trial Balance";
                    TxtGridHeader.Text = $"Trial Balance as of {DateTime.Now:yyyy-MM-dd}";
                    // The trial balance is taken as of the current moment; each account row shows
                    // opening, period and closing debit and credit as text.
                    var tb = await _reportingService.GetTrialBalanceReportAsync(DateTime.Now);
                    _currentRawData = tb.Items.Select(i => new { AccountCode = i.AccountCode, AccountName = i.AccountName, AccountType = i.AccountType.ToString(), OpeningDebit = $"₨ {i.OpeningDebit:N2}", OpeningCredit = $"₨ {i.OpeningCredit:N2}", PeriodDebit = $"₨ {i.PeriodDebit:N2}", PeriodCredit = $"₨ {i.PeriodCredit:N2}", ClosingDebit = $"₨ {i.ClosingDebit:N2}", ClosingCredit = $"₨ {i.ClosingCredit:N2}" }).ToList();
                    break;

                case "GeneralLedger":
                    TxtViewTitle.Text = "Forensic General Ledger";
                    TxtGridHeader.Text = "Audited General Ledger Entries (All Accounts)";
                    // Reads the latest 200 ledger entries across all accounts by entry date, with
                    // Account included so the code-and-name column can be built; amounts are the
                    // base-currency ones. These rows carry no Id.
                    var glEntries = await _context.GeneralLedgerEntries.Include(g => g.Account).OrderByDescending(g => g.EntryDate).Take(200).ToListAsync();
                    _currentRawData = glEntries.Select(g => new { EntryDate = g.EntryDate.ToString("yyyy-MM-dd"), AccountColumn = g.Account != null ? g.Account.Code + " - " + g.Account.Name : "-", g.VoucherNumber, Debit = $"₨ {g.BaseDebitAmount:N2}", Credit = $"₨ {g.BaseCreditAmount:N2}", Narration = g.Narration ?? "-" }).ToList();
                    break;

                case "ProfitLoss":
                    TxtViewTitle.Text = "Financial Statement — Profit & Loss Statement";
                    TxtGridHeader.Text = "Income Statement (Monthly Period)";
                    // The period runs from the first day of the current month to now. The
                    // statement is flattened into Section, Item and Amount rows in the order
                    // revenues, cost of sales, expenses, then one summary row with net income, so
                    // the one grid can show it.
                    var pl = await _reportingService.GetProfitAndLossReportAsync(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), DateTime.Now);
                    var plList = new List<object>();
                    foreach (var r in pl.OperatingRevenues) plList.Add(new { Section = "Operating Revenue", Item = r.AccountName, Amount = $"₨ {r.Amount:N2}" });
                    foreach (var c in pl.CostOfSales) plList.Add(new { Section = "Cost of Sales", Item = c.AccountName, Amount = $"₨ {c.Amount:N2}" });
                    foreach (var ex in pl.OperatingExpenses) plList.Add(new { Section = "Operating Expense", Item = ex.AccountName, Amount = $"₨ {ex.Amount:N2}" });
                    plList.Add(new { Section = "SUMMARY", Item = "TOTAL NET INCOME / PROFIT", Amount = $"₨ {pl.NetIncome:N2}" });
                    _currentRawData = plList;
                    break;

                case "BalanceSheet":
                    TxtViewTitle.Text = "Financial Statement — Balance Sheet";
                    TxtGridHeader.Text = $"Statement of Financial Position as of {DateTime.Now:yyyy-MM-dd}";
                    // Balance sheet sections are flattened the same way, in the order current
                    // assets, non-current assets, current liabilities and equity, with no totals
                    // row.
                    var bs = await _reportingService.GetBalanceSheetReportAsync(DateTime.Now);
                    var bsList = new List<object>();
                    foreach (var ca in bs.CurrentAssets) bsList.Add(new { Section = "Current Assets", Item = ca.AccountName, Amount = $"₨ {ca.Amount:N2}" });
                    foreach (var nca in bs.NonCurrentAssets) bsList.Add(new { Section = "Non-Current Assets", Item = nca.AccountName, Amount = $"₨ {nca.Amount:N2}" });
                    foreach (var cl in bs.CurrentLiabilities) bsList.Add(new { Section = "Current Liabilities", Item = cl.AccountName, Amount = $"₨ {cl.Amount:N2}" });
                    foreach (var eq in bs.Equity) bsList.Add(new { Section = "Owner's Equity", Item = eq.AccountName, Amount = $"₨ {eq.Amount:N2}" });
                    _currentRawData = bsList;
                    break;

                case "FiscalYears":
                    TxtViewTitle.Text = "Fiscal Years & Monthly Accounting Periods";
                    TxtGridHeader.Text = "Accounting Lock Periods & Financial Year-End Status";
                    // Fiscal years and Excel are actions, not grids: the dialog or export runs,
                    // then the view returns to Dashboard and the method returns, skipping the grid
                    // binding below. _currentView is reset as well so later toolbar handlers act
                    // on Dashboard.
                    var fyDlg = new FiscalYearDialogWindow { Owner = this };
                    fyDlg.ShowDialog();
                    _currentView = "Dashboard";
                    await SwitchViewAsync("Dashboard");
                    return; // This returns instead of showing the datagrid since it's a popup-driven action

                case "Excel":
                    TxtViewTitle.Text = "Live Excel Sync & Ledger Mirror";
                    TxtGridHeader.Text = "Automated Real-Time Microsoft Excel Workbooks";
                    // The Excel export opens the workbook itself, so no data is placed in the grid
                    // for this view.
                    await RunExcelExportAsync();
                    _currentView = "Dashboard";
                    await SwitchViewAsync("Dashboard");
                    return; // This returns instead of showing the datagrid
            }

            // Set DataGrid items source (non-executive views)
            MainDataGrid.ItemsSource = _currentRawData as System.Collections.IEnumerable;

            // Every list assigned above implements ICollection; when _currentRawData is null or
            // not a collection the count reads 0 Records.
            if (_currentRawData is System.Collections.ICollection collection)
            {
                TxtRecordCount.Text = $"{collection.Count} Records";
            }
            else
            {
                TxtRecordCount.Text = "0 Records";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading {view}: {ex.Message}", "View Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Rebuilds the status combo for the three document views and hides it elsewhere. Replacing
    /// ItemsSource can change SelectedIndex and raise SelectionChanged, which the flag suppresses;
    /// the finally block clears the flag even on the early return. When the resulting index is out
    /// of range for the new list, including -1, it is set to 0.
    /// </summary>
    private void SetupStatusFilterForView(string view)
    {
        _isUpdatingFilterDropdown = true;
        try
        {
            if (CboStatusFilter == null || PnlStatusFilter == null) return;

            if (view == "Vouchers")
            {
                PnlStatusFilter.Visibility = Visibility.Visible;
                CboStatusFilter.ItemsSource = new List<string> { "Active Vouchers (Valid)", "Voided / Cancelled Only", "All Vouchers (Both)" };
                if (CboStatusFilter.SelectedIndex < 0 || CboStatusFilter.SelectedIndex >= 3)
                {
                    CboStatusFilter.SelectedIndex = 0;
                }
            }
            else if (view == "Sales")
            {
                PnlStatusFilter.Visibility = Visibility.Visible;
                CboStatusFilter.ItemsSource = new List<string> { "All Invoices", "Unpaid Only (Pending)", "Partially Paid", "Fully Paid", "⚠️ Overdue Invoices" };
                if (CboStatusFilter.SelectedIndex < 0 || CboStatusFilter.SelectedIndex >= 5)
                {
                    CboStatusFilter.SelectedIndex = 0;
                }
            }
            else if (view == "Purchases")
            {
                PnlStatusFilter.Visibility = Visibility.Visible;
                CboStatusFilter.ItemsSource = new List<string> { "All Bills", "Unpaid Only (Pending)", "Partially Paid", "Fully Paid", "⚠️ Overdue Bills" };
                if (CboStatusFilter.SelectedIndex < 0 || CboStatusFilter.SelectedIndex >= 5)
                {
                    CboStatusFilter.SelectedIndex = 0;
                }
            }
            else
            {
                PnlStatusFilter.Visibility = Visibility.Collapsed;
                // Clearing ItemsSource here is also done under the flag, so leaving a document
                // view does not trigger a reload.
                CboStatusFilter.ItemsSource = null;
            }
        }
        finally
        {
            _isUpdatingFilterDropdown = false;
        }
    }

    /// <summary>
    /// Opens the create dialog for the current module and reloads only when it returns true, so a
    /// cancelled dialog leaves the grid untouched. Views with no branch here do nothing.
    /// </summary>
    private async void BtnGridAdd_Click(object sender, RoutedEventArgs e)
    {
        if (_currentView == "Accounts")
        {
            var dlg = new AccountDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Accounts");
        }
        else if (_currentView == "Vouchers")
        {
            var dlg = new VoucherDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Vouchers");
        }
        else if (_currentView == "Sales")
        {
            var dlg = new SalesInvoiceDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Sales");
        }
        else if (_currentView == "Customers")
        {
            var dlg = new CustomerDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Customers");
        }
        else if (_currentView == "Purchases")
        {
            var dlg = new PurchaseBillDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Purchases");
        }
        else if (_currentView == "Vendors")
        {
            var dlg = new VendorDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Vendors");
        }
        else if (_currentView == "Inventory")
        {
            var dlg = new ProductDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Inventory");
        }
        else if (_currentView == "Banking")
        {
            var dlg = new BankCashAccountDialogWindow { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Banking");
        }
    }

    /// <summary>
    /// Rows are anonymous types, so Status and Id are read by reflection. The Status text is the
    /// derived column from SwitchViewAsync, so a row shown as Cancelled is refused before any
    /// dialog opens.
    /// </summary>
    private async void BtnGridPayment_Click(object sender, RoutedEventArgs e)
    {
        if (MainDataGrid.SelectedItem == null)
        {
            string docType = _currentView == "Sales" ? "Invoice" : "Bill";
            MessageBox.Show($"Please select a {docType} from the table first to record payment settlement.", "Select Record", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        dynamic selected = MainDataGrid.SelectedItem;
        string status = selected.GetType().GetProperty("Status")?.GetValue(selected)?.ToString() ?? "";
        if (status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("Cannot process payment on a cancelled document.", "Cancelled Document", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var idProp = selected.GetType().GetProperty("Id");
        if (idProp == null) return;
        // The cast matches each projection that carries an int Id; statement rows have no Id
        // property, so idProp is null and the click ends without a message.
        int id = (int)idProp.GetValue(selected);
        // true makes the dialog record a customer receipt against an invoice, false a vendor
        // payment against a bill.
        bool isSales = _currentView == "Sales";

        var dlg = new PaymentDialogWindow(id, isSales) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // The reload repeats the current view so the paid and due columns and derived status
            // reflect the new payment.
            await SwitchViewAsync(_currentView);
        }
    }

    /// <summary>
    /// Passes the selected Id with true as the second argument to the document dialog; any view
    /// other than Sales or Purchases falls through to the voucher dialog.
    /// </summary>
    private async void BtnGridDuplicate_Click(object sender, RoutedEventArgs e)
    {
        if (MainDataGrid.SelectedItem == null)
        {
            string docType = _currentView == "Sales" ? "Sales Invoice" : _currentView == "Purchases" ? "Purchase Bill" : "Voucher";
            MessageBox.Show($"Please select a {docType} from the table to duplicate.", "Select Record", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        dynamic selected = MainDataGrid.SelectedItem;
        var idProp = selected.GetType().GetProperty("Id");
        if (idProp == null) return;
        int id = (int)idProp.GetValue(selected);

        if (_currentView == "Sales")
        {
            var dlg = new SalesInvoiceDialogWindow(id, true) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Sales");
        }
        else if (_currentView == "Purchases")
        {
            var dlg = new PurchaseBillDialogWindow(id, true) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Purchases");
        }
        else
        {
            var dlg = new VoucherDialogWindow(id, true) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Vouchers");
        }
    }

    /// <summary>
    /// Voids the selected document after showing its details in a Yes/No prompt. Invoices and bills
    /// are cancelled through their services; vouchers are unwound here on the context. All failures
    /// land in one error message.
    /// </summary>
    private async void BtnGridVoid_Click(object sender, RoutedEventArgs e)
    {
        if (MainDataGrid.SelectedItem == null)
        {
            string docType = _currentView == "Sales" ? "Sales Invoice" : _currentView == "Purchases" ? "Purchase Bill" : "Voucher";
            MessageBox.Show($"Please select a {docType} from the table to void / cancel.", "Select Record", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        dynamic selected = MainDataGrid.SelectedItem;
        var idProp = selected.GetType().GetProperty("Id");
        if (idProp == null) return;
        int id = (int)idProp.GetValue(selected);

        try
        {
            if (_currentView == "Sales")
            {
                // The invoice is reloaded by numeric Id with its Customer so the prompt can show
                // the name and totals, and an already cancelled invoice is caught before asking;
                // the service then cancels by PublicId.
                var invoice = await _context.SalesInvoices.Include(i => i.Customer).FirstOrDefaultAsync(i => i.Id == id);
                if (invoice == null) { MessageBox.Show("Sales Invoice record could not be found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                if (invoice.Status == InvoiceStatus.Cancelled) { MessageBox.Show($"Invoice #{invoice.InvoiceNumber} is already Cancelled.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information); return; }

                if (MessageBox.Show($"🚫 Are you sure you want to CANCEL Sales Invoice #{invoice.InvoiceNumber}?\n\n" + 
                    $"• Customer: {invoice.Customer?.Name}\n" + 
                    $"• Grand Total: ₨ {invoice.GrandTotal:N2}\n" + 
                    $"• Balance Due: ₨ {invoice.BalanceDue:N2}\n\n" + 
                    "This action will adjust the customer balance, restore inventory quantities, reverse GL entries, and mark the invoice as Cancelled.",
                    "Confirm Cancel Invoice", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                bool res = await _salesService.CancelInvoiceAsync(invoice.PublicId, "Voided/Cancelled from desktop management console");
                // Only a true result shows the success message, but the view reloads either way so
                // the grid reflects whatever state the service left.
                if (res) MessageBox.Show($"Sales Invoice #{invoice.InvoiceNumber} has been successfully CANCELLED and stock restored.", "Invoice Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
                await SwitchViewAsync("Sales");
            }
            else if (_currentView == "Purchases")
            {
                // Same sequence for bills: reload with Vendor, refuse an already cancelled bill,
                // confirm, then cancel through the purchase service by PublicId.
                var bill = await _context.PurchaseBills.Include(b => b.Vendor).FirstOrDefaultAsync(b => b.Id == id);
                if (bill == null) { MessageBox.Show("Purchase Bill record could not be found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                if (bill.Status == BillStatus.Cancelled) { MessageBox.Show($"Purchase Bill #{bill.BillNumber} is already Cancelled.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information); return; }

                if (MessageBox.Show($"🚫 Are you sure you want to CANCEL Purchase Bill #{bill.BillNumber}?\n\n" + 
                    $"• Supplier: {bill.Vendor?.Name}\n" + 
                    $"• Grand Total: ₨ {bill.GrandTotal:N2}\n" + 
                    $"• Balance Due: ₨ {bill.BalanceDue:N2}\n\n" + 
                    "This action will adjust the supplier payable balance, reverse inventory stock, reverse GL entries, and mark the bill as Cancelled.",
                    "Confirm Cancel Purchase Bill", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                bool res = await _purchaseService.CancelBillAsync(bill.PublicId, "Voided/Cancelled from desktop management console");
                if (res) MessageBox.Show($"Purchase Bill #{bill.BillNumber} has been successfully CANCELLED and stock adjusted.", "Bill Cancelled", MessageBoxButton.OK, MessageBoxImage.Information);
                await SwitchViewAsync("Purchases");
            }
            else if (_currentView == "Vouchers")
            {
                // Lines and their Accounts are loaded because the posted-voucher reversal below
                // adjusts each line's account balance through these tracked entities.
                var voucher = await _context.Vouchers
                    .Include(v => v.Lines)
                        .ThenInclude(l => l.Account)
                    .FirstOrDefaultAsync(v => v.Id == id);

                if (voucher == null) { MessageBox.Show("Voucher record could not be found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error); return; }
                if (voucher.Status == VoucherStatus.Cancelled) { MessageBox.Show($"Voucher #{voucher.VoucherNumber} is already Voided / Cancelled.", "Notice", MessageBoxButton.OK, MessageBoxImage.Information); return; }

                if (MessageBox.Show($"🚫 Are you sure you want to VOID / CANCEL Voucher #{voucher.VoucherNumber}?\n\n" + 
                    $"• Type: {voucher.VoucherType}\n" + 
                    $"• Amount: ₨ {voucher.TotalDebit:N2}\n" + 
                    $"• Date: {voucher.VoucherDate:yyyy-MM-dd}\n\n" + 
                    "This action will neutralize the General Ledger, revert any linked Sales/Purchase/Bank movements, and mark the voucher as Cancelled.",
                    "Confirm Void / Cancel Voucher", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                {
                    return;
                }

                // Link to Sales/Purchases via robust VoucherId match
                var linkedSales = await _context.SalesInvoices.FirstOrDefaultAsync(i => i.VoucherId == voucher.Id || (voucher.ReferenceNo != null && voucher.ReferenceNo == i.InvoiceNumber));
                // A linked invoice is the first whose VoucherId is this voucher or whose number
                // equals the voucher's ReferenceNo; one already cancelled is skipped so its
                // reversal is not run twice.
                if (linkedSales != null && linkedSales.Status != InvoiceStatus.Cancelled)
                {
                    await _salesService.CancelInvoiceAsync(linkedSales.PublicId, $"Cancelled via Voucher #{voucher.VoucherNumber}");
                }

                // Bills are matched the same way, by VoucherId or by BillNumber equal to the
                // voucher's ReferenceNo, and only a bill not yet cancelled is cancelled.
                var linkedPurchase = await _context.PurchaseBills.FirstOrDefaultAsync(b => b.VoucherId == voucher.Id || (voucher.ReferenceNo != null && voucher.ReferenceNo == b.BillNumber));
                if (linkedPurchase != null && linkedPurchase.Status != BillStatus.Cancelled)
                {
                    await _purchaseService.CancelBillAsync(linkedPurchase.PublicId, $"Cancelled via Voucher #{voucher.VoucherNumber}");
                }

                // Bank transactions safely mapped by direct VoucherId or strict equal reference
                var linkedBankTxns = await _context.BankTransactions
                    .Include(bt => bt.BankCashAccount)
                    .Where(bt => bt.VoucherId == voucher.Id || bt.ReferenceNo == voucher.VoucherNumber)
                    .ToListAsync();
                    
                // Each linked bank transaction's effect on its account is undone before the row is
                // removed: a Deposit lowers the balance by its amount, a Withdrawal raises it, and
                // any other type string leaves the balance alone. Example: a 5,000 Deposit on an
                // account holding 12,000 leaves 7,000.
                foreach (var bt in linkedBankTxns)
                {
                    if (bt.BankCashAccount != null)
                    {
                        if (bt.TransactionType.Equals("Deposit", StringComparison.OrdinalIgnoreCase)) bt.BankCashAccount.CurrentBalance -= bt.Amount;
                        else if (bt.TransactionType.Equals("Withdrawal", StringComparison.OrdinalIgnoreCase)) bt.BankCashAccount.CurrentBalance += bt.Amount;
                    }
                }
                // RemoveRange only marks the rows for deletion; they and the balance changes above
                // are written by the SaveChangesAsync below.
                _context.BankTransactions.RemoveRange(linkedBankTxns);

                // Account balances & GL reversal when voiding posted voucher
                if (voucher.Status == VoucherStatus.Posted)
                {
                    // Runs only for Posted vouchers, the status checked just above. Assets and
                    // expenses are debit-normal and lose debit minus credit; every other type
                    // loses credit minus debit. Example: a posted line debiting Cash 1,000 lowers
                    // Cash by 1,000, and a line crediting Sales 1,000 lowers Sales by 1,000.
                    foreach (var l in voucher.Lines)
                    {
                        if (l.Account != null)
                        {
                            if (l.Account.AccountType is AccountType.Asset or AccountType.Expense)
                                l.Account.CurrentBalance -= (l.BaseDebitAmount - l.BaseCreditAmount);
                            else
                                l.Account.CurrentBalance -= (l.BaseCreditAmount - l.BaseDebitAmount);
                        }
                    }
                    
                    // Ledger rows are found by VoucherId alone and removed as a set.
                    var relatedGLs = await _context.GeneralLedgerEntries.Where(g => g.VoucherId == voucher.Id).ToListAsync();
                    _context.GeneralLedgerEntries.RemoveRange(relatedGLs);
                }

                // The status changes only after the Posted check above, which needs the old value.
                // The cancelling user name comes from the tenant context.
                voucher.Status = VoucherStatus.Cancelled;
                voucher.CancelledBy = _tenantContext.UserName;
                voucher.CancelledAtUtc = DateTime.UtcNow;
                voucher.CancellationReason = "Voided by user from desktop console";
                
                // One save writes the bank, balance, ledger and voucher changes made on this
                // context together.
                await _context.SaveChangesAsync();
                MessageBox.Show($"Voucher #{voucher.VoucherNumber} has been successfully VOIDED, linked sales/purchase/inventory/bank movements updated, and ledger balances adjusted.", "Voucher Voided", MessageBoxButton.OK, MessageBoxImage.Information);
                await SwitchViewAsync("Vouchers");
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error voiding/cancelling record: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Both the grid export button and the print button produce the same PDF for the current view
    /// and selection.
    /// </summary>
    private async void BtnExportGridPdf_Click(object sender, RoutedEventArgs e)
    {
        await GenerateAndOpenPdfForCurrentContextAsync();
    }

    private async void BtnGridPrintDoc_Click(object sender, RoutedEventArgs e)
    {
        await GenerateAndOpenPdfForCurrentContextAsync();
    }

    /// <summary>
    /// Builds a PDF for the current view, writes it under a SaaSAccounting folder in the temp
    /// directory and opens it with the shell. For Sales, Purchases and Vouchers a selected row
    /// gives a single-document PDF; with no selection, or when that record is not found, it falls
    /// back to a register of all documents. Other views produce their report, and a view with no
    /// case gets a trial balance.
    /// </summary>
    private async Task GenerateAndOpenPdfForCurrentContextAsync()
    {
        try
        {
            byte[]? pdfBytes = null;
            // The default timestamped name is replaced by every case below.
            string fileName = $"SAcc_Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
            int? selectedId = null;

            if (MainDataGrid.SelectedItem != null)
            {
                var idProp = MainDataGrid.SelectedItem.GetType().GetProperty("Id");
                if (idProp != null)
                {
                    // Rows without an Id property, such as statement and ledger rows, leave
                    // selectedId null.
                    selectedId = (int)idProp.GetValue(MainDataGrid.SelectedItem)!;
                }
            }

            // The tenant name heads the document; a blank name falls back to a fixed company
            // label.
            string companyName = !string.IsNullOrWhiteSpace(_tenantContext.TenantName) ? _tenantContext.TenantName : "Example Company Ltd";

            switch (_currentView)
            {
                case "Sales":
                    // The break inside the found branch leaves the switch with the invoice PDF;
                    // without it the code would continue into the register lines below and
                    // overwrite pdfBytes.
                    if (selectedId != null)
                    {
                        var invoice = await _context.SalesInvoices.Include(i => i.Customer).Include(i => i.Lines).ThenInclude(l => l.Product).FirstOrDefaultAsync(i => i.Id == selectedId.Value);
                        if (invoice != null)
                        {
                            // The DTO is built from the tracked invoice with Customer, Lines and
                            // each line's Product loaded. BranchName is fixed text, and a line
                            // with a product prints its name and SKU instead of the stored
                            // description, so product Widget with SKU W-1 prints as Widget (W-1).
                            var invoiceDto = new SalesInvoiceDto
                            {
                                Id = invoice.Id,
                                PublicId = invoice.PublicId,
                                BranchName = "Main Branch",
                                CustomerName = invoice.Customer?.Name ?? "Walk-in Customer",
                                CustomerCode = invoice.Customer?.Code ?? "CUST",
                                InvoiceNumber = invoice.InvoiceNumber,
                                InvoiceDate = invoice.InvoiceDate,
                                DueDate = invoice.DueDate,
                                SubTotal = invoice.SubTotal,
                                DiscountAmount = invoice.DiscountAmount,
                                TaxAmount = invoice.TaxAmount,
                                GrandTotal = invoice.GrandTotal,
                                PaidAmount = invoice.PaidAmount,
                                BalanceDue = invoice.BalanceDue,
                                Status = invoice.Status,
                                Lines = invoice.Lines.Select(l => new SalesInvoiceLineDto
                                {
                                    Id = l.Id,
                                    ItemDescription = l.Product != null ? l.Product.Name + " (" + l.Product.SKU + ")" : l.ItemDescription,
                                    Quantity = l.Quantity,
                                    UnitPrice = l.UnitPrice,
                                    DiscountAmount = l.DiscountAmount,
                                    TaxAmount = l.TaxAmount,
                                    LineTotal = l.LineTotal
                                }).ToList()
                            };
                            pdfBytes = _pdfGenerator.GenerateInvoicePdf(invoiceDto, companyName);
                            fileName = $"Invoice_{invoice.InvoiceNumber}.pdf";
                            break;
                        }
                    }
                    var allInvoices = await _salesService.GetInvoicesAsync();
                    pdfBytes = _pdfGenerator.GenerateSalesRegisterPdf(allInvoices, companyName);
                    fileName = $"Sales_Register_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Purchases":
                    if (selectedId != null)
                    {
                        var bill = await _context.PurchaseBills.Include(b => b.Vendor).Include(b => b.Lines).ThenInclude(l => l.Product).FirstOrDefaultAsync(b => b.Id == selectedId.Value);
                        if (bill != null)
                        {
                            // The bill DTO follows the invoice pattern with Vendor in place of
                            // Customer; no per-line discount is set on bill lines.
                            var billDto = new PurchaseBillDto
                            {
                                Id = bill.Id,
                                PublicId = bill.PublicId,
                                BranchName = "Main Branch",
                                VendorName = bill.Vendor?.Name ?? "Supplier",
                                VendorCode = bill.Vendor?.Code ?? "VEND",
                                BillNumber = bill.BillNumber,
                                BillDate = bill.BillDate,
                                DueDate = bill.DueDate,
                                SubTotal = bill.SubTotal,
                                DiscountAmount = bill.DiscountAmount,
                                TaxAmount = bill.TaxAmount,
                                GrandTotal = bill.GrandTotal,
                                PaidAmount = bill.PaidAmount,
                                BalanceDue = bill.BalanceDue,
                                Status = bill.Status,
                                Lines = bill.Lines.Select(l => new PurchaseBillLineDto
                                {
                                    Id = l.Id,
                                    ItemDescription = l.Product != null ? l.Product.Name + " (" + l.Product.SKU + ")" : l.ItemDescription,
                                    Quantity = l.Quantity,
                                    UnitPrice = l.UnitPrice,
                                    TaxAmount = l.TaxAmount,
                                    LineTotal = l.LineTotal
                                }).ToList()
                            };
                            pdfBytes = _pdfGenerator.GeneratePurchaseBillPdf(billDto, companyName);
                            fileName = $"Bill_{bill.BillNumber}.pdf";
                            break;
                        }
                    }
                    var allBills = await _purchaseService.GetBillsAsync();
                    pdfBytes = _pdfGenerator.GeneratePurchaseRegisterPdf(allBills, companyName);
                    fileName = $"Purchase_Register_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Vouchers":
                    if (selectedId != null)
                    {
                        var voucher = await _context.Vouchers.Include(v => v.Lines).ThenInclude(l => l.Account).FirstOrDefaultAsync(v => v.Id == selectedId.Value);
                        if (voucher != null)
                        {
                            // Voucher PDF lines use DebitAmount and CreditAmount, while the void
                            // path above adjusts balances with the base amounts.
                            var voucherDto = new VoucherDto
                            {
                                Id = voucher.Id,
                                PublicId = voucher.PublicId,
                                BranchName = "Main Branch",
                                VoucherNumber = voucher.VoucherNumber,
                                VoucherType = voucher.VoucherType,
                                VoucherDate = voucher.VoucherDate,
                                ReferenceNo = voucher.ReferenceNo,
                                Narration = voucher.Narration,
                                TotalDebit = voucher.TotalDebit,
                                TotalCredit = voucher.TotalCredit,
                                Status = voucher.Status,
                                Lines = voucher.Lines.Select(l => new VoucherLineDto
                                {
                                    Id = l.Id,
                                    AccountCode = l.Account?.Code ?? "-",
                                    AccountName = l.Account?.Name ?? "-",
                                    DebitAmount = l.DebitAmount,
                                    CreditAmount = l.CreditAmount,
                                    Narration = l.Narration
                                }).ToList()
                            };
                            pdfBytes = _pdfGenerator.GenerateVoucherPdf(voucherDto, companyName);
                            fileName = $"Voucher_{voucher.VoucherNumber}.pdf";
                            break;
                        }
                    }
                    var allVouchers = await _voucherService.GetVouchersAsync();
                    pdfBytes = _pdfGenerator.GenerateVouchersRegisterPdf(allVouchers, companyName);
                    fileName = $"Vouchers_Register_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Inventory":
                    var products = await _inventoryService.GetProductsAsync();
                    pdfBytes = _pdfGenerator.GenerateInventoryStockPdf(products, companyName);
                    fileName = $"Inventory_Stock_Valuation_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Customers":
                    var customers = await _salesService.GetCustomersAsync();
                    pdfBytes = _pdfGenerator.GenerateCustomersReportPdf(customers, companyName);
                    fileName = $"Customer_Balances_Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Vendors":
                    var vendors = await _purchaseService.GetVendorsAsync();
                    pdfBytes = _pdfGenerator.GenerateVendorsReportPdf(vendors, companyName);
                    fileName = $"Vendor_Balances_Report_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Banking":
                    var accounts = await _bankingService.GetAccountsAsync();
                    pdfBytes = _pdfGenerator.GenerateBankingReportPdf(accounts, companyName);
                    fileName = $"Bank_Cash_Position_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "Accounts":
                    var flatAccounts = await _accountingService.GetFlatAccountsAsync(null, null, true);
                    pdfBytes = _pdfGenerator.GenerateChartOfAccountsPdf(flatAccounts, companyName);
                    fileName = $"Chart_Of_Accounts_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                    break;

                case "GeneralLedger":
                    var glAccounts = await _accountingService.GetFlatAccountsAsync(null, null, true);
                    var selectedAccount = glAccounts.FirstOrDefault(a => a.AllowDirectPosting) ?? glAccounts.FirstOrDefault();
                    // The ledger account is the selected row's Id if any, else the first account
                    // allowing direct posting, else the first account, else 1. Ledger grid rows
                    // carry no Id, so from this view the account comes from that list. The report
                    // covers 1 January of this year to today.
                    int ledgerAccountId = selectedId ?? selectedAccount?.Id ?? 1;
                    var glReport = await _reportingService.GetGeneralLedgerReportAsync(ledgerAccountId, new DateTime(DateTime.Now.Year, 1, 1), DateTime.Today);
                    pdfBytes = _pdfGenerator.GenerateGeneralLedgerPdf(glReport, companyName);
                    fileName = $"GeneralLedger_{glReport.AccountCode}_{DateTime.Now:yyyyMMdd}.pdf";
                    break;

                case "TrialBalance":
                    var tbReport = await _reportingService.GetTrialBalanceReportAsync(DateTime.Today);
                    pdfBytes = _pdfGenerator.GenerateTrialBalancePdf(tbReport);
                    fileName = $"TrialBalance_{DateTime.Now:yyyyMMdd}.pdf";
                    break;

                case "ProfitLoss":
                    // The P&L PDF uses the same month-to-date start as the grid view but ends at
                    // today's date instead of the current moment.
                    var plReport = await _reportingService.GetProfitAndLossReportAsync(new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), DateTime.Today);
                    pdfBytes = _pdfGenerator.GenerateProfitAndLossPdf(plReport);
                    fileName = $"ProfitAndLoss_{DateTime.Now:yyyyMMdd}.pdf";
                    break;

                case "BalanceSheet":
                    var bsReport = await _reportingService.GetBalanceSheetReportAsync(DateTime.Today);
                    pdfBytes = _pdfGenerator.GenerateBalanceSheetPdf(bsReport);
                    fileName = $"BalanceSheet_{DateTime.Now:yyyyMMdd}.pdf";
                    break;

                default:
                    var tbDefault = await _reportingService.GetTrialBalanceReportAsync(DateTime.Today);
                    pdfBytes = _pdfGenerator.GenerateTrialBalancePdf(tbDefault);
                    fileName = $"Financial_Report_{DateTime.Now:yyyyMMdd}.pdf";
                    break;
            }

            // Nothing is written when the generator returns null or empty bytes.
            // WriteAllBytesAsync overwrites a file of the same name, so reprinting one invoice
            // replaces its earlier temp PDF, while report names carry a timestamp.
            if (pdfBytes != null && pdfBytes.Length > 0)
            {
                string tempDir = Path.Combine(Path.GetTempPath(), "SaaSAccounting");
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                string tempPath = Path.Combine(tempDir, fileName);
                await File.WriteAllBytesAsync(tempPath, pdfBytes);
                // UseShellExecute must be true to open a document path with its associated program
                // on .NET Core and later.
                Process.Start(new ProcessStartInfo(tempPath) { UseShellExecute = true });
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error generating PDF document: {ex.Message}", "PDF Generator", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Changes made while SetupStatusFilterForView rebuilds the combo are ignored; otherwise only
    /// the three views that read the filter reload.
    /// </summary>
    private async void CboStatusFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFilterDropdown) return;
        if (_currentView is "Vouchers" or "Sales" or "Purchases")
        {
            await SwitchViewAsync(_currentView);
        }
    }

    /// <summary>
    /// Saves the chosen section, gives the primary style to the section button whose filter matches
    /// and the secondary style to the rest, then reloads Accounts so the new filter applies.
    /// </summary>
    private async void BtnCoaFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string filter)
        {
            _coaFilter = filter;
            
            // Highlight selected button
            var activeStyle = (Style)FindResource("ModernButton");
            var inactiveStyle = (Style)FindResource("SecondaryButton");
            
            if (BtnCoaAll != null) BtnCoaAll.Style = (filter == "All") ? activeStyle : inactiveStyle;
            if (BtnCoaAssets != null) BtnCoaAssets.Style = (filter == "Assets") ? activeStyle : inactiveStyle;
            if (BtnCoaLiabilities != null) BtnCoaLiabilities.Style = (filter == "Liabilities") ? activeStyle : inactiveStyle;
            if (BtnCoaEquity != null) BtnCoaEquity.Style = (filter == "Equity") ? activeStyle : inactiveStyle;
            if (BtnCoaRevenue != null) BtnCoaRevenue.Style = (filter == "Revenue") ? activeStyle : inactiveStyle;
            if (BtnCoaExpense != null) BtnCoaExpense.Style = (filter == "Expense") ? activeStyle : inactiveStyle;
            
            await SwitchViewAsync("Accounts");
        }
    }

    /// <summary>
    /// Opens each module's dialog with the selected Id. For Sales and Purchases the edit action is
    /// the payment dialog, with true for invoices and false for bills.
    /// </summary>
    private async void BtnGridEdit_Click(object sender, RoutedEventArgs e)
    {
        if (MainDataGrid.SelectedItem == null)
        {
            MessageBox.Show("Please select a record from the table first.", "Select Record", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        dynamic selected = MainDataGrid.SelectedItem;
        var idProp = selected.GetType().GetProperty("Id");
        if (idProp == null) return;
        int id = (int)idProp.GetValue(selected);

        if (_currentView == "Accounts")
        {
            var dlg = new AccountDialogWindow(id) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Accounts");
        }
        else if (_currentView == "Customers")
        {
            var dlg = new CustomerDialogWindow(id) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Customers");
        }
        else if (_currentView == "Vendors")
        {
            var dlg = new VendorDialogWindow(id) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Vendors");
        }
        else if (_currentView == "Inventory")
        {
            var dlg = new ProductDialogWindow(id) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Inventory");
        }
        else if (_currentView == "Banking")
        {
            var dlg = new BankCashAccountDialogWindow(id) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Banking");
        }
        else if (_currentView == "Vouchers")
        {
            var dlg = new VoucherDialogWindow(id) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Vouchers");
        }
        else if (_currentView == "Sales")
        {
            var dlg = new PaymentDialogWindow(id, true) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Sales");
        }
        else if (_currentView == "Purchases")
        {
            var dlg = new PaymentDialogWindow(id, false) { Owner = this };
            if (dlg.ShowDialog() == true) await SwitchViewAsync("Purchases");
        }
    }

    /// <summary>
    /// Asks once, then deactivates master records by clearing IsActive and saving, so the rows stay
    /// in the database; documents go through their services' cancel paths. The Record status
    /// updated message follows any branch that does not throw.
    /// </summary>
    private async void BtnGridDelete_Click(object sender, RoutedEventArgs e)
    {
        if (MainDataGrid.SelectedItem == null)
        {
            MessageBox.Show("Please select a record from the table first.", "Select Record", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        dynamic selected = MainDataGrid.SelectedItem;
        var idProp = selected.GetType().GetProperty("Id");
        if (idProp == null) return;
        int id = (int)idProp.GetValue(selected);

        var confirm = MessageBox.Show($"Are you sure you want to delete/deactivate this record?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        try
        {
            if (_currentView == "Accounts")
            {
                var acc = await _context.Accounts.FirstOrDefaultAsync(a => a.Id == id);
                if (acc != null) 
                { 
                    acc.IsActive = false; 
                    await _context.SaveChangesAsync(); 
                }
            }
            else if (_currentView == "Customers")
            {
                var cust = await _context.Customers.FirstOrDefaultAsync(c => c.Id == id);
                if (cust != null) 
                { 
                    cust.IsActive = false; 
                    await _context.SaveChangesAsync(); 
                }
            }
            else if (_currentView == "Vendors")
            {
                var vend = await _context.Vendors.FirstOrDefaultAsync(v => v.Id == id);
                if (vend != null) 
                { 
                    vend.IsActive = false; 
                    await _context.SaveChangesAsync(); 
                }
            }
            else if (_currentView == "Inventory")
            {
                var prod = await _context.Products.FirstOrDefaultAsync(p => p.Id == id);
                if (prod != null) 
                { 
                    prod.IsActive = false; 
                    await _context.SaveChangesAsync(); 
                }
            }
            else if (_currentView == "Banking")
            {
                // The bank account's linked ledger account is loaded and deactivated with it, and
                // both flags are written by the same save.
                var bank = await _context.BankCashAccounts.Include(b => b.Account).FirstOrDefaultAsync(b => b.Id == id);
                if (bank != null) 
                { 
                    bank.IsActive = false; 
                    if (bank.Account != null) bank.Account.IsActive = false;
                    await _context.SaveChangesAsync(); 
                }
            }
            else if (_currentView == "Vouchers")
            {
                var v = await _context.Vouchers.FirstOrDefaultAsync(x => x.Id == id);
                if (v != null) 
                { 
                    // The voucher service cancels an unposted voucher and refuses a posted one,
                    // whose ledger only Void or a reversal undoes
                    await _voucherService.CancelVoucherAsync(v.PublicId, "Deleted from desktop console"); 
                }
            }
            else if (_currentView == "Sales")
            {
                var inv = await _context.SalesInvoices.FirstOrDefaultAsync(x => x.Id == id);
                if (inv != null) 
                { 
                    // The proper cancel path reverses the customer balance, stock and ledger
                    await _salesService.CancelInvoiceAsync(inv.PublicId, "Deleted from desktop console"); 
                }
            }
            else if (_currentView == "Purchases")
            {
                var b = await _context.PurchaseBills.FirstOrDefaultAsync(x => x.Id == id);
                if (b != null) 
                { 
                    // The proper cancel path reverses the vendor balance, stock and ledger
                    await _purchaseService.CancelBillAsync(b.PublicId, "Deleted from desktop console"); 
                }
            }

            MessageBox.Show("Record status updated.", "Updated", MessageBoxButton.OK, MessageBoxImage.Information);
            await SwitchViewAsync(_currentView);
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error updating record: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnQuickVoucher_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new VoucherDialogWindow { Owner = this };
        // The quick voucher button refreshes only the dashboard metrics, since it is used from the
        // dashboard and does not switch view.
        if (dlg.ShowDialog() == true) await LoadDashboardMetricsAsync();
    }

    private async void BtnQuickAccount_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new AccountDialogWindow { Owner = this };
        if (dlg.ShowDialog() == true) await SwitchViewAsync("Accounts");
    }

    private void BtnQuickFiscalYears_Click(object sender, RoutedEventArgs e)
    {
        // The dialog result is not used and no view is reloaded afterwards.
        var dlg = new FiscalYearDialogWindow { Owner = this };
        dlg.ShowDialog();
    }

    private async void BtnQuickProduct_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ProductDialogWindow { Owner = this };
        if (dlg.ShowDialog() == true) await SwitchViewAsync("Inventory");
    }

    private async void BtnQuickCustomer_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CustomerDialogWindow { Owner = this };
        if (dlg.ShowDialog() == true) await SwitchViewAsync("Customers");
    }

    private async void BtnQuickVendor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new VendorDialogWindow { Owner = this };
        if (dlg.ShowDialog() == true) await SwitchViewAsync("Vendors");
    }

    private async void BtnQuickTrialBalance_Click(object sender, RoutedEventArgs e)
    {
        await SwitchViewAsync("TrialBalance");
    }

    private async void BtnQuickExcel_Click(object sender, RoutedEventArgs e)
    {
        await RunExcelExportAsync();
    }

    /// <summary>
    /// Works on the same database file path that App.OnStartup builds, so the two must stay in
    /// step. One three-way prompt picks the action: Yes copies the file into Backups and offers an
    /// extra copy elsewhere, and No restores a chosen file over it.
    /// </summary>
    private async void BtnQuickBackup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var sourcePath = Path.Combine(appData, "SaaSAccounting", "SaaSAccounting_Local.db");
            var backupFolder = Path.Combine(appData, "SaaSAccounting", "Backups");
            
            if (!Directory.Exists(backupFolder))
            {
                Directory.CreateDirectory(backupFolder);
            }

            var status = _licenseService.GetLicenseStatus();
            // Production means licensed and not a demo; a lifetime license counts as production.
            bool isProduction = status.IsLicensed && !status.IsDemo;

            var result = MessageBox.Show(
                "🛡️ SAcc Database Protection & Disaster Recovery:\n\n" +
                "• Click [YES] to CREATE an Instant Backup Snapshot now.\n" +
                "• Click [NO] to RESTORE Database from a Backup File (Production Mode Only).\n" +
                "• Click [CANCEL] to Open the Backups Directory in Windows Explorer.",
                "Database Protection & Disaster Recovery",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                if (File.Exists(sourcePath))
                {
                    // The timestamp is down to the second so repeated backups get distinct names,
                    // and overwrite is allowed in case two land in the same second.
                    var backupFile = Path.Combine(backupFolder, $"SAcc_ManualBackup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                    File.Copy(sourcePath, backupFile, true);

                    // Also save a copy to Desktop or an external drive chosen by the user
                    var saveDialog = new SaveFileDialog
                    {
                        Title = "Save Extra Backup Copy to Desktop / External Drive",
                        FileName = $"SAcc_Accounting_Backup_{DateTime.Now:yyyyMMdd_HHmm}.db",
                        Filter = "SQLite Database (*.db)|*.db|All Files (*.*)|*.*",
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    };

                    // The extra copy is optional; cancelling this save dialog still reports
                    // success for the copy already written to Backups.
                    if (saveDialog.ShowDialog() == true)
                    {
                        File.Copy(sourcePath, saveDialog.FileName, true);
                    }

                    MessageBox.Show($"✅ Secure Backup Created Successfully!\n\nLocation: {backupFile}", "Backup Created", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Active database file not found to backup.", "Backup Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else if (result == MessageBoxResult.No)
            {
                // Restore is refused for demo and unlicensed states before any file dialog opens.
                if (!isProduction)
                {
                    MessageBox.Show("⛔ Database Restore is Locked in Demo Mode:\n\nDatabase backup restoration is strictly restricted to activated Production licenses to protect system data integrity.\n\nPlease activate your license to restore historical company backups.", "Production Feature Only", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var openDialog = new OpenFileDialog
                {
                    Title = "Select SAcc SQLite Database Backup to Restore",
                    Filter = "SQLite Database (*.db)|*.db|All Files (*.*)|*.*",
                    InitialDirectory = backupFolder
                };

                if (openDialog.ShowDialog() == true)
                {
                    var confirmRestore = MessageBox.Show(
                        $"⚠️ RESTORE DATABASE CONFIRMATION:\n\nAre you sure you want to restore database from:\n{openDialog.FileName}?\n\nThis will replace the current active records with this backup.",
                        "Confirm Database Restore",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    if (confirmRestore == MessageBoxResult.Yes)
                    {
                        // Safety backup before restoring
                        if (File.Exists(sourcePath))
                        {
                            // The current file is copied first as a pre-restore backup, so a
                            // restore can itself be undone by restoring that file.
                            var preRestoreBackup = Path.Combine(backupFolder, $"PreRestore_SafetyBackup_{DateTime.Now:yyyyMMdd_HHmmss}.db");
                            File.Copy(sourcePath, preRestoreBackup, true);
                        }

                        // Replace database
                        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                        // ClearAllPools runs just before this copy so pooled SQLite connections
                        // let go of the file before it is overwritten; the dashboard reload below
                        // then reads from the restored file.
                        File.Copy(openDialog.FileName, sourcePath, true);

                        await LoadDashboardMetricsAsync();
                        TxtTenantSubtitle.Text = $"{_tenantContext.TenantName} | Base Currency: PKR (₨)";

                        MessageBox.Show("✅ Database Successfully Restored!\n\nAll company ledgers, vouchers, invoices, and stock data have been reloaded.", "Database Restored", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Backup / Restore operation notice: {ex.Message}", "Disaster Recovery Notice", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void BtnExportGridExcel_Click(object sender, RoutedEventArgs e)
    {
        await RunExcelExportAsync();
    }

    private async void BtnQuickVoucherNav_Click(object sender, RoutedEventArgs e)
    {
        await SwitchViewAsync("Vouchers");
    }

    private async void BtnQuickInventoryNav_Click(object sender, RoutedEventArgs e)
    {
        await SwitchViewAsync("Inventory");
    }

    private async void BtnQuickCustomerNav_Click(object sender, RoutedEventArgs e)
    {
        await SwitchViewAsync("Customers");
    }

    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        await SwitchViewAsync(_currentView);
        // Refresh reloads the view and the badge, but does not run the lock check or show the
        // overlay; that is left to the timer.
        UpdateLicenseBadge();
    }

    private void BtnEnterLicenseKey_Click(object sender, RoutedEventArgs e)
    {
        // The badge is refreshed only when the activation dialog returns true.
        var dlg = new ActivationKeyDialogWindow { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            UpdateLicenseBadge();
        }
    }

    private async void BtnOpenDeployerConsole_Click(object sender, RoutedEventArgs e)
    {
        var deployer = new MasterDeployerConsoleWindow { Owner = this };
        deployer.ShowDialog();
        
        // The deployer console may change the license, so the full check runs afterwards and the
        // dashboard reloads only when it passes.
        if (CheckAndEnforceLicense()) 
        {
            await LoadDashboardMetricsAsync();
        }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Control and Shift are each tested on their own, so the shortcut also fires when Alt is
        // held with them.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && 
            (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && 
            e.Key == Key.L)
        {
            // The key event args are passed where RoutedEventArgs is expected; the deployer
            // handler uses neither argument.
            BtnOpenDeployerConsole_Click(sender, e);
        }
    }

    /// <summary>
    /// Filters the current rows on every keystroke, ignoring case: a row is kept when any of its
    /// property values, as text, contains the trimmed query. Amounts are already text such as ₨
    /// 1,250.00, so typing 1,250 matches them. An empty query restores the full list, and the
    /// filtered list is never stored, so a reload brings every row back.
    /// </summary>
    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        string query = TxtSearch.Text.Trim().ToLower();
        if (string.IsNullOrEmpty(query))
        {
            MainDataGrid.ItemsSource = _currentRawData as System.Collections.IEnumerable;
            return;
        }

        // Safe filter on dynamic objects
        if (_currentRawData is System.Collections.IEnumerable enumerable)
        {
            var filtered = new List<object>();
            foreach (var item in enumerable)
            {
                if (item.GetType().GetProperties().Any(p => (p.GetValue(item)?.ToString() ?? "").ToLower().Contains(query)))
                {
                    filtered.Add(item);
                }
            }
            MainDataGrid.ItemsSource = filtered;
        }
    }

    /// <summary>
    /// Syncs all data to an Excel workbook through the service and opens the returned path with the
    /// shell when it exists; when openAfterExport is false or the file is absent it reports the
    /// path in a message instead. Every caller in this window passes no argument, so the default
    /// true applies.
    /// </summary>
    private async Task RunExcelExportAsync(bool openAfterExport = true)
    {
        try
        {
            var path = await _excelService.SyncAllDataToExcelAsync();
            if (openAfterExport && File.Exists(path))
            {
                new Process { StartInfo = new ProcessStartInfo(path) { UseShellExecute = true } }.Start();
            }
            else
            {
                MessageBox.Show($"Data exported and synced to Excel:\n{path}", "Live Excel Sync", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            // Export failures are shown as an information notice rather than an error, and the
            // window stays usable.
            MessageBox.Show($"Excel export notice: {ex.Message}", "Excel Notice", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private async void BtnOverlayStartDemo_Click(object sender, RoutedEventArgs e)
    {
        // On success the overlay is hidden, the badge refreshed and the dashboard loaded; on
        // failure the full check runs again so the overlay and demo button reflect the service's
        // current status.
        if (_licenseService.StartThreeDayDemo(out string msg))
        {
            MessageBox.Show(msg, "⚡ 3-Day Demo Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            PanelLockOverlay.Visibility = Visibility.Collapsed;
            UpdateLicenseBadge();
            await LoadDashboardMetricsAsync();
        }
        else
        {
            MessageBox.Show(msg, "Demo Already Used / Expired", MessageBoxButton.OK, MessageBoxImage.Warning);
            CheckAndEnforceLicense();
        }
    }

    private void BtnOverlayCopyHwid_Click(object sender, RoutedEventArgs e)
    {
        // Copies the hardware ID that CheckAndEnforceLicense last wrote to the overlay, not a
        // fresh read from the service.
        Clipboard.SetText(TxtOverlayHwid.Text);
        MessageBox.Show("Machine Hardware ID copied to clipboard! Share this ID with your system deployer/admin to receive your unlock key.", "ID Copied", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// An empty key shows an inline error. A key equal to either master text goes to the license
    /// service's master reset, which may refuse with a message shown inline; any other key goes to
    /// ValidateAndApplyActivationKey. Success in either path hides the overlay, clears the box,
    /// refreshes the badge and loads the dashboard.
    /// </summary>
    private async void BtnOverlayUnlock_Click(object sender, RoutedEventArgs e)
    {
        TxtOverlayError.Text = string.Empty;
        string key = TxtOverlayActivationKey.Text.Trim();
        
        if (string.IsNullOrWhiteSpace(key))
        {
            TxtOverlayError.Text = "Please enter the activation key.";
            return;
        }

        // Master Key Override Shortcut
        if (key == "<MASTER_PASSWORD>" || key.Equals("<MASTER_UNLOCK_KEY>", StringComparison.OrdinalIgnoreCase))
        {
            // The overlay opens only when the licence service accepts the master password.
            if (!_licenseService.ResetLicenseWithMasterPassword("<MASTER_PASSWORD>", 36500, null, out string resetMessage))
            {
                TxtOverlayError.Text = resetMessage;
                return;
            }
            MessageBox.Show("Lifetime License successfully activated via Master Key!", "SAcc Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            PanelLockOverlay.Visibility = Visibility.Collapsed;
            TxtOverlayActivationKey.Text = string.Empty;
            UpdateLicenseBadge();
            await LoadDashboardMetricsAsync();
            return;
        }

        if (_licenseService.ValidateAndApplyActivationKey(key, out string msg))
        {
            MessageBox.Show(msg, "SAcc Activated", MessageBoxButton.OK, MessageBoxImage.Information);
            PanelLockOverlay.Visibility = Visibility.Collapsed;
            TxtOverlayActivationKey.Text = string.Empty;
            
            UpdateLicenseBadge();
            await LoadDashboardMetricsAsync();
        }
        else
        {
            // A rejected key leaves the overlay up and shows the service's message inline, so the
            // user can retry.
            TxtOverlayError.Text = msg;
        }
    }

    private void BtnOverlayExit_Click(object sender, RoutedEventArgs e)
    {
        // Exit shuts down the whole application, not just this window.
        System.Windows.Application.Current.Shutdown();
    }
}
