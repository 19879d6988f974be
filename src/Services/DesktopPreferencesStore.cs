/*
 * Loads and saves user preferences as indented JSON in a per-user file. ReadAsync falls back to
 * default preferences when the file is absent, holds null or is malformed, and SaveAsync creates
 * the folder and rewrites the whole file.
 */
using System.IO;
using System.Text.Json;
using SyneRen.DownloadAssistant.Models;

namespace SyneRen.DownloadAssistant.Services;

public sealed class DesktopPreferencesStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public async Task<DesktopPreferences> ReadAsync(CancellationToken cancellationToken = default)
    {
        var path = PreferencesPath();
        if (!File.Exists(path))
        {
            return new();
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var preferences = await JsonSerializer.DeserializeAsync<DesktopPreferences>(
                stream,
                JsonOptions,
                cancellationToken);
            // A file containing only the JSON literal null deserializes to null and is replaced by
            // defaults.
            return preferences ?? new();
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed here; read and access errors still reach the caller.
            return new();
        }
    }

    public async Task SaveAsync(DesktopPreferences preferences, CancellationToken cancellationToken = default)
    {
        var path = PreferencesPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Create truncates any existing file, so earlier contents are replaced rather than
        // merged.
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, preferences, JsonOptions, cancellationToken);
    }

    private static string PreferencesPath()
    {
        // Both platforms end in SyneRen/DownloadAssistant/preferences.json; on macOS the root is
        // Library/Application Support in the user's home folder.
        var root = OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "SyneRen", "DownloadAssistant", "preferences.json");
    }
}
