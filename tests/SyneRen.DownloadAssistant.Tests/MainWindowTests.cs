/*
 * The main window's jobs as a user meets them: sign in, choose a company, scan, upload, retry,
 * folder monitoring, history, sign out, the update offer and a restored session.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Services;
using Xunit;

namespace SyneRen.DownloadAssistant.Tests;

/// <summary>
/// These tests sign in to the server in stubs/ApiServer, which keeps uploads, tokens and
/// confirmations in memory for its whole run. Upload outcomes therefore depend on what earlier
/// tests sent for the same company.
/// </summary>
public sealed class MainWindowTests
{
    [AvaloniaFact]
    public async Task SignIn_ChecksTheFields_ShowsServerErrors_AndListsOnlyCompaniesWithAccess()
    {
        Ui.NewUserData();
        var window = await Ui.OpenMainWindowAsync();

        window.Type("EmailTextBox", Ui.Manager);
        await window.Click("SignInButton");
        // With only the email filled, the window answers by itself; the server never sends this
        // text.
        Assert.Equal("Enter your SyneRen email address and password to continue.", window.Text("NextStepText"));

        window.Type("PasswordTextBox", "wrong");
        await window.Click("SignInButton");
        // This text is the server's 401 reply to a wrong password, word for word.
        await Ui.Until(() => window.Text("NextStepText") == "The email address or password is incorrect.", "the server's message");
        Assert.True(window.Find<Border>("SignInCard").IsVisible);

        window.Type("PasswordTextBox", Ui.Password);
        await window.Click("SignInButton");
        await Ui.Until(() => window.Find<Border>("CompanyCard").IsVisible, "the company card");
        Assert.False(window.Find<Border>("SignInCard").IsVisible);
        // The server's companies route returns every company in the user's CompanyIds, in seed
        // order, without looking at HasTachographAccess.
        Assert.Equal(["Northway Haulage Ltd", "Coastline Freight"],
            window.Find<ComboBox>("CompanyComboBox").Items.OfType<DesktopCompany>().Select(company => company.Name));
        window.Close();

        var other = await Ui.OpenMainWindowAsync();
        other.Type("EmailTextBox", Ui.NoAccessUser);
        other.Type("PasswordTextBox", Ui.Password);
        await other.Click("SignInButton");
        // The user with no access stays on the sign-in card, because the window has no company to
        // move on with.
        await Ui.Until(() => other.Text("NextStepText").Contains("none of your companies"), "the no-access message");
        Assert.True(other.Find<Border>("SignInCard").IsVisible);
        other.Close();
    }

    [AvaloniaFact]
    public async Task ChoosingACompany_EnablesTheFolderButtons_AndIsRememberedWithTheFolder()
    {
        var userData = Ui.NewUserData();
        var folder = Directory.CreateTempSubdirectory("syneren-choose-").FullName;
        Ui.WriteDdd(folder, "remembered.ddd");
        await Ui.RememberAsync(userData, null, folder);

        var first = await Ui.SignedInAsync();
        // The folder buttons start disabled even though a folder was remembered, because no
        // company is chosen yet.
        Assert.False(first.Find<Button>("ChooseFolderButton").IsEnabled);
        first.Pick("CompanyComboBox", item => item is DesktopCompany { Name: "Coastline Freight" });
        await Ui.Until(() => first.Find<Button>("ChooseFolderButton").IsEnabled && first.Find<Button>("ScanButton").IsEnabled, "the folder buttons");
        // Coastline Freight's id is 2, and the saved preferences must show it.
        await Ui.Until(() => Ui.ReadWhenFree(Ui.PreferencesPath(userData)).Contains("\"LastCompanyId\": 2"), "the saved company");
        first.Close();

        var second = await Ui.SignedInAsync();
        Assert.Equal("Coastline Freight", (second.Find<ComboBox>("CompanyComboBox").SelectedItem as DesktopCompany)?.Name);
        // The second sign-in brings back both the company and the folder, and the folder's file is
        // listed without a Scan click.
        Assert.Equal(folder, second.Text("FolderStatusText"));
        await Ui.Until(() => second.Files().Any(file => file.FileName == "remembered.ddd"), "the remembered folder's file");
        second.Close();
    }

    [AvaloniaFact]
    public async Task Scan_ListsDddFilesNewestFirst_AndWaitsForAFolderThatIsGone()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-scan-").FullName;
        Ui.WriteDdd(folder, "older.ddd", DateTime.Now.AddDays(-2));
        Ui.WriteDdd(Path.Combine(folder, "vehicle"), "newest.ddd", DateTime.Now.AddHours(-1));
        Ui.WriteDdd(folder, "middle.ddd", DateTime.Now.AddDays(-1));
        // Three .ddd files, one of them in a subfolder, each with a different modified time, plus
        // a .txt file that must not be listed.
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a download");
        var window = await ScannedAsync(folder, 3);

        await window.Click("ScanButton");
        await Ui.Until(() => window.Text("FileCountText").StartsWith("3 files"), "the scan's count");
        // Files are listed newest first by modified time, across subfolders: newest.ddd (one hour
        // old, in vehicle), then middle (one day), then older (two days).
        Assert.Equal(["newest.ddd", "middle.ddd", "older.ddd"], window.Files().Select(file => file.FileName));
        Assert.All(window.Files(), file => Assert.Equal("Ready", file.UploadStatus));

        Directory.Delete(folder, recursive: true);
        await window.Click("ScanButton");
        // The status is checked straight after the click, with no wait.
        Assert.Equal($"Waiting for download folder: {folder}", window.Text("FolderStatusText"));
        window.Close();
    }

    /// <summary>
    /// Signs in with a remembered company and folder and waits for the automatic scan.
    /// </summary>
    private static async Task<MainWindow> ScannedAsync(string folder, int fileCount)
    {
        await Ui.RememberAsync(Ui.NewUserData(), 1, folder);
        var window = await Ui.SignedInAsync();
        // Waiting for the exact count rather than any file keeps callers from acting on a partly
        // filled list.
        await Ui.Until(() => window.Files().Count == fileCount, $"{fileCount} listed files");
        return window;
    }

    [AvaloniaFact]
    public async Task Upload_MarksFilesUploaded_CountsThem_RecordsHistory_AndSpotsRepeats()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-upload-").FullName;
        // The two files must hash differently from each other and from anything already uploaded
        // for company 1 in this server run. The server answers 409 to a repeated hash for the same
        // company.
        Ui.WriteDdd(folder, "driver.ddd");
        Ui.WriteDdd(folder, "vehicle.ddd");
        var window = await ScannedAsync(folder, 2);

        await window.Click("UploadAllButton");
        await Ui.Until(() => window.Text("FileCountText") == "2 files · 2 uploaded · 0 already uploaded · 0 failed", "the summary");
        Assert.Equal(2, window.Find<ItemsControl>("FilesList").Texts().Count(text => text.Text == "Uploaded"));
        // Each upload is also written to the history store, read back here through a new store.
        Assert.Equal(["Uploaded", "Uploaded"], (await new UploadHistoryStore().ReadAsync()).Select(item => item.Result));

        await window.Click("ScanButton");
        // A fresh scan sets every status back to Ready, so the second round's statuses come only
        // from the second upload.
        await Ui.Until(() => window.Files().All(file => file.UploadStatus == "Ready"), "a fresh scan");
        await window.Click("UploadAllButton");
        // The same bytes for the same company now get the server's 409, which is counted as
        // already uploaded, not as failed.
        await Ui.Until(() => window.Text("FileCountText") == "2 files · 0 uploaded · 2 already uploaded · 0 failed", "the repeats");
        Assert.All(window.Files(), file => Assert.Equal("Already uploaded", file.UploadStatus));
        window.Close();
    }

    [AvaloniaFact]
    public async Task RetryFailed_UploadsAFileThatFailedOnceItIsBack()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-retry-").FullName;
        var card = Path.Combine(folder, "card");
        Ui.WriteDdd(card, "unplugged.ddd");
        var window = await ScannedAsync(folder, 1);
        // The card's folder goes away and comes back as a whole, as a device does, which the
        // monitor's .ddd filter does not rescan for.
        var away = folder + "-away";
        Directory.Move(card, away);

        await window.Click("UploadAllButton");
        // The upload fails because the file is no longer at the path it was scanned at.
        await Ui.Until(() => window.Files()[0].UploadStatus.StartsWith("Failed: "), "the failure");
        await Ui.Until(() => window.Find<Button>("RetryFailedButton").IsEnabled, "Retry failed");

        Directory.Move(away, card);
        // With the folder back at the scanned path, the retry succeeds. After that nothing has
        // failed, so Retry failed is disabled.
        await window.Click("RetryFailedButton");
        await Ui.Until(() => window.Files()[0].UploadStatus == "Uploaded", "the retried upload");
        Assert.False(window.Find<Button>("RetryFailedButton").IsEnabled);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FailedUploads_ShowShortMessagesWhole_AndCutLongOnesAt60Characters()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-short-error-").FullName;
        File.WriteAllBytes(Path.Combine(folder, "empty.ddd"), []);
        var removed = Ui.WriteDdd(Path.Combine(folder, "card"), new string('x', 40) + ".ddd");
        var window = await ScannedAsync(folder, 2);
        // Moving the card's folder away starts no rescan, which a deleted .ddd file would.
        Directory.Move(Path.Combine(folder, "card"), folder + "-away");

        await window.Click("UploadAllButton");
        await Ui.Until(() => window.Files().All(file => file.UploadStatus.StartsWith("Failed: ")), "both failures");
        var statuses = window.Files().ToDictionary(file => file.FileName, file => file.UploadStatus);
        // The empty file's status matches the server's 400 text word for word and is shown whole.
        Assert.Equal("Failed: Only non-empty .ddd files can be uploaded.", statuses["empty.ddd"]);
        var cut = statuses[Path.GetFileName(removed)]["Failed: ".Length..];
        // The long message keeps 58 characters after "Failed: ", the last of them being the
        // ellipsis.
        Assert.Equal(58, cut.Length);
        Assert.EndsWith("…", cut);
        window.Close();
    }

    [AvaloniaFact]
    public async Task FolderMonitoring_ListsANewDownloadWithoutAClick()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-monitor-").FullName;
        Ui.WriteDdd(folder, "first.ddd");
        var window = await ScannedAsync(folder, 1);

        Ui.WriteDdd(folder, "arrived.ddd");
        // No Scan click happens, so the new file is listed by the folder monitoring alone.
        await Ui.Until(() => window.Files().Any(file => file.FileName == "arrived.ddd"), "the new download");

        // A download that arrives during an upload is listed once the upload has finished.
        for (var index = 0; index < 4; index++) Ui.WriteDdd(folder, $"more-{index}.ddd");
        await Ui.Until(() => window.Files().Count == 6, "six listed files");
        var summaries = new List<string>();
        var clickableWhileUploading = false;
        window.Find<TextBlock>("FileCountText").PropertyChanged += (_, e) =>
        {
            // Every FileCountText value is kept, so the summary shown at the end of the upload can
            // be checked afterwards.
            if (e.Property == TextBlock.TextProperty) summaries.Add((string)e.NewValue!);
        };
        window.Find<TextBlock>("NextStepText").PropertyChanged += (_, e) =>
        {
            // This records whether Upload all was ever enabled while an "Uploading " message was
            // showing.
            if (e.Property == TextBlock.TextProperty && ((string)e.NewValue!).StartsWith("Uploading "))
                clickableWhileUploading |= window.Find<Button>("UploadAllButton").IsEnabled;
        };
        await window.Click("UploadAllButton");
        Ui.WriteDdd(folder, "during-upload.ddd");
        // The window's thread is held until the monitor has asked for a rescan.
        Thread.Sleep(2000);
        await Ui.Until(() => window.Files().Count == 7, "the download that arrived during the upload");
        // The six-file summary shows the upload counted only the files listed when it began; the
        // seventh file appears after it.
        Assert.Contains("6 files · 6 uploaded · 0 already uploaded · 0 failed", summaries);
        Assert.False(clickableWhileUploading);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UploadHistory_ShowsTheRecordedUploadsNewestFirst()
    {
        Ui.NewUserData();
        var store = new UploadHistoryStore();
        // The items are added oldest first, so tuesday before monday is newest first both by time
        // and by reverse order of adding.
        await store.AddAsync(new UploadHistoryItem { OccurredAtUtc = DateTime.UtcNow.AddDays(-1), FileName = "monday.ddd", Result = "Uploaded" });
        await store.AddAsync(new UploadHistoryItem { OccurredAtUtc = DateTime.UtcNow, FileName = "tuesday.ddd", Result = "Failed" });
        var window = await Ui.OpenMainWindowAsync();

        await window.Click("HistoryButton");
        Assert.True(window.Find<Border>("HistoryCard").IsVisible);
        Assert.Equal(["tuesday.ddd", "monday.ddd"], window.Items<UploadHistoryItem>("HistoryList").Select(item => item.FileName));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SignOut_ReturnsToSignIn_ClearsTheLists_AndEmptiesThePreferences()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-signout-").FullName;
        Ui.WriteDdd(folder, "kept.ddd");
        var window = await ScannedAsync(folder, 1);

        await window.Click("SignOutButton");
        await Ui.Until(() => window.Find<Border>("SignInCard").IsVisible, "the sign-in card");
        Assert.False(window.Find<Border>("CompanyCard").IsVisible);
        // After sign out the company list has no items source at all, not just an empty one.
        Assert.Null(window.Find<ComboBox>("CompanyComboBox").ItemsSource);
        Assert.Empty(window.Files());
        Assert.False(window.Find<Button>("DriverHoursButton").IsEnabled);
        // The preferences read after sign out hold no company and an empty folder path.
        var preferences = await new DesktopPreferencesStore().ReadAsync();
        Assert.Null(preferences.LastCompanyId);
        Assert.Equal(string.Empty, preferences.LastFolderPath);
        window.Close();
    }

    [AvaloniaFact]
    public async Task UpdateCheck_OffersTheNewerRelease()
    {
        Ui.NewUserData();
        var window = await Ui.OpenMainWindowAsync();
        // The offered version comes from the manifest that the server serves at
        // desktop/update-manifest.json from its seed data.
        Assert.Equal("Update available · v1.1.0", window.Find<Button>("UpdateButton").Content);
        window.Close();
    }

    [AvaloniaFact]
    public async Task RestoreSession_ReturnsCompaniesAndANewToken_AndTheOldTokenThenFails()
    {
        using var signIn = new SyneRenApiClient();
        var session = await signIn.SignInAndGetCompaniesAsync(Ui.Manager, Ui.Password);

        // A second client is used, so the restore depends only on the saved refresh token and not
        // on the first client's state.
        using var restore = new SyneRenApiClient();
        var restored = await restore.RestoreSessionAsync(session.RefreshToken!);
        Assert.Equal(2, restored.Companies.Count);
        Assert.False(string.IsNullOrWhiteSpace(restored.RefreshToken));
        // The server issues a new pair and removes the refresh token that was used.
        Assert.NotEqual(session.RefreshToken, restored.RefreshToken);

        // Reusing the first refresh token gets the server's 401, "The refresh token is not
        // valid.". The client reports it as an InvalidOperationException with a message of its
        // own.
        var expired = await Assert.ThrowsAsync<InvalidOperationException>(() => restore.RestoreSessionAsync(session.RefreshToken!));
        Assert.Equal("Your saved session has expired. Please sign in again.", expired.Message);
    }
}
