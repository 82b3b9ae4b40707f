/*
 * Shows the fiscal years stored in the database with their periods, and lets the user create a
 * year, change one period's status or close a whole year. LoadFiscalYearsAsync reads years and
 * periods without tracking and copies them into flat view models in the bound FiscalYears
 * collection. Each action writes through the year service or the window's own AppDbContext, then
 * calls LoadFiscalYearsAsync again so the list shows the stored state. The context and service are
 * resolved from App.Services in the constructor, and every handler uses those same instances for
 * the life of the window.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using SaaS.Application.Interfaces;
using SaaS.Domain.Entities;
using SaaS.Domain.Enums;
using SaaS.Infrastructure.Persistence;

namespace SaaS.Desktop.Dialogs;

public partial class FiscalYearDialogWindow : Window
{
    // =========================================================
    // ViewModels for Binding UI
    // =========================================================
    public class PeriodViewModel
    {
        /// <summary>
        /// A flat copy of one stored period; it is filled only by LoadFiscalYearsAsync and is never
        /// changed after that.
        /// </summary>
        public int Id { get; set; }
        public int FiscalYearId { get; set; }
        public string Name { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public PeriodStatus Status { get; set; }

        /// <summary>
        /// The year is left out, so a July period shows as "Jul 01 - Jul 31"; month names follow
        /// the current culture.
        /// </summary>
        public string DateRangeText => $"{StartDate:MMM dd} - {EndDate:MMM dd}";
        /// <summary>
        /// Any status outside the four listed falls back to the enum member's name.
        /// </summary>
        public string StatusDisplay => Status switch
        {
            PeriodStatus.Open => "Open",
            PeriodStatus.SoftLocked => "Soft-Locked",
            PeriodStatus.HardLocked => "Hard-Locked",
            PeriodStatus.Closed => "Closed",
            _ => Status.ToString()
        };

        /// <summary>
        /// Open is green and SoftLocked is amber; HardLocked, Closed and any other value are red. A
        /// new brush is built on each read.
        /// </summary>
        public Brush StatusColorBrush => Status switch
        {
            PeriodStatus.Open => (Brush)new BrushConverter().ConvertFromString("#15803D"),
            PeriodStatus.SoftLocked => (Brush)new BrushConverter().ConvertFromString("#D97706"),
            _ => (Brush)new BrushConverter().ConvertFromString("#DC2626")
        };

        /// <summary>
        /// The Open button is hidden only for open periods, Soft-Lock is shown only for open
        /// periods, and Close is hidden only for closed ones. A HardLocked period therefore offers
        /// Open and Close but not Soft-Lock.
        /// </summary>
        public Visibility ShowOpenBtn => Status == PeriodStatus.Open ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ShowSoftLockBtn => Status != PeriodStatus.Open ? Visibility.Collapsed : Visibility.Visible;
        public Visibility ShowCloseBtn => Status == PeriodStatus.Closed ? Visibility.Collapsed : Visibility.Visible;
    }

    public class FiscalYearViewModel
    {
        public int Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// A plain list set once when the view model is built, so a change to a period shows only
        /// after the whole collection is reloaded.
        /// </summary>
        public List<PeriodViewModel> Periods { get; set; } = new();

        public string DateRangeDisplay => $"({StartDate:yyyy-MM-dd} to {EndDate:yyyy-MM-dd})";
        public string StatusText => IsClosed ? "Year Closed" : "Active Year";
        /// <summary>
        /// Closed years get a grey badge and active years get a green one; the foreground brush
        /// below follows the same split.
        /// </summary>
        public Brush StatusBgBrush => IsClosed ? (Brush)new BrushConverter().ConvertFromString("#F1F5F9") : (Brush)new BrushConverter().ConvertFromString("#DCFCE7");
        public Brush StatusFgBrush => IsClosed ? (Brush)new BrushConverter().ConvertFromString("#475569") : (Brush)new BrushConverter().ConvertFromString("#15803D");
        /// <summary>
        /// Once a year is closed, its close button is hidden, so a closed year cannot be closed
        /// again from this window.
        /// </summary>
        public Visibility CloseYearButtonVisibility => IsClosed ? Visibility.Collapsed : Visibility.Visible;
    }

    // =========================================================
    // Service Injections & Constructor
    // =========================================================
    private readonly IFiscalYearService _fiscalYearService;
    /// <summary>
    /// Handlers load tracked entities from this context for their updates. Reads in
    /// LoadFiscalYearsAsync use AsNoTracking and add nothing to it.
    /// </summary>
    private readonly AppDbContext _context;
    public ObservableCollection<FiscalYearViewModel> FiscalYears { get; set; } = new();

    public FiscalYearDialogWindow()
    {
        InitializeComponent();
        _fiscalYearService = App.Services.GetRequiredService<IFiscalYearService>();
        _context = App.Services.GetRequiredService<AppDbContext>();

        // Default new year dates suggestions
        DpStartDate.SelectedDate = new DateTime(DateTime.Now.Year, 7, 1);
        DpEndDate.SelectedDate = new DateTime(DateTime.Now.Year + 1, 6, 30);
        // In 2024, for example, the suggestions are 2024-07-01 to 2025-06-30, named "Fiscal Year
        // 2024-2025".
        TxtYearName.Text = $"Fiscal Year {DateTime.Now.Year}-{DateTime.Now.Year + 1}";

        // The control is bound to the collection instance once, so the Clear and Add calls in
        // LoadFiscalYearsAsync update the list without binding it again.
        IcFiscalYears.ItemsSource = FiscalYears;
        // The first load waits for Loaded, when the window's controls are ready. Errors are caught
        // inside LoadFiscalYearsAsync, so nothing escapes this async lambda.
        Loaded += async (s, e) => await LoadFiscalYearsAsync();
    }

    // =========================================================
    // Database Operations & UI Logic
    // =========================================================
    private async Task LoadFiscalYearsAsync()
    {
        try
        {
            // Newest year first. Because of AsNoTracking, the handlers below fetch the rows again
            // before they change them.
            var dbFiscalYears = await _context.FiscalYears
                .Include(y => y.Periods)
                .AsNoTracking()
                .OrderByDescending(y => y.StartDate)
                .ToListAsync();

            // The clear comes after the query, so if the query fails the list keeps its old
            // contents. Each successful call replaces the items and never appends.
            FiscalYears.Clear();
            foreach (var fy in dbFiscalYears)
            {
                var vm = new FiscalYearViewModel
                {
                    Id = fy.Id,
                    Code = fy.Code,
                    Name = fy.Name,
                    StartDate = fy.StartDate,
                    EndDate = fy.EndDate,
                    IsClosed = fy.IsClosed,
                    Periods = fy.Periods.OrderBy(p => p.PeriodNumber).Select(p => new PeriodViewModel
                    {
                        Id = p.Id,
                        FiscalYearId = p.FiscalYearId,
                        Name = p.Name,
                        StartDate = p.StartDate,
                        EndDate = p.EndDate,
                        Status = p.Status
                    }).ToList()
                };
                FiscalYears.Add(vm);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error loading fiscal periods: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnNewFiscalYear_Click(object sender, RoutedEventArgs e)
    {
        // Toggles the new-year panel, so a second click hides it again.
        PnlNewYear.Visibility = PnlNewYear.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void BtnCancelNewYear_Click(object sender, RoutedEventArgs e)
    {
        PnlNewYear.Visibility = Visibility.Collapsed;
    }

    private async void BtnSaveFiscalYear_Click(object sender, RoutedEventArgs e)
    {
        var name = TxtYearName.Text.Trim();
        var start = DpStartDate.SelectedDate;
        var end = DpEndDate.SelectedDate;

        // The name is checked after trimming, so a name of only spaces is rejected.
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Please enter a valid fiscal year name.", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Null dates are checked first. Equal dates count as invalid, so a year must end at least
        // one day after it starts.
        if (start == null || end == null || start >= end)
        {
            MessageBox.Show("Please specify valid Start and End dates (Start Date must be before End Date).", "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Period generation happens inside the service, one period a month of the year.
            var created = await _fiscalYearService.CreateFiscalYearAsync(name, start.Value, end.Value);
            // The period count comes from the entity the service returns, not from a separate
            // query.
            MessageBox.Show($"Fiscal Year '{name}' created successfully with {created.Periods.Count} monthly periods generated automatically!", "Fiscal Year Created", MessageBoxButton.OK, MessageBoxImage.Information);
            PnlNewYear.Visibility = Visibility.Collapsed;
            await LoadFiscalYearsAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error creating fiscal year: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void BtnSetPeriodStatus_Click(object sender, RoutedEventArgs e)
    {
        // The button must carry the period view model in Tag and a status string in
        // CommandParameter; if either is missing, the click does nothing and shows no message.
        if (sender is Button btn && btn.Tag is PeriodViewModel period && btn.CommandParameter is string statusStr)
        {
            // Any other string, including "HardLocked", maps to Open.
            var newStatus = statusStr switch
            {
                "Open" => PeriodStatus.Open,
                "SoftLocked" => PeriodStatus.SoftLocked,
                "Closed" => PeriodStatus.Closed,
                _ => PeriodStatus.Open
            };

            var result = MessageBox.Show($"Change status of '{period.Name}' to '{newStatus}'?", "Confirm Period Status Change", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // Only the Id from the view model is used; the row is fetched again as a tracked
                // entity so the save writes it.
                var dbPeriod = await _context.FiscalPeriods.FirstOrDefaultAsync(x => x.Id == period.Id);
                // If the period no longer exists, nothing is saved, and the user is told so after
                // the list is reloaded.
                if (dbPeriod != null)
                {
                    dbPeriod.Status = newStatus;
                    // The reason and the UTC time are set on every change, reopening to Open
                    // included, for example "Status updated to Open".
                    dbPeriod.LockReason = $"Status updated to {newStatus}";
                    dbPeriod.LockedAtUtc = DateTime.UtcNow;
                    await _context.SaveChangesAsync();
                }
                else
                {
                    await LoadFiscalYearsAsync();
                    MessageBox.Show($"Period '{period.Name}' no longer exists; nothing was changed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The reload rebuilds the badges and button visibility from the saved status.
                await LoadFiscalYearsAsync();
                MessageBox.Show($"Period '{period.Name}' status updated to {newStatus}.", "Period Status Updated", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error updating period status: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private async void BtnCloseFiscalYear_Click(object sender, RoutedEventArgs e)
    {
        // For this button, Tag holds the year's Id as an int, not a view model.
        if (sender is Button btn && btn.Tag is int yearId)
        {
            // The in-memory list is used only for the name shown in messages; the change itself is
            // made on a fresh database row.
            var year = FiscalYears.FirstOrDefault(x => x.Id == yearId);
            if (year == null) return;

            var result = MessageBox.Show(
                $"⚠️ Are you sure you want to CLOSE the entire Fiscal Year '{year.Name}'?\n\nAll its monthly periods will be permanently locked against new postings.",
                "Confirm Year-End Closing",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            try
            {
                // The periods are loaded with the year so the loop can change them and one save
                // can write them all together.
                var dbYear = await _context.FiscalYears.Include(f => f.Periods).FirstOrDefaultAsync(f => f.Id == yearId);
                if (dbYear != null)
                {
                    foreach (var per in dbYear.Periods)
                    {
                        // Every period becomes Closed whatever its status was, already closed or
                        // hard-locked ones included; LockReason is not touched here.
                        per.Status = PeriodStatus.Closed;
                        per.LockedAtUtc = DateTime.UtcNow;
                    }
                    dbYear.IsClosed = true;
                    dbYear.ClosedAtUtc = DateTime.UtcNow;
                    // One SaveChangesAsync writes the period changes and the year flag together.
                    await _context.SaveChangesAsync();
                }
                else
                {
                    MessageBox.Show($"Fiscal Year '{year.Name}' no longer exists; nothing was closed.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    await LoadFiscalYearsAsync();
                    return;
                }

                MessageBox.Show($"Fiscal Year '{year.Name}' closed successfully.", "Year Closed", MessageBoxButton.OK, MessageBoxImage.Information);
                await LoadFiscalYearsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error closing fiscal year: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Always returns true, whether or not anything was changed. Setting DialogResult requires
        // the window to have been opened with ShowDialog.
        DialogResult = true;
        Close();
    }
}
