/*
 * Data shapes received from the server for companies, the driver calendar and infringement drafts,
 * plus computed display properties that the views bind to. Raw minutes, statuses and timestamps
 * are turned into text, symbols and colour strings; nothing here calls the server.
 * DesktopDuration.Format is the shared minute formatter used by every duration display, and
 * DesktopCalendarCell wraps an optional calendar day into a grid cell, so dates without data still
 * get a cell.
 */
namespace SyneRen.DownloadAssistant.Models;

public sealed class DesktopCompany
{
    public int CompanyId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string OperatorLicenceNumber { get; init; } = string.Empty;
    public string MembershipRole { get; init; } = string.Empty;
    public bool HasTachographAccess { get; init; }
    public string DisplayName =>
        string.IsNullOrWhiteSpace(OperatorLicenceNumber)
            ? Name
            : $"{Name} · {OperatorLicenceNumber}";
}

public sealed class DesktopTachographDriver
{
    public int UserId { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public string DriverCardNumber { get; set; } = string.Empty;
    /// <summary>
    /// Names are trimmed so a missing first or last name leaves no stray space, and the card number
    /// is appended after a separator only when it is present.
    /// </summary>
    public string DisplayName =>
        string.IsNullOrWhiteSpace(DriverCardNumber)
            ? $"{FirstName} {LastName}".Trim()
            : $"{FirstName} {LastName}".Trim() + " · " + DriverCardNumber;
}

public sealed class DesktopDriverCalendar
{
    public int CompanyId { get; set; }
    public int DriverId { get; set; }
    public int Year { get; set; }
    public int Month { get; set; }
    public List<DesktopTachographDriver> Drivers { get; set; } = [];
    public List<DesktopDriverCalendarDay> Days { get; set; } = [];
    /// <summary>
    /// Null when the response carries no selected day.
    /// </summary>
    public DesktopDriverCalendarSelectedDay? SelectedDay { get; set; }
}

public sealed class DesktopDriverCalendarDay
{
    public DateTime ActivityDate { get; set; }
    /// <summary>
    /// Day and month names follow the current culture.
    /// </summary>
    public string DisplayDate => ActivityDate.ToString("ddd dd MMM yyyy");
    public int DrivingMinutes { get; set; }
    public int WorkingMinutes { get; set; }
    public int RestMinutes { get; set; }
    public int PotentialFindingCount { get; set; }
    public string DisplaySummary =>
        $"Driving {DesktopDuration.Format(DrivingMinutes)} · Other work {DesktopDuration.Format(WorkingMinutes)} · Rest {DesktopDuration.Format(RestMinutes)}";
    /// <summary>
    /// Zero and negative counts both read as no findings.
    /// </summary>
    public string FindingSummary =>
        PotentialFindingCount <= 0 ? "No potential findings" : $"Potential findings: {PotentialFindingCount}";
}

public sealed class DesktopDriverCalendarSelectedDay
{
    public DateTime ActivityDate { get; set; }
    public int DrivingMinutes { get; set; }
    public int WorkingMinutes { get; set; }
    public int RestMinutes { get; set; }
    public string Summary =>
        $"Driving {DesktopDuration.Format(DrivingMinutes)} · Other work {DesktopDuration.Format(WorkingMinutes)} · Rest {DesktopDuration.Format(RestMinutes)}";
    public List<DesktopDriverActivity> Activities { get; set; } = [];
    public List<DesktopDriverFinding> Findings { get; set; } = [];
}

public sealed class DesktopDriverActivity
{
    public DateTime StartAtUtc { get; set; }
    public DateTime EndAtUtc { get; set; }
    public int DurationMinutes { get; set; }
    public string ActivityType { get; set; } = string.Empty;
    public string SourceLocation { get; set; } = string.Empty;
    public string SourceDetail { get; set; } = string.Empty;
    public DateTime? PotentialBreachAtUtc { get; set; }
    public int DrivingSinceBreakMinutes { get; set; }
    public int OtherWorkSinceBreakMinutes { get; set; }
    public bool IsPotentialBreach => PotentialBreachAtUtc.HasValue;
    /// <summary>
    /// Working time since the last break is driving plus other work; for example 200 and 45 minutes
    /// give 245, shown as 4h 5m.
    /// </summary>
    public int WorkingSinceBreakMinutes => DrivingSinceBreakMinutes + OtherWorkSinceBreakMinutes;
    /// <summary>
    /// Only hours and minutes are shown, so a span crossing midnight shows an end time earlier than
    /// its start.
    /// </summary>
    public string PeriodDisplay => $"{StartAtUtc:HH:mm} to {EndAtUtc:HH:mm}";
    public string DurationDisplay => DesktopDuration.Format(DurationMinutes);
    public string DrivingSinceBreakDisplay => DesktopDuration.Format(DrivingSinceBreakMinutes);
    public string OtherWorkSinceBreakDisplay => DesktopDuration.Format(OtherWorkSinceBreakMinutes);
    public string WorkingSinceBreakDisplay => DesktopDuration.Format(WorkingSinceBreakMinutes);
    public string PotentialBreachDisplay => PotentialBreachAtUtc is { } breachAt ? $"Potential 4.5-hour point: {breachAt:HH:mm} UTC" : string.Empty;
    /// <summary>
    /// Only the raw values Work and Rest are renamed; every other type is shown unchanged.
    /// </summary>
    public string ActivityDisplay => ActivityType switch
    {
        "Work" => "Other work",
        "Rest" => "Break/rest",
        _ => ActivityType
    };
    /// <summary>
    /// Exact matches are tried before the case-insensitive No card prefix check, and any other
    /// value gets the default symbol.
    /// </summary>
    public string ActivityIcon => ActivityType switch
    {
        "Driving" => "●",
        "Work" or "Other work" => "■",
        "Rest" => "◆",
        "Availability" => "◐",
        _ when ActivityType.StartsWith("No card", StringComparison.OrdinalIgnoreCase) => "—",
        _ => "○"
    };
    public string SourceDisplay
    {
        get
        {
            // Slot 2 is checked first, so a location mentioning both slots is labelled as the
            // co-driver; when neither slot appears, the raw location is kept.
            var crew = SourceLocation.Contains("Slot 2", StringComparison.OrdinalIgnoreCase)
                ? "Slot 2 (co-driver)"
                : SourceLocation.Contains("Slot 1", StringComparison.OrdinalIgnoreCase)
                    ? "Slot 1 (driver)"
                    : SourceLocation;

            // The single-driver suffix depends on the exact "; Single;" segment in SourceDetail;
            // without it, a blank location becomes Source unavailable.
            return SourceDetail.Contains("; Single;", StringComparison.OrdinalIgnoreCase)
                ? crew + " · Single driver"
                : string.IsNullOrWhiteSpace(crew) ? "Source unavailable" : crew;
        }
    }
    /// <summary>
    /// The value is either a colour string for potential breach rows or the name Transparent for
    /// all other rows.
    /// </summary>
    public string RowBackground => IsPotentialBreach ? "#FDE2E1" : "Transparent";
}

public sealed class DesktopDriverFinding
{
    public int TachographFindingId { get; set; }
    public string FindingType { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string ReviewStatus { get; set; } = string.Empty;
    public string Display => $"{Severity} · {FindingType} · {ReviewStatus}";
    /// <summary>
    /// Any status other than Confirmed or Dismissed, compared case-insensitively and including a
    /// blank one, allows confirmation.
    /// </summary>
    public bool CanConfirm => !string.Equals(ReviewStatus, "Confirmed", StringComparison.OrdinalIgnoreCase)
                              && !string.Equals(ReviewStatus, "Dismissed", StringComparison.OrdinalIgnoreCase);
}

public sealed class DesktopCalendarCell
{
    public DateTime Date { get; init; }
    public bool IsCurrentMonth { get; init; }
    public DesktopDriverCalendarDay? Day { get; init; }
    public bool HasData => Day is not null;
    public string DayNumber => Date.Day.ToString();
    public string Summary => Day?.DisplaySummary ?? string.Empty;
    /// <summary>
    /// Two-line cell text with driving time on the first line and other working time on the second;
    /// it is blank for dates without data.
    /// </summary>
    public string CalendarSummary => Day is null
        ? string.Empty
        : $"D {DesktopDuration.Format(Day.DrivingMinutes)}\nW {DesktopDuration.Format(Day.WorkingMinutes)}";
    public string FindingSummary => Day?.PotentialFindingCount > 0
        ? $"Potential findings: {Day.PotentialFindingCount}"
        : string.Empty;
    /// <summary>
    /// The null-conditional comparison is false when Day is null, so cells without data never count
    /// as having findings.
    /// </summary>
    public bool HasPotentialFinding => Day?.PotentialFindingCount > 0;
    /// <summary>
    /// A finding overrides the month shading; otherwise dates outside the displayed month get a
    /// different background from dates inside it.
    /// </summary>
    public string CalendarBackground => HasPotentialFinding
        ? "#FDE2E1"
        : IsCurrentMonth ? "#F7FBFE" : "#EDF2F5";
    public string CalendarBorderBrush => HasPotentialFinding ? "#D8473C" : "#D6E3EC";
    public string DayNumberForeground => HasPotentialFinding ? "#9D291F" : "#062C55";
}

public sealed class DesktopInfringementDraft
{
    public int FindingId { get; set; }
    public int CompanyId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    public int? DriverId { get; set; }
    public int? VehicleId { get; set; }
    public string VehicleRegistration { get; set; } = string.Empty;
    public List<DesktopVehicleOption> VehicleOptions { get; set; } = [];
    public DateTime InfringementDate { get; set; }
    public string InfringementType { get; set; } = string.Empty;
    /// <summary>
    /// Stays Medium when the JSON omits Severity.
    /// </summary>
    public string Severity { get; set; } = "Medium";
    public string Description { get; set; } = string.Empty;
    public int DrivingTimeMinutes { get; set; }
    public int DutyTimeMinutes { get; set; }
    public int RestTimeMinutes { get; set; }
    public int OffenceDurationMinutes { get; set; }
    public string RootCause { get; set; } = string.Empty;
    public string ContributingFactors { get; set; } = string.Empty;
    public string ActionTaken { get; set; } = string.Empty;
    public string PreventiveMeasures { get; set; } = string.Empty;
    public bool TrainingRequired { get; set; }
    public string TrainingNotes { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public bool IsAlreadyConfirmed { get; set; }
}

public sealed class DesktopVehicleOption
{
    public int VehicleId { get; set; }
    public string LicensePlate { get; set; } = string.Empty;
    public string Make { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    /// <summary>
    /// Blank parts are skipped so no double spaces appear; a plate and a model with no make are
    /// joined by a single space.
    /// </summary>
    public string DisplayName => string.Join(" ", new[] { LicensePlate, Make, Model }.Where(value => !string.IsNullOrWhiteSpace(value)));
}

public static class DesktopDuration
{
    /// <summary>
    /// Zero and negative values show as a dash; otherwise integer division splits the minutes into
    /// hours and remainder, so 125 gives 2h 5m.
    /// </summary>
    public static string Format(int minutes) => minutes <= 0 ? "—" : $"{minutes / 60}h {minutes % 60}m";
}
