/*
 * The Driver hours window and the infringement review: a driver's month from the stand-in's
 * records, a day's activities with the since-break totals, and confirming a finding; then the
 * counter, calendar and form rules they rest on.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Services;
using Xunit;

namespace SyneRen.DownloadAssistant.Tests;

/// <summary>
/// These tests talk to the server in stubs/ApiServer, whose state stays in memory for its whole
/// run. A finding confirmed here stays confirmed for later tests. The calendar numbers asserted
/// below can be traced through that server's DriverDay break rule.
/// </summary>
public sealed class DriverHoursTests
{
    /// <summary>
    /// This is the first day of the current UTC month, the same month the server uses for its
    /// seeded days. So Month.AddDays(day - 1) is the date the server gives to seed day number day;
    /// for example, day 3 is Month.AddDays(2).
    /// </summary>
    private static readonly DateTime Month = new(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);

    /// <summary>
    /// Opens Driver hours from the main window with the first company chosen.
    /// </summary>
    private static async Task<DriverHoursWindow> OpenFromMainWindowAsync(List<Window> opened)
    {
        Ui.NewUserData();
        var main = await Ui.SignedInAsync();
        // The later assertions name company 1 as Northway Haulage Ltd.
        main.Pick("CompanyComboBox", item => item is DesktopCompany { CompanyId: 1 });
        await main.Click("DriverHoursButton");
        // Single fails if the list holds no Driver hours window or more than one, so each caller
        // passes a freshly tracked list.
        return opened.OfType<DriverHoursWindow>().Single();
    }

    /// <summary>
    /// Opens Driver hours the way the main window does, on a client that has signed in.
    /// </summary>
    private static async Task<DriverHoursWindow> OpenAsync()
    {
        var api = new SyneRenApiClient();
        var session = await api.SignInAndGetCompaniesAsync(Ui.Manager, Ui.Password);
        // The window starts on the session's first company. The server's companies route returns
        // the seeded companies in seed order, keeping only those in the user's CompanyIds.
        var window = new DriverHoursWindow(api, session.Companies, session.Companies[0]);
        window.Show();
        return window;
    }

    private static async Task ChooseDriverAsync(Window window, string lastName)
    {
        // The driver list has to be filled before Pick can find a driver by last name. The
        // "recorded day(s) found" status is then the sign that that driver's month has arrived.
        await Ui.Until(() => window.Find<ComboBox>("DriverComboBox").Items.Count > 0, "the drivers");
        window.Pick("DriverComboBox", item => item is DesktopTachographDriver driver && driver.LastName == lastName);
        await Ui.Until(() => window.Text("CalendarStatusText").Contains("recorded day(s) found"), "the driver's month");
    }

    private static async Task ChooseDayAsync(Window window, int day)
    {
        window.Pick("DayComboBox", item => item is DesktopDriverCalendarDay { ActivityDate.Day: var number } && number == day);
        // The title is formatted here with the current culture, so the wait only succeeds if the
        // window formats the date the same way.
        var title = Month.AddDays(day - 1).ToString("dddd dd MMMM yyyy");
        await Ui.Until(() => window.Text("SelectedDayTitleText") == title, $"day {day}");
    }

    private static Button CellButton(Window window, int day)
    {
        // Layout runs first so that the calendar's item buttons exist in the visual tree before it
        // is searched.
        window.UpdateLayout();
        // A 42-cell grid can show a low day number twice, because the next month's first days fill
        // the trailing cells. That is why only current-month cells are matched.
        return window.Find<ItemsControl>("CalendarCells").GetVisualDescendants().OfType<Button>()
            .Single(button => button.DataContext is DesktopCalendarCell { IsCurrentMonth: true } cell && cell.Date.Day == day);
    }

    private static Button ConfirmButton(Window window)
    {
        window.UpdateLayout();
        // Single holds only while the shown day has exactly one finding, as day 3 does. The button
        // is found even when it is hidden, and the confirm test relies on that.
        return window.Find<ItemsControl>("FindingsList").GetVisualDescendants().OfType<Button>().Single();
    }

    /// <summary>
    /// Each row becomes one string: its type, then driving, other work and working time since the
    /// last break that counts. "—" marks counters that are cleared.
    /// </summary>
    private static IEnumerable<string> SinceBreak(Window window) => window.Items<DesktopDriverActivity>("ActivitiesList")
        .Select(activity => $"{activity.ActivityType} {activity.DrivingSinceBreakDisplay} {activity.OtherWorkSinceBreakDisplay} {activity.WorkingSinceBreakDisplay}");

    [AvaloniaFact]
    public async Task DriverHours_ShowsTheMonthsRecordedDays_AndADaysActivitiesWithItsFinding()
    {
        var window = await OpenFromMainWindowAsync(Ui.TrackOpenedWindows());
        Assert.Equal("Northway Haulage Ltd", (window.Find<ComboBox>("CompanyComboBox").SelectedItem as DesktopCompany)?.Name);

        await ChooseDriverAsync(window, "Morgan");
        var recorded = window.Items<DesktopCalendarCell>("CalendarCells").Where(cell => cell.HasData).ToList();
        // Morgan has data on days 3, 10 and 17 only, so day 4's cell is expected to be disabled.
        Assert.Equal([3, 10, 17], recorded.Select(cell => cell.Date.Day));
        // The cell shows day 3's 355 driving and 30 work minutes as hours and minutes (355 = 5h
        // 55m). It shows one finding because the server saw driving pass 270 minutes with no
        // 45-minute rest.
        Assert.Equal("D 5h 55m\nW 0h 30m", recorded[0].CalendarSummary);
        Assert.Equal("Potential findings: 1", recorded[0].FindingSummary);
        Assert.False(CellButton(window, 4).IsEnabled);

        await Ui.Click(CellButton(window, 3));
        await Ui.Until(() => window.Text("SelectedDayTitleText") == Month.AddDays(2).ToString("dddd dd MMMM yyyy"), "day 3");
        Assert.Equal("Driving 5h 55m · Other work 0h 30m · Rest 1h 5m", window.Text("SelectedDaySummaryText"));
        // Day 3 runs: 30 minutes of work, a 150-minute drive, then a rest too short to clear
        // anything. A 130-minute drive then takes driving since break to 280 = 4h 40m and working
        // to 310 = 5h 10m. A later rest clears all three counters, and a last drive of 75 minutes
        // follows: 150 + 130 + 75 = 355.
        Assert.Equal(
            ["Work — 0h 30m 0h 30m", "Driving 2h 30m 0h 30m 3h 0m", "Rest 2h 30m 0h 30m 3h 0m",
             "Driving 4h 40m 0h 30m 5h 10m", "Rest — — —", "Driving 1h 15m — 1h 15m"],
            SinceBreak(window));
        var texts = window.Find<ItemsControl>("ActivitiesList").Texts().Select(text => text.Text).ToList();
        // The server puts the breach 270 - 150 = 120 minutes into the second drive. So 10:50 means
        // that drive started at 08:50, twenty minutes after the first drive ended at 08:30.
        Assert.Contains("Potential 4.5-hour point: 10:50 UTC", texts);
        Assert.Contains("06:00 to 08:30", texts);
        Assert.Contains("Slot 1 (driver) · Single driver", texts);
        var finding = Assert.Single(window.Items<DesktopDriverFinding>("FindingsList"));
        // The server builds this text from PeakDrivingMinutes 280: 280 / 60 = 4 and 280 % 60 = 40.
        Assert.Equal("Driving reached 4h 40m without a 45-minute break (limit 4h 30m).", finding.Description);
    }

    [AvaloniaFact]
    public async Task ConfirmInfringement_IsFilledFromTheDraft_RefusesBadMinutes_AndSavesTheFinding()
    {
        var opened = Ui.TrackOpenedWindows();
        var window = await OpenFromMainWindowAsync(opened);
        await ChooseDriverAsync(window, "Morgan");
        await ChooseDayAsync(window, 3);

        // Once a save succeeds, the server keeps the finding Confirmed in memory and answers 409
        // to any later confirmation while it runs.
        await Ui.Click(ConfirmButton(window));
        await Ui.Until(() => opened.OfType<ConfirmInfringementWindow>().Any(), "the review window");
        var review = opened.OfType<ConfirmInfringementWindow>().Single();
        Assert.Equal("Alex Morgan", review.Find<TextBox>("DriverTextBox").Text);
        Assert.Equal(Month.AddDays(2).ToString("yyyy-MM-dd"), review.Find<TextBox>("InfringementDateTextBox").Text);
        Assert.Equal("Insufficient break", review.Find<TextBox>("InfringementTypeTextBox").Text);
        Assert.Equal("High", (review.Find<ComboBox>("SeverityComboBox").SelectedItem as ComboBoxItem)?.Content);
        Assert.Equal("NW21 HGV", (review.Find<ComboBox>("VehicleComboBox").SelectedItem as DesktopVehicleOption)?.LicensePlate);
        // These are the server's draft values: driving 355; duty is driving plus work, 355 + 30 =
        // 385; rest 65; offence is the peak of 280 minus the limit of 270, which is 10.
        Assert.Equal(["355", "385", "65", "10"],
            new[] { "DrivingMinutesTextBox", "DutyMinutesTextBox", "RestMinutesTextBox", "OffenceMinutesTextBox" }
                .Select(name => review.Find<TextBox>(name).Text));

        review.Type("RestMinutesTextBox", "-5");
        await review.Click("SaveButton");
        // This text is not the server's "Minute values cannot be negative.", so the form refused
        // the value itself. The window staying open and the button staying visible show that
        // nothing was confirmed.
        Assert.Equal("Enter a whole number of zero or more for rest minutes.", review.Text("StatusText"));
        Assert.True(review.IsVisible);
        Assert.True(ConfirmButton(window).IsVisible);

        review.Type("RestMinutesTextBox", "65");
        review.Type("RootCauseTextBox", "Roadworks delay");
        await review.Click("SaveButton");
        // The review closing and the finding turning Confirmed together show that the server
        // accepted the save.
        await Ui.Until(() => !review.IsVisible, "the review window to close");
        await Ui.Until(() => window.Items<DesktopDriverFinding>("FindingsList").SingleOrDefault()?.ReviewStatus == "Confirmed", "the confirmed finding");
        // The finding's button stays in the list, but it is hidden once the status is Confirmed.
        Assert.False(ConfirmButton(window).IsVisible);
    }

    [AvaloniaFact]
    public async Task SinceBreakCounters_ResetAfter15Then30MinutesOfRest_AfterNoCard_AndPerSlot()
    {
        // The window is opened directly rather than through the main window, on a client signed in
        // for this test alone.
        var window = await OpenAsync();
        await ChooseDriverAsync(window, "Morgan");

        await ChooseDayAsync(window, 10);
        // On day 10 the first rest row still shows 2h 0m, so that rest alone clears nothing. 120 +
        // 90 minutes gives 3h 30m, and the later rest clears every counter, so the last drive
        // starts again at 45 minutes.
        Assert.Equal(
            ["Driving 2h 0m — 2h 0m", "Rest 2h 0m — 2h 0m", "Driving 3h 30m — 3h 30m", "Rest — — —", "Driving 0h 45m — 0h 45m"],
            SinceBreak(window));

        await ChooseDayAsync(window, 17);
        // On day 17 the last drive shows 3h 0m, not 2h + 3h, and no other work, even though an
        // hour of work came just before it. The No card row clears every counter.
        Assert.Equal(
            ["Driving 2h 0m — 2h 0m", "No card — — —", "Work — 1h 0m 1h 0m", "Driving 3h 0m — 3h 0m"],
            SinceBreak(window));
        // The two drives come from slot 2 and the no-card and work rows from slot 1, so the
        // counters above are asserted across a change of slot.
        Assert.Equal(["Slot 2 (co-driver)", "Slot 1 (driver)", "Slot 1 (driver)", "Slot 2 (co-driver)"],
            window.Items<DesktopDriverActivity>("ActivitiesList").Select(activity => activity.SourceDisplay));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Calendar_HasSixMondayFirstWeeks_ForEveryMonth()
    {
        var window = await OpenAsync();
        // The test walks twelve months from the current one with NextButton. A month counts as
        // loaded when the title matches and the status asks for a driver, since no driver is
        // chosen.
        for (var shown = Month; shown < Month.AddMonths(12); shown = shown.AddMonths(1))
        {
            if (shown != Month) await window.Click("NextButton");
            var title = $"Recorded days · {shown:MMMM yyyy}";
            await Ui.Until(() => window.Text("MonthTitleText") == title && window.Text("CalendarStatusText").StartsWith("Choose a driver"), title);
            var cells = window.Items<DesktopCalendarCell>("CalendarCells");
            // Every month shows six weeks of seven days, so 42 cells whatever its length.
            Assert.Equal(42, cells.Count);
            Assert.Equal(DayOfWeek.Monday, cells[0].Date.DayOfWeek);
            // The 1st sits in the Monday-first column (DayOfWeek + 6) % 7. For example, Sunday (0)
            // gives column 6, the last, and Monday (1) gives column 0.
            Assert.Equal(shown, cells[((int)shown.DayOfWeek + 6) % 7].Date);
            Assert.Equal(DateTime.DaysInMonth(shown.Year, shown.Month), cells.Count(cell => cell.IsCurrentMonth));
            // Each cell is paired with the one before it and must be exactly one day later, so the
            // 42 dates run without a gap across month edges.
            Assert.All(cells.Skip(1).Zip(cells), pair => Assert.Equal(pair.Second.Date.AddDays(1), pair.First.Date));
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task ConfirmInfringementForm_ChecksTheDate_RequiredFields_AndWholeMinutes_BeforeChangingTheDraft()
    {
        using var api = new SyneRenApiClient();
        // The draft is built by hand with no server call, so only the window's own checks are
        // exercised.
        var draft = new DesktopInfringementDraft
        {
            DriverName = "Sam Patel",
            InfringementDate = Month,
            InfringementType = "Insufficient break",
            Severity = "Unheard of",
            Description = "Driving without a break.",
            DutyTimeMinutes = 300
        };
        var review = new ConfirmInfringementWindow(api, draft);
        review.Show();
        // An unknown severity such as "Unheard of" is shown as Medium.
        Assert.Equal("Medium", (review.Find<ComboBox>("SeverityComboBox").SelectedItem as ComboBoxItem)?.Content);

        review.Type("InfringementDateTextBox", "not a date");
        await review.Click("SaveButton");
        Assert.Equal("Enter a valid infringement date.", review.Text("StatusText"));

        review.Type("InfringementDateTextBox", Month.ToString("yyyy-MM-dd"));
        review.Type("DescriptionTextBox", "   ");
        await review.Click("SaveButton");
        Assert.Equal("Infringement type and description are required.", review.Text("StatusText"));

        review.Type("DescriptionTextBox", "Changed description");
        // "1.5" is refused because minutes must be whole numbers. The three saves show the checks
        // run in this order: date, required text, then minutes.
        review.Type("DutyMinutesTextBox", "1.5");
        await review.Click("SaveButton");
        Assert.Equal("Enter a whole number of zero or more for duty minutes.", review.Text("StatusText"));

        // After three refused saves the draft still holds its first description and 300 duty
        // minutes, so a refused save leaves it unchanged.
        Assert.Equal("Driving without a break.", draft.Description);
        Assert.Equal(300, draft.DutyTimeMinutes);
        Assert.True(review.IsVisible);
        review.Close();
    }
}
