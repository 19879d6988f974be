/*
 * Keeps a local JSON list of recent uploads in the per-user application data folder, newest first
 * and capped at 500 entries. AddAsync reads the whole list through ReadAsync, puts the new item at
 * the front, trims the tail and rewrites the file. A missing or unreadable JSON file reads as an
 * empty list, so the next add starts a fresh history.
 */
using System.Text.Json;
using SyneRen.DownloadAssistant.Models;

namespace SyneRen.DownloadAssistant.Services;

public sealed class UploadHistoryStore
{
    public const int MaximumEntries = 500;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public async Task<IReadOnlyList<UploadHistoryItem>> ReadAsync(CancellationToken cancellationToken = default)
    {
        var path = HistoryPath();
        if (!File.Exists(path))
        {
            return [];
        }

        try
        {
            await using var stream = File.OpenRead(path);
            var items = await JsonSerializer.DeserializeAsync<List<UploadHistoryItem>>(stream, JsonOptions, cancellationToken);
            return items ?? [];
        }
        catch (JsonException)
        {
            // A damaged local record must not stop drivers from checking their upload status.
            return [];
        }
    }

    public async Task AddAsync(UploadHistoryItem item, CancellationToken cancellationToken = default)
    {
        var items = (await ReadAsync(cancellationToken)).ToList();
        // Inserting at index 0 keeps the newest entry first, so trimming from MaximumEntries drops
        // the oldest; with 501 items, only the one at index 500 is removed.
        items.Insert(0, item);

        if (items.Count > MaximumEntries)
        {
            items.RemoveRange(MaximumEntries, items.Count - MaximumEntries);
        }

        var path = HistoryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // Writing to a .tmp file and then moving it over the real one means a failed or cancelled
        // write leaves the previous history file in place.
        var temporaryPath = path + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, items, JsonOptions, cancellationToken);
        }

        File.Move(temporaryPath, path, overwrite: true);
    }

    private static string HistoryPath()
    {
        // On macOS the data goes under Library/Application Support in the user's home folder;
        // elsewhere it goes in the local application data folder.
        var appSupport = OperatingSystem.IsMacOS()
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library",
                "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        return Path.Combine(
            appSupport,
            "SyneRen",
            "DownloadAssistant",
            "upload-history.json");
    }
}
