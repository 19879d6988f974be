/*
 * Decides whether a newer desktop release should be offered, returning its details or null.
 * CheckAsync reads a manifest URL from appsettings.json beside the executable, fetches the
 * manifest over HTTPS, and compares its version with the running assembly's version after both are
 * cut to major.minor.build. A missing setting, non-HTTPS address, failed request, bad JSON,
 * timeout or version that is not newer all end in null instead of an exception.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using SyneRen.DownloadAssistant.Models;

namespace SyneRen.DownloadAssistant.Services;

public sealed class DesktopUpdateChecker
{
    /// <summary>
    /// Case-insensitive matching lets camel-case manifest keys bind to the PascalCase properties.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public async Task<DesktopUpdateInfo?> CheckAsync(CancellationToken cancellationToken = default)
    {
        // Only absolute HTTPS manifest addresses are fetched; a missing setting gives no valid
        // address and stops here.
        if (!Uri.TryCreate(ReadManifestUrl(), UriKind.Absolute, out var manifestUrl) || manifestUrl.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }

        try
        {
            // Each check uses a fresh client with an eight-second limit; reaching the limit
            // surfaces as TaskCanceledException and is caught below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var response = await client.GetAsync(manifestUrl, cancellationToken);
            if (!response.IsSuccessStatusCode) return null;

            var payload = await response.Content.ReadAsStringAsync(cancellationToken);
            var manifest = JsonSerializer.Deserialize<PublicUpdateManifest>(payload, _jsonOptions);
            if (manifest is null || !TryGetVersion(manifest.Version, out var latestVersion)) return null;

            var currentVersion = GetCurrentVersion();
            if (latestVersion <= currentVersion) return null;

            // The download link is chosen by platform, and every non-macOS platform uses the
            // Windows link; it must also be absolute HTTPS or no update is offered.
            var downloadUrlText = OperatingSystem.IsMacOS()
                ? manifest.MacDownloadUrl
                : manifest.WindowsDownloadUrl;
            if (!Uri.TryCreate(downloadUrlText, UriKind.Absolute, out var downloadUrl) || downloadUrl.Scheme != Uri.UriSchemeHttps)
            {
                return null;
            }

            // The manifest's own version text is returned, and a blank message is replaced by a
            // default one.
            return new DesktopUpdateInfo
            {
                Version = manifest.Version,
                Message = string.IsNullOrWhiteSpace(manifest.Message)
                    ? "A newer SyneRen version is ready."
                    : manifest.Message.Trim(),
                DownloadUrl = downloadUrl.AbsoluteUri
            };
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or TaskCanceledException)
        {
            return null;
        }
    }

    private static Version GetCurrentVersion()
    {
        // Unset components reported as -1 become 0 and the revision is dropped; with no entry
        // assembly or version, 1.0.0 is assumed.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
        return new Version(
            version?.Major ?? 1,
            Math.Max(0, version?.Minor ?? 0),
            Math.Max(0, version?.Build ?? 0));
    }

    private static bool TryGetVersion(string? value, out Version version)
    {
        version = new Version(0, 0, 0);
        if (!Version.TryParse(value, out var parsed)) return false;

        version = new Version(
            parsed.Major,
            Math.Max(0, parsed.Minor),
            Math.Max(0, parsed.Build));
        return true;
    }

    private static string ReadManifestUrl()
    {
        var configuration = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // A missing file, a missing DesktopUpdates.ManifestUrl property, a JSON null value or
        // malformed JSON all leave no URL, which disables checking.
        if (!File.Exists(configuration)) return string.Empty;

        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(configuration));
            return document.RootElement.TryGetProperty("DesktopUpdates", out var updates) &&
                   updates.TryGetProperty("ManifestUrl", out var url)
                ? url.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Properties default to empty, so fields absent from the manifest fail the later version or
    /// URL checks instead of being null.
    /// </summary>
    private sealed class PublicUpdateManifest
    {
        public string Version { get; init; } = string.Empty;
        public string Message { get; init; } = string.Empty;
        public string WindowsDownloadUrl { get; init; } = string.Empty;
        public string MacDownloadUrl { get; init; } = string.Empty;
    }
}
