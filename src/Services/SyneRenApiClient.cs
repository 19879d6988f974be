/*
 * Talks to the server over one HttpClient whose base address comes from appsettings.json beside
 * the executable. Signing in or restoring a session stores the returned access token as a default
 * bearer header, so the company list, upload, calendar and infringement calls all depend on one of
 * those two having succeeded first, and ClearAccessToken removes it again. Every call reads the
 * response body as text before checking the status, so a failure can carry the server's message in
 * an InvalidOperationException. Both session calls finish by loading the companies the user may
 * upload for and return them with the refresh token to keep.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using SyneRen.DownloadAssistant.Models;

namespace SyneRen.DownloadAssistant.Services;

public sealed class SyneRenApiClient : IDisposable
{
    /// <summary>
    /// The single client is shared by every call, so the Authorization header set by SetAccessToken
    /// applies to all later requests until it is cleared or the client is disposed.
    /// </summary>
    private readonly HttpClient _client = new()
    {
        BaseAddress = new Uri(ReadBaseAddress())
    };
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON from the server bind to the PascalCase model
    /// properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

    public async Task<DesktopSessionResult> SignInAndGetCompaniesAsync(
        string email,
        string password,
        CancellationToken cancellationToken = default)
    {
        using var loginResponse = await _client.PostAsJsonAsync(
            "Users/login",
            new { email, password },
            cancellationToken);
        var body = await loginResponse.Content.ReadAsStringAsync(cancellationToken);

        if (!loginResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiError(body, "We could not sign you in with those details."));
        }

        using var document = JsonDocument.Parse(body);
        // The access token is mandatory, but at login a missing or blank refresh token is
        // tolerated and the result then carries null.
        var accessToken = GetRequiredToken(document.RootElement, "accessToken");
        var refreshToken = GetOptionalToken(document.RootElement, "refreshToken");

        // Must run before the company request below, which relies on the bearer header being
        // present.
        SetAccessToken(accessToken);

        return new DesktopSessionResult(await GetManageableCompaniesAsync(cancellationToken), refreshToken);
    }

    public async Task<DesktopSessionResult> RestoreSessionAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        using var refreshResponse = await _client.PostAsJsonAsync(
            "Users/refreshToken",
            new { refreshToken },
            cancellationToken);
        var body = await refreshResponse.Content.ReadAsStringAsync(cancellationToken);

        if (!refreshResponse.IsSuccessStatusCode)
        {
            // The server's own error text is ignored here: any failed refresh is reported as an
            // expired session.
            throw new InvalidOperationException("Your saved session has expired. Please sign in again.");
        }

        using var document = JsonDocument.Parse(body);
        var accessToken = GetRequiredToken(document.RootElement, "accessToken");
        // Unlike login, a refresh must return a new refresh token, and the caller receives it in
        // place of the one it passed in.
        var nextRefreshToken = GetRequiredToken(document.RootElement, "refreshToken");

        SetAccessToken(accessToken);

        return new DesktopSessionResult(await GetManageableCompaniesAsync(cancellationToken), nextRefreshToken);
    }

    private async Task<IReadOnlyList<DesktopCompany>> GetManageableCompaniesAsync(CancellationToken cancellationToken)
    {
        using var companiesResponse = await _client.GetAsync(
            "api/TachographImports/companies",
            cancellationToken);
        var companiesText = await companiesResponse.Content.ReadAsStringAsync(cancellationToken);

        if (!companiesResponse.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiError(
                companiesText,
                $"Your SyneRen companies could not be loaded (HTTP {(int)companiesResponse.StatusCode} {companiesResponse.ReasonPhrase})."));
        }

        // A JSON null becomes an empty list, and companies without tachograph access are dropped,
        // so a successful call can still return no companies.
        return (JsonSerializer.Deserialize<List<DesktopCompany>>(companiesText, _jsonOptions) ?? [])
            .Where(company => company.HasTachographAccess)
            .ToList();
    }

    public async Task<string> UploadAsync(
        ScannedTachographFile file,
        DesktopCompany company,
        CancellationToken cancellationToken = default)
    {
        // The part names CompanyId, SourceType and File are the form fields the upload endpoint
        // receives; nameof ties the first to the model property.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(company.CompanyId.ToString()), nameof(DesktopCompany.CompanyId) },
            { new StringContent("Auto"), "SourceType" }
        };

        // FileShare.Read lets other readers keep the file open while it is streamed; the await
        // using scope keeps the stream open until the post below has completed.
        await using var stream = new FileStream(
            file.FullPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read);
        using var content = new StreamContent(stream);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(content, "File", file.FileName);

        using var response = await _client.PostAsync("api/TachographImports/upload", form, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        // A 409 Conflict is returned as a status string rather than thrown, so sending a file the
        // server already has is not treated as an error.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            return "Already uploaded";
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiError(body, "The file could not be uploaded."));
        }

        // This only reports that the server accepted the file; it says nothing about processing
        // having finished.
        return "Uploaded and processing";
    }

    public async Task<DesktopDriverCalendar> GetDriverCalendarAsync(
        int companyId,
        int? driverId,
        int year,
        int month,
        DateTime? selectedDate,
        CancellationToken cancellationToken = default)
    {
        var query = new List<string> { $"year={year}", $"month={month}" };
        // The driver filter is added only for positive ids, so null or 0 leaves the choice to the
        // server; for example driverId 7 appends driverId=7 after year and month.
        if (driverId.HasValue && driverId.Value > 0)
        {
            query.Add($"driverId={driverId.Value}");
        }
        if (selectedDate.HasValue)
        {
            // The custom format keeps only the date part, so any time of day on selectedDate is
            // not sent.
            query.Add($"selectedDate={selectedDate.Value:yyyy-MM-dd}");
        }

        // All query values are integers or a dash-separated date, so they are joined with &
        // without escaping.
        var path = $"api/TachographImports/company/{companyId}/driver-calendar?{string.Join("&", query)}";
        using var response = await _client.GetAsync(path, cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiError(body, "The driver calendar could not be loaded."));
        }

        // A body that deserializes to null is turned into an exception rather than a null return.
        return JsonSerializer.Deserialize<DesktopDriverCalendar>(body, _jsonOptions)
               ?? throw new InvalidOperationException("The driver calendar returned an empty response.");
    }

    public async Task<DesktopInfringementDraft> GetInfringementDraftAsync(int findingId, CancellationToken cancellationToken = default)
    {
        using var response = await _client.GetAsync(
            $"api/TachographImports/findings/{findingId}/infringement-draft",
            cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiError(body, "The infringement draft could not be loaded."));
        }

        return JsonSerializer.Deserialize<DesktopInfringementDraft>(body, _jsonOptions)
               ?? throw new InvalidOperationException("The infringement draft returned an empty response.");
    }

    public async Task ConfirmInfringementAsync(DesktopInfringementDraft draft, CancellationToken cancellationToken = default)
    {
        // Only the editable fields are posted: FindingId travels in the route, while CompanyId,
        // DriverId, the vehicle options and IsAlreadyConfirmed are not sent. PostAsJsonAsync
        // serializes the anonymous object with web defaults, so property names go out in
        // camelCase.
        var payload = new
        {
            draft.InfringementDate,
            draft.InfringementType,
            draft.Severity,
            draft.Description,
            draft.VehicleId,
            draft.DrivingTimeMinutes,
            draft.DutyTimeMinutes,
            draft.RestTimeMinutes,
            draft.OffenceDurationMinutes,
            draft.RootCause,
            draft.ContributingFactors,
            draft.ActionTaken,
            draft.PreventiveMeasures,
            draft.TrainingRequired,
            draft.TrainingNotes
        };

        using var response = await _client.PostAsJsonAsync(
            $"api/TachographImports/findings/{draft.FindingId}/confirm-infringement",
            payload,
            cancellationToken);
        var body = await response.Content.ReadAsStringAsync(cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ReadApiError(body, "The infringement could not be saved."));
        }
    }

    /// <summary>
    /// Prefers a non-blank message property from a JSON body; bodies that are not JSON fall through
    /// to the length check. Short plain text is shown as it is, while anything over 300 characters
    /// is replaced by the fallback, so a 40-character text body is returned unchanged and a
    /// 2,000-character page gives the fallback.
    /// </summary>
    private static string ReadApiError(string body, string fallback)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return fallback;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("message", out var message) &&
                !string.IsNullOrWhiteSpace(message.GetString()))
            {
                return message.GetString()!;
            }
        }
        catch (JsonException)
        {
        }

        return body.Length <= 300 ? body : fallback;
    }

    private void SetAccessToken(string accessToken)
    {
        _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Bearer",
            accessToken);
    }

    public void ClearAccessToken()
    {
        _client.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Missing and blank values both count as absent, and the thrown text points to server support
    /// rather than to wrong credentials.
    /// </summary>
    private static string GetRequiredToken(JsonElement root, string propertyName)
    {
        var token = GetOptionalToken(root, propertyName);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException(
                "Secure desktop sign-in is not available from the server yet. Please contact SyneRen support.");
        }

        return token;
    }

    /// <summary>
    /// Returns null both when the property is missing and when its value is blank or whitespace.
    /// </summary>
    private static string? GetOptionalToken(JsonElement root, string propertyName)
    {
        return root.TryGetProperty(propertyName, out var value) && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Runs once, from the field initializer that builds the client. Only an absolute BaseUrl
    /// inside the API section of the settings file is used. A missing file, malformed JSON or an
    /// invalid URL all fall back to the built-in address.
    /// </summary>
    private static string ReadBaseAddress()
    {
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(settingsPath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(settingsPath));
                if (document.RootElement.TryGetProperty("SyneRenApi", out var api) &&
                    api.TryGetProperty("BaseUrl", out var baseUrl) &&
                    Uri.TryCreate(baseUrl.GetString(), UriKind.Absolute, out var uri))
                {
                    // The trailing slash matters because relative paths such as Users/login would
                    // otherwise replace the last segment of the base path, so a base ending in /v1
                    // would lose /v1.
                    return uri.AbsoluteUri.EndsWith('/') ? uri.AbsoluteUri : uri.AbsoluteUri + "/";
                }
            }
            catch (JsonException)
            {
            }
        }

        return "https://tms.example/";
    }

    /// <summary>
    /// Disposes the shared client, after which no request method on this instance can be used.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
