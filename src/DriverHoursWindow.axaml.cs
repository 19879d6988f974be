/*
 * Loads one driver's month of tachograph records through the API client and shows them as a
 * six-week calendar and a day detail pane. Every user action (company, driver, day, month buttons,
 * calendar click, reload) leads into LoadCalendarAsync. That method fetches the calendar, refills
 * the combo boxes and observable collections, then fills the detail pane from the returned
 * selected day. Refilling combo boxes raises their SelectionChanged handlers, so a shared flag
 * stops those handlers from starting nested loads. Confirming a finding opens a separate review
 * window, which reloads the affected day after it saves.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Services;

namespace SyneRen.DownloadAssistant;

public partial class DriverHoursWindow : Window
{
    private readonly SyneRenApiClient _api;
    private readonly IReadOnlyList<DesktopCompany> _companies;
    private readonly ObservableCollection<DesktopDriverCalendarDay> _days = [];
    private readonly ObservableCollection<DesktopCalendarCell> _calendarCells = [];
    private readonly ObservableCollection<DesktopDriverActivity> _activities = [];
    private readonly ObservableCollection<DesktopDriverFinding> _findings = [];
    private DesktopCompany? _company;
    private DesktopTachographDriver? _driver;
    /// <summary>
    /// Always day 1 of a month, so AddMonths never clamps: 1 January plus one month is 1 February.
    /// </summary>
    private DateTime _period = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
    /// <summary>
    /// True only while LoadCalendarAsync reassigns combo box sources and selections, so the
    /// selection handlers ignore changes made by code.
    /// </summary>
    private bool _suppressSelectionEvents;

    public DriverHoursWindow(SyneRenApiClient api, IReadOnlyList<DesktopCompany> companies, DesktopCompany? selectedCompany)
    {
        _api = api;
        _companies = companies;
        InitializeComponent();
        CalendarCells.ItemsSource = _calendarCells;
        ActivitiesList.ItemsSource = _activities;
        FindingsList.ItemsSource = _findings;
        CompanyComboBox.ItemsSource = companies;
        // This selection normally fires CompanyComboBox_SelectionChanged, which stores _company
        // and runs the first load; with no companies nothing loads, because LoadCalendarAsync
        // needs a company.
        CompanyComboBox.SelectedItem = selectedCompany ?? companies.FirstOrDefault();
        UpdateMonthTitle();
    }

    private async void CompanyComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvents) return;
        _company = CompanyComboBox.SelectedItem as DesktopCompany;
        // The driver is cleared so the next fetch sends no driver id; the driver list is then
        // refilled from the response.
        _driver = null;
        DriverComboBox.ItemsSource = null;
        await LoadCalendarAsync();
    }

    private async void DriverComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvents) return;
        _driver = DriverComboBox.SelectedItem as DesktopTachographDriver;
        // Clearing the driver does not reload, so the calendar on screen stays as it is.
        if (_driver is not null) await LoadCalendarAsync();
    }

    private async void DayComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_suppressSelectionEvents) return;
        // A chosen day reloads the month with that date, so the response carries that day's detail
        // as SelectedDay.
        if (DayComboBox.SelectedItem is DesktopDriverCalendarDay day)
            await LoadCalendarAsync(day.ActivityDate);
    }

    private async void PreviousButton_Click(object? sender, RoutedEventArgs e)
    {
        _period = _period.AddMonths(-1);
        await LoadCalendarAsync();
    }

    private async void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        _period = _period.AddMonths(1);
        await LoadCalendarAsync();
    }

    private async void LoadButton_Click(object? sender, RoutedEventArgs e) => await LoadCalendarAsync();

    private async Task LoadCalendarAsync(DateTime? selectedDate = null)
    {
        // Without a company nothing is fetched and the status text is left unchanged.
        if (_company is null) return;
        SetLoading(true, "Loading driver records…");
        try
        {
            var calendar = await _api.GetDriverCalendarAsync(_company.CompanyId, _driver?.UserId, _period.Year, _period.Month, selectedDate);
            // The flag is raised only after the await, so the assignments below cannot re-enter
            // this method through the selection handlers.
            _suppressSelectionEvents = true;
            try
            {
                DriverComboBox.ItemsSource = calendar.Drivers;
                // The response holds new driver objects, so the selection is matched by UserId; if
                // the driver is absent, the box shows no selection but _driver is kept.
                if (_driver is not null) DriverComboBox.SelectedItem = calendar.Drivers.FirstOrDefault(item => item.UserId == _driver.UserId);
                _days.Clear();
                foreach (var day in calendar.Days) _days.Add(day);
                // This must follow the refill of _days, because each cell looks up its day there.
                BuildCalendarCells();
                DayComboBox.ItemsSource = _days;
                if (selectedDate is not null) DayComboBox.SelectedItem = _days.FirstOrDefault(day => day.ActivityDate.Date == selectedDate.Value.Date);
            }
            finally { _suppressSelectionEvents = false; }
            // Runs after the flag is cleared; it only touches the detail collections and texts.
            ApplySelectedDay(calendar.SelectedDay);
            UpdateMonthTitle();
            CalendarStatusText.Text = _driver is null
                ? "Choose a driver to load their recorded days for this month."
                : $"{_days.Count} recorded day(s) found for {_period:MMMM yyyy}.";
        }
        catch (Exception ex)
        {
            // Any failure shows its message, and the previous calendar and detail stay on screen.
            CalendarStatusText.Text = ex.Message;
        }
        finally
        {
            // No message is passed, so the result or error text set above is not overwritten.
            SetLoading(false);
        }
    }

    private void ApplySelectedDay(DesktopDriverCalendarSelectedDay? day)
    {
        _activities.Clear();
        _findings.Clear();
        if (day is null)
        {
            SelectedDayTitleText.Text = "Day detail";
            SelectedDaySummaryText.Text = "Choose a recorded date to view its activity timeline.";
            return;
        }

        SelectedDayTitleText.Text = day.ActivityDate.ToString("dddd dd MMMM yyyy");
        SelectedDaySummaryText.Text = day.Summary;
        foreach (var finding in day.Findings) _findings.Add(finding);

        // Counters are kept per source slot. The visible totals reset after a
        // valid 45-minute rest (or 30 minutes following 15 minutes of rest).
        var countersBySource = new Dictionary<string, (int Driving, int Other, int RestMinutes)>();
        // Activities are taken in the order given, and each source slot keeps its own counters.
        // For example, Rest 20 stores a 20-minute first part, Driving 60 gives Driving 60, and a
        // later Rest 30 resets everything because a 15-minute part was already stored.
        foreach (var activity in day.Activities)
        {
            var sourceKey = string.IsNullOrWhiteSpace(activity.SourceLocation)
                ? "Unknown slot"
                : activity.SourceLocation;

            var counters = countersBySource.TryGetValue(sourceKey, out var currentCounters)
                ? currentCounters
                : (Driving: 0, Other: 0, RestMinutes: 0);
            // Negative durations count as zero.
            var duration = Math.Max(0, activity.DurationMinutes);

            if (activity.ActivityType.StartsWith("No card", StringComparison.OrdinalIgnoreCase))
            {
                // A no-card period also drops any stored first rest part.
                counters = (0, 0, 0);
            }
            else if (string.Equals(activity.ActivityType, "Driving", StringComparison.OrdinalIgnoreCase))
            {
                counters.Driving += duration;
            }
            else if (string.Equals(activity.ActivityType, "Other work", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(activity.ActivityType, "Work", StringComparison.OrdinalIgnoreCase))
            {
                counters.Other += duration;
            }
            else if (string.Equals(activity.ActivityType, "Rest", StringComparison.OrdinalIgnoreCase))
            {
                if (duration >= 45 || (counters.RestMinutes >= 15 && duration >= 30))
                    counters = (0, 0, 0);
                else if (duration >= 15 && counters.RestMinutes == 0)
                    counters.RestMinutes = duration;
            }
            countersBySource[sourceKey] = counters;
            // The totals are written onto the activity objects themselves, and the row bindings
            // read them from there.
            activity.DrivingSinceBreakMinutes = counters.Driving;
            activity.OtherWorkSinceBreakMinutes = counters.Other;
            _activities.Add(activity);
        }
    }

    private void BuildCalendarCells()
    {
        _calendarCells.Clear();
        var first = new DateTime(_period.Year, _period.Month, 1);
        // Offset for a Monday-first grid: Sunday (0) gives (0+6)%7 = 6 leading days, and Monday
        // (1) gives 0.
        var leadingDays = ((int)first.DayOfWeek + 6) % 7;
        var start = first.AddDays(-leadingDays);
        // 42 cells make six weeks, which covers the worst case: a 31-day month starting on Sunday
        // needs 6 + 31 = 37 cells.
        for (var index = 0; index < 42; index++)
        {
            var date = start.AddDays(index);
            _calendarCells.Add(new DesktopCalendarCell
            {
                Date = date,
                IsCurrentMonth = date.Month == _period.Month && date.Year == _period.Year,
                Day = _days.FirstOrDefault(day => day.ActivityDate.Date == date.Date)
            });
        }
    }

    private async void CalendarDayButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only cells with a recorded day start a load; the template also disables the other
        // buttons.
        if (sender is Button { DataContext: DesktopCalendarCell { HasData: true } cell })
            await LoadCalendarAsync(cell.Date);
    }

    private async void ConfirmFindingButton_Click(object? sender, RoutedEventArgs e)
    {
        // The template binds each finding into its button's Tag.
        if (sender is not Button { Tag: DesktopDriverFinding finding }) return;
        try
        {
            CalendarStatusText.Text = "Opening the editable infringement review…";
            var draft = await _api.GetInfringementDraftAsync(finding.TachographFindingId);
            if (draft.IsAlreadyConfirmed)
            {
                CalendarStatusText.Text = "This finding has already been confirmed as an infringement.";
                return;
            }

            var confirmation = new ConfirmInfringementWindow(_api, draft);
            // After a save, the infringement date is reloaded, which refreshes the day's findings
            // and the calendar marks.
            confirmation.Saved += async (_, _) =>
            {
                CalendarStatusText.Text = "Infringement confirmed and saved.";
                await LoadCalendarAsync(draft.InfringementDate);
            };
            // The window is shown non-modal with this window as owner, so this method returns at
            // once.
            confirmation.Show(this);
        }
        catch (Exception ex)
        {
            CalendarStatusText.Text = ex.Message;
        }
    }

    private void UpdateMonthTitle() => MonthTitleText.Text = $"Recorded days · {_period:MMMM yyyy}";

    /// <summary>
    /// A null or blank message keeps the current status text.
    /// </summary>
    private void SetLoading(bool loading, string? message = null)
    {
        LoadButton.IsEnabled = !loading;
        PreviousButton.IsEnabled = !loading;
        NextButton.IsEnabled = !loading;
        if (!string.IsNullOrWhiteSpace(message)) CalendarStatusText.Text = message;
    }
}
