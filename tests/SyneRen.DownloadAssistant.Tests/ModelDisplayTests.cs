/*
 * The display rules in Models/DesktopCompany.cs that the Driver hours and review windows show:
 * durations, source text, activity symbols, calendar cell colours and whether a finding can still
 * be confirmed.
 */
using SyneRen.DownloadAssistant.Models;
using Xunit;

namespace SyneRen.DownloadAssistant.Tests;

/// <summary>
/// Each test sets only the properties under test on a new model object and compares its computed
/// display text or colours with literal strings, with no window, store or server involved.
/// </summary>
public sealed class ModelDisplayTests
{
    [Fact]
    public void Durations_ShowADashForNothing_AndHoursWithMinutesOtherwise()
    {
        // Zero and negative minute counts both give the dash.
        Assert.Equal("—", DesktopDuration.Format(0));
        Assert.Equal("—", DesktopDuration.Format(-5));
        // 125 minutes is 2 hours and 5 minutes, and the minutes are not padded to two digits.
        Assert.Equal("2h 5m", DesktopDuration.Format(125));
    }

    [Fact]
    public void SourceText_PrefersSlot2_AddsSingleDriver_AndFallsBackWhenBlank()
    {
        static string Source(string location, string detail) =>
            new DesktopDriverActivity { SourceLocation = location, SourceDetail = detail }.SourceDisplay;

        Assert.Equal("Slot 2 (co-driver)", Source("Slot 1 / Slot 2", "Driver card; Crew; Recorded"));
        // Lower-case "slot 1" still matches, and "Single" in the detail appends the single-driver
        // note after a middle dot.
        Assert.Equal("Slot 1 (driver) · Single driver", Source("slot 1", "Driver card; Single; Recorded"));
        Assert.Equal("Depot terminal", Source("Depot terminal", string.Empty));
        Assert.Equal("Source unavailable", Source(" ", "Vehicle unit"));
    }

    [Fact]
    public void ActivitySymbols_MatchExactTypes_ThenTheNoCardPrefix_ThenADefault()
    {
        static string Icon(string type) => new DesktopDriverActivity { ActivityType = type }.ActivityIcon;

        Assert.Equal("■", Icon("Other work"));
        // Text after the "NO CARD" prefix is allowed, while "Ferry" matches nothing and gets the
        // default symbol.
        Assert.Equal("—", Icon("NO CARD inserted"));
        Assert.Equal("○", Icon("Ferry"));
    }

    [Fact]
    public void CalendarCells_MarkFindings_AndShadeDaysOutsideTheMonth()
    {
        var withFinding = new DesktopCalendarCell
        {
            IsCurrentMonth = true,
            Day = new DesktopDriverCalendarDay { DrivingMinutes = 300, PotentialFindingCount = 2 }
        };
        // A day with findings, two here, switches background, border and day number to the red
        // set.
        Assert.Equal(("#FDE2E1", "#D8473C", "#9D291F"),
            (withFinding.CalendarBackground, withFinding.CalendarBorderBrush, withFinding.DayNumberForeground));
        // 300 driving minutes read as 5h 0m, and the W line shows the dash because nothing else
        // was set.
        Assert.Equal("D 5h 0m\nW —", withFinding.CalendarSummary);

        var outside = new DesktopCalendarCell { IsCurrentMonth = false };
        Assert.Equal(("#EDF2F5", "#D6E3EC"), (outside.CalendarBackground, outside.CalendarBorderBrush));
        // A cell outside the month with no day gets the grey pair and empty summaries.
        Assert.Equal((string.Empty, string.Empty), (outside.CalendarSummary, outside.FindingSummary));
        Assert.Equal("#F7FBFE", new DesktopCalendarCell { IsCurrentMonth = true, Day = new() }.CalendarBackground);
    }

    [Fact]
    public void Findings_CanBeConfirmedUntilConfirmedOrDismissed_InAnyCase()
    {
        static bool CanConfirm(string status) => new DesktopDriverFinding { ReviewStatus = status }.CanConfirm;

        Assert.True(CanConfirm("Pending"));
        // An empty status still allows confirming, and the upper-case "CONFIRMED" below shows that
        // the match ignores case.
        Assert.True(CanConfirm(string.Empty));
        Assert.False(CanConfirm("CONFIRMED"));
        Assert.False(CanConfirm("dismissed"));
    }

    [Fact]
    public void Names_SkipBlankParts()
    {
        // The missing first name is skipped, and the card number follows after a middle dot.
        Assert.Equal("Patel · DB07", new DesktopTachographDriver { LastName = "Patel", DriverCardNumber = "DB07" }.DisplayName);
        Assert.Equal("Sam Patel", new DesktopTachographDriver { FirstName = "Sam", LastName = "Patel" }.DisplayName);
        Assert.Equal("NW21 HGV FH", new DesktopVehicleOption { LicensePlate = "NW21 HGV", Model = "FH" }.DisplayName);
    }
}
