/*
 * The local stores that the main window reads at start: the upload history's cap and its
 * damaged-file fallback, and the preferences' fallbacks for a null or malformed file.
 */
using System.Text.Json;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Services;
using Xunit;

namespace SyneRen.DownloadAssistant.Tests;

/// <summary>
/// Each test writes a store's JSON file by hand, then calls the store's own read and add methods
/// and checks what they return.
/// </summary>
public sealed class StoreTests
{
    /// <summary>
    /// Each call points the per-user data folder at a new temporary folder before writing.
    /// </summary>
    private static string WriteUserFile(string name, string content)
    {
        var path = Path.Combine(Ui.NewUserData(), "SyneRen", "DownloadAssistant", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    [Fact]
    public async Task UploadHistory_KeepsTheNewest500_AndStartsAfreshAfterADamagedFile()
    {
        var full = Enumerable.Range(0, 500).Select(index => new UploadHistoryItem { FileName = $"old-{index}.ddd" }).ToList();
        WriteUserFile("upload-history.json", JsonSerializer.Serialize(full));
        var store = new UploadHistoryStore();

        await store.AddAsync(new UploadHistoryItem { FileName = "newest.ddd" });
        var items = await store.ReadAsync();
        Assert.Equal(500, items.Count);
        Assert.Equal("newest.ddd", items[0].FileName);
        // With 500 stored items, adding one puts it first and drops old-499, so old-498 ends the
        // list.
        Assert.Equal("old-498.ddd", items[^1].FileName);

        // This truncated JSON, written to a fresh folder, reads as empty, and the next add keeps
        // only its own item.
        WriteUserFile("upload-history.json", "[{\"FileName\": ");
        Assert.Empty(await store.ReadAsync());
        await store.AddAsync(new UploadHistoryItem { FileName = "after-damage.ddd" });
        Assert.Equal(["after-damage.ddd"], (await store.ReadAsync()).Select(item => item.FileName));
    }

    /// <summary>
    /// The literal null is valid JSON but holds no object, while the truncated object fails to
    /// parse, and both must give the defaults.
    /// </summary>
    [Theory]
    [InlineData("null")]
    [InlineData("{\"LastCompanyId\": ")]
    public async Task Preferences_FallBackToDefaults_ForANullOrMalformedFile(string content)
    {
        WriteUserFile("preferences.json", content);
        var preferences = await new DesktopPreferencesStore().ReadAsync();
        Assert.Null(preferences.LastCompanyId);
        Assert.Equal(string.Empty, preferences.LastFolderPath);
    }
}
