/*
 * Stand-in for the SyneRen server, which cannot be had here; not the real server. A minimal API
 * with only the routes that SyneRenApiClient and DesktopUpdateChecker call, serving HTTPS on
 * https://localhost:5443/ with the self-signed localhost certificate beside it. State lives in
 * memory, seeded from data.json, whose activity days are days of the month in which it starts.
 * Break findings are computed from the activities: walking a driver's day in time order, driving
 * adds up, a rest of 45 minutes or more sets it back to zero, and the driving activity that takes
 * it past 270 minutes marks the moment it reached 270 and gives the day one finding.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

var folder = AppContext.BaseDirectory;
var data = JsonSerializer.Deserialize<SeedData>(
    File.ReadAllText(Path.Combine(folder, "data.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var month = new DateOnly(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1);
var days = data.Days.Select((seed, index) => new DriverDay(seed, month.AddDays(seed.Day - 1),
    data.Drivers.First(driver => driver.UserId == seed.DriverId).CompanyId, 1001 + index)).ToList();

var sync = new object();
var accessTokens = new Dictionary<string, SeedUser>();
var refreshTokens = new Dictionary<string, SeedUser>();
var uploads = new List<(int CompanyId, string FileName, long Size, string Hash, DateTime AtUtc)>();
var confirmations = new List<(int FindingId, Confirmation Confirmation)>();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(5443, listen => listen.UseHttps(
    X509Certificate2.CreateFromPemFile(Path.Combine(folder, "localhost.pem"), Path.Combine(folder, "localhost.key")))));
var app = builder.Build();

IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

IResult IssueTokens(SeedUser user)
{
    var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var refreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    lock (sync)
    {
        accessTokens[accessToken] = user;
        refreshTokens[refreshToken] = user;
    }
    return Results.Ok(new { accessToken, refreshToken });
}

SeedUser? SignedInUser(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    lock (sync)
    {
        return header.StartsWith("Bearer ", StringComparison.Ordinal) &&
               accessTokens.TryGetValue(header["Bearer ".Length..], out var user) ? user : null;
    }
}

IResult NotSignedIn() => Error(401, "Your session is not valid. Please sign in again.");
IResult NotMember() => Error(403, "You are not a member of that company.");

app.MapPost("Users/login", (Credentials credentials) =>
{
    var user = data.Users.FirstOrDefault(user =>
        string.Equals(user.Email, credentials.Email?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        user.Password == credentials.Password);
    return user is null ? Error(401, "The email address or password is incorrect.") : IssueTokens(user);
});

app.MapPost("Users/refreshToken", (RefreshRequest request) =>
{
    SeedUser? user;
    lock (sync)
    {
        // A refresh token works once: it is removed as the new pair is issued.
        refreshTokens.Remove(request.RefreshToken ?? string.Empty, out user);
    }
    return user is null ? Error(401, "The refresh token is not valid.") : IssueTokens(user);
});

app.MapGet("api/TachographImports/companies", (HttpRequest request) =>
    SignedInUser(request) is { } user
        ? Results.Ok(data.Companies.Where(company => user.CompanyIds.Contains(company.CompanyId)))
        : NotSignedIn());

app.MapPost("api/TachographImports/upload", async (HttpRequest request) =>
{
    if (SignedInUser(request) is not { } user) return NotSignedIn();
    var form = await request.ReadFormAsync();
    if (!int.TryParse(form["CompanyId"], out var companyId) || !user.CompanyIds.Contains(companyId)) return NotMember();
    var file = form.Files.GetFile("File");
    if (file is null || file.Length == 0 || !file.FileName.EndsWith(".ddd", StringComparison.OrdinalIgnoreCase))
    {
        return Error(400, "Only non-empty .ddd files can be uploaded.");
    }

    await using var stream = file.OpenReadStream();
    var hash = Convert.ToHexString(await SHA256.HashDataAsync(stream));
    lock (sync)
    {
        if (uploads.Any(upload => upload.CompanyId == companyId && upload.Hash == hash))
        {
            return Error(409, "This file has already been uploaded for this company.");
        }
        uploads.Add((companyId, file.FileName, file.Length, hash, DateTime.UtcNow));
    }
    return Results.Ok(new { message = "Uploaded and queued for processing." });
});

app.MapGet("api/TachographImports/company/{companyId:int}/driver-calendar",
    (HttpRequest request, int companyId, int year, int month, int? driverId, DateOnly? selectedDate) =>
{
    if (SignedInUser(request) is not { } user) return NotSignedIn();
    if (!user.CompanyIds.Contains(companyId)) return NotMember();
    var driverDays = days
        .Where(day => driverId is not null && day.CompanyId == companyId && day.Seed.DriverId == driverId &&
                      day.Date.Year == year && day.Date.Month == month)
        .OrderBy(day => day.Date)
        .ToList();
    var selected = driverDays.FirstOrDefault(day => day.Date == selectedDate);
    lock (sync)
    {
        return Results.Ok(new
        {
            companyId,
            driverId = driverId ?? 0,
            year,
            month,
            drivers = data.Drivers.Where(driver => driver.CompanyId == companyId)
                .Select(driver => new { driver.UserId, driver.FirstName, driver.LastName, driver.DriverCardNumber }),
            days = driverDays.Select(day => new
            {
                activityDate = day.Date,
                drivingMinutes = day.Minutes("Driving"),
                workingMinutes = day.Minutes("Work"),
                restMinutes = day.Minutes("Rest"),
                potentialFindingCount = day.Finding is null ? 0 : 1
            }),
            selectedDay = selected is null ? null : new
            {
                activityDate = selected.Date,
                drivingMinutes = selected.Minutes("Driving"),
                workingMinutes = selected.Minutes("Work"),
                restMinutes = selected.Minutes("Rest"),
                activities = selected.Activities,
                findings = selected.Finding is null ? [] : new[] { selected.Finding }
            }
        });
    }
});

app.MapGet("api/TachographImports/findings/{id:int}/infringement-draft", (HttpRequest request, int id) =>
{
    if (SignedInUser(request) is not { } user) return NotSignedIn();
    if (days.FirstOrDefault(day => day.Finding?.TachographFindingId == id) is not { Finding: { } finding } day)
    {
        return Error(404, "That finding was not found.");
    }
    if (!user.CompanyIds.Contains(day.CompanyId)) return NotMember();

    var driver = data.Drivers.First(driver => driver.UserId == day.Seed.DriverId);
    var vehicle = data.Vehicles.FirstOrDefault(vehicle => vehicle.VehicleId == day.Seed.VehicleId);
    lock (sync)
    {
        return Results.Ok(new
        {
            findingId = id,
            day.CompanyId,
            driverName = $"{driver.FirstName} {driver.LastName}",
            driverId = driver.UserId,
            vehicleId = vehicle?.VehicleId,
            vehicleRegistration = vehicle?.LicensePlate ?? string.Empty,
            vehicleOptions = data.Vehicles.Where(option => option.CompanyId == day.CompanyId)
                .Select(option => new { option.VehicleId, option.LicensePlate, option.Make, option.Model }),
            infringementDate = day.Date,
            infringementType = finding.FindingType,
            finding.Severity,
            finding.Description,
            drivingTimeMinutes = day.Minutes("Driving"),
            dutyTimeMinutes = day.Minutes("Driving") + day.Minutes("Work"),
            restTimeMinutes = day.Minutes("Rest"),
            offenceDurationMinutes = day.PeakDrivingMinutes - DriverDay.DrivingLimitMinutes,
            originalFileName = day.Seed.FileName,
            isAlreadyConfirmed = finding.ReviewStatus == "Confirmed"
        });
    }
});

app.MapPost("api/TachographImports/findings/{id:int}/confirm-infringement",
    (HttpRequest request, int id, Confirmation confirmation) =>
{
    if (SignedInUser(request) is not { } user) return NotSignedIn();
    if (days.FirstOrDefault(day => day.Finding?.TachographFindingId == id) is not { Finding: { } finding } day)
    {
        return Error(404, "That finding was not found.");
    }
    if (!user.CompanyIds.Contains(day.CompanyId)) return NotMember();
    if (string.IsNullOrWhiteSpace(confirmation.InfringementType) || string.IsNullOrWhiteSpace(confirmation.Description))
    {
        return Error(400, "Infringement type and description are required.");
    }
    if (confirmation.DrivingTimeMinutes < 0 || confirmation.DutyTimeMinutes < 0 ||
        confirmation.RestTimeMinutes < 0 || confirmation.OffenceDurationMinutes < 0)
    {
        return Error(400, "Minute values cannot be negative.");
    }
    if (confirmation.VehicleId is { } vehicleId &&
        !data.Vehicles.Any(vehicle => vehicle.VehicleId == vehicleId && vehicle.CompanyId == day.CompanyId))
    {
        return Error(400, "That vehicle does not belong to this company.");
    }

    lock (sync)
    {
        if (finding.ReviewStatus == "Confirmed") return Error(409, "This finding has already been confirmed.");
        confirmations.Add((id, confirmation));
        finding.ReviewStatus = "Confirmed";
    }
    return Results.Ok(new { message = "Infringement confirmed." });
});

app.MapGet("desktop/update-manifest.json", () => data.Update);

app.Run();

sealed record SeedData(
    List<SeedUser> Users,
    List<SeedCompany> Companies,
    List<SeedDriver> Drivers,
    List<SeedVehicle> Vehicles,
    List<SeedDay> Days,
    UpdateManifest Update);
sealed record SeedUser(string Email, string Password, int[] CompanyIds);
sealed record SeedCompany(int CompanyId, string Name, string OperatorLicenceNumber, string MembershipRole, bool HasTachographAccess);
sealed record SeedDriver(int UserId, int CompanyId, string FirstName, string LastName, string DriverCardNumber);
sealed record SeedVehicle(int VehicleId, int CompanyId, string LicensePlate, string Make, string Model);
sealed record SeedDay(int DriverId, int Day, int VehicleId, string FileName, List<SeedActivity> Activities);
sealed record SeedActivity(string Start, int Minutes, string Type, string SourceLocation, string SourceDetail);
sealed record UpdateManifest(string Version, string Message, string WindowsDownloadUrl, string MacDownloadUrl);
sealed record Credentials(string? Email, string? Password);
sealed record RefreshRequest(string? RefreshToken);
sealed record Confirmation(
    DateTime InfringementDate, string? InfringementType, string? Severity, string? Description, int? VehicleId,
    int DrivingTimeMinutes, int DutyTimeMinutes, int RestTimeMinutes, int OffenceDurationMinutes,
    string? RootCause, string? ContributingFactors, string? ActionTaken, string? PreventiveMeasures,
    bool TrainingRequired, string? TrainingNotes);
sealed record Activity(
    DateTime StartAtUtc, DateTime EndAtUtc, int DurationMinutes, string ActivityType,
    string SourceLocation, string SourceDetail, DateTime? PotentialBreachAtUtc);

sealed class Finding(int id, string description)
{
    public int TachographFindingId { get; } = id;
    public string FindingType => "Insufficient break";
    public string Severity => "High";
    public string Description { get; } = description;
    public string ReviewStatus { get; set; } = "Pending";
}

/// <summary>
/// One driver's recorded day: its activities in time order, with the break rule applied.
/// </summary>
sealed class DriverDay
{
    public const int DrivingLimitMinutes = 270;

    public DriverDay(SeedDay seed, DateOnly date, int companyId, int findingId)
    {
        Seed = seed;
        Date = date;
        CompanyId = companyId;
        var drivingSinceBreak = 0;
        foreach (var item in seed.Activities.OrderBy(item => TimeOnly.Parse(item.Start)))
        {
            var start = date.ToDateTime(TimeOnly.Parse(item.Start), DateTimeKind.Utc);
            DateTime? breachAt = null;
            if (item.Type == "Rest" && item.Minutes >= 45) drivingSinceBreak = 0;
            if (item.Type == "Driving")
            {
                if (drivingSinceBreak <= DrivingLimitMinutes && drivingSinceBreak + item.Minutes > DrivingLimitMinutes)
                {
                    breachAt = start.AddMinutes(DrivingLimitMinutes - drivingSinceBreak);
                }
                drivingSinceBreak += item.Minutes;
                PeakDrivingMinutes = Math.Max(PeakDrivingMinutes, drivingSinceBreak);
            }
            Activities.Add(new Activity(start, start.AddMinutes(item.Minutes), item.Minutes, item.Type,
                item.SourceLocation, item.SourceDetail, breachAt));
        }

        if (Activities.Any(activity => activity.PotentialBreachAtUtc is not null))
        {
            Finding = new Finding(findingId,
                $"Driving reached {PeakDrivingMinutes / 60}h {PeakDrivingMinutes % 60}m without a 45-minute break (limit 4h 30m).");
        }
    }

    public SeedDay Seed { get; }
    public DateOnly Date { get; }
    public int CompanyId { get; }
    public List<Activity> Activities { get; } = [];
    public int PeakDrivingMinutes { get; }
    public Finding? Finding { get; }

    public int Minutes(string type) => Activities.Where(activity => activity.ActivityType == type).Sum(activity => activity.DurationMinutes);
}
