/*
 * Runs the whole assistant flow in one window: sign in or restore a saved session, pick a company,
 * watch a folder, scan it for .ddd files, and upload them. When the window opens, preferences are
 * loaded first, then history, then the saved session, then the update check. Choosing a company
 * raises the selection handler, which starts folder monitoring and saves preferences. Monitor
 * events are posted back to the UI thread and trigger a full rescan that rebuilds `_files`. Each
 * file's `UploadStatus` string drives the upload selection, the summary counts and the retry
 * button. `SetWorking` is the one place that enables or disables the action buttons around long
 * operations.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System.Collections.ObjectModel;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Services;

namespace SyneRen.DownloadAssistant;

public partial class MainWindow : Window
{
    /// <summary>
    /// Services created with the window and kept for its lifetime; `_api` is also handed to
    /// `DriverHoursWindow` and is disposed in `OnClosed`.
    /// </summary>
    private readonly TachographFileScanner _scanner = new();
    private readonly SyneRenApiClient _api = new();
    private readonly SecureSessionStore _sessionStore = new();
    private readonly DesktopPreferencesStore _preferencesStore = new();
    private readonly UploadHistoryStore _historyStore = new();
    private readonly DesktopUpdateChecker _updateChecker = new();
    /// <summary>
    /// These are bound as `ItemsSource` in the constructor, so every change shows at once in the
    /// lists; monitor callbacks go through the dispatcher before they touch them.
    /// </summary>
    private readonly ObservableCollection<ScannedTachographFile> _files = new();
    private readonly ObservableCollection<UploadHistoryItem> _history = new();

    /// <summary>
    /// Starts from the saved preference and may name a device that is not plugged in; null or blank
    /// means no folder has been chosen.
    /// </summary>
    private string? _selectedFolder;
    /// <summary>
    /// An empty list means nobody is signed in; the Driver hours guard relies on this.
    /// </summary>
    private IReadOnlyList<DesktopCompany> _availableCompanies = Array.Empty<DesktopCompany>();
    private DesktopCompany? _selectedCompany;
    private DesktopPreferences _preferences = new();
    /// <summary>
    /// At most one monitor exists at a time; `StartFolderMonitoring` disposes the old one before
    /// creating a new one.
    /// </summary>
    private TachographFolderMonitor? _folderMonitor;
    private DesktopUpdateInfo? _availableUpdate;
    /// <summary>
    /// While an upload runs, a rescan would replace the files being uploaded and re-enable the
    /// buttons, so it is held back and run once the upload has finished.
    /// </summary>
    private bool _uploading;
    private bool _rescanAfterUpload;

    public MainWindow()
    {
        InitializeComponent();
        FilesList.ItemsSource = _files;
        HistoryList.ItemsSource = _history;

        // Startup work waits for the window to open, so every named control exists before the
        // async steps write to them.
        Opened += async (_, _) => await InitialiseAsync();
    }

    /// <summary>
    /// The order matters: preferences must be loaded before the session is restored, because
    /// `ApplySignedInState` reselects `LastCompanyId`, and that selection restarts monitoring of
    /// `_selectedFolder`.
    /// </summary>
    private async Task InitialiseAsync()
    {
        _preferences = await _preferencesStore.ReadAsync();
        _selectedFolder = _preferences.LastFolderPath;

        await RefreshHistoryAsync();
        await RestoreSavedSessionAsync();
        await CheckForUpdateAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        // A null result means there is no update, so the button keeps its hidden XAML state.
        _availableUpdate = await _updateChecker.CheckAsync();
        if (_availableUpdate is null) return;

        UpdateButton.Content = $"Update available · v{_availableUpdate.Version}";
        UpdateButton.IsVisible = true;
        ToolTip.SetTip(UpdateButton, _availableUpdate.Message);
    }

    /// <summary>
    /// Passes the download URL to the shell, which opens it with the default handler; any failure
    /// to launch only changes the guidance text.
    /// </summary>
    private void UpdateButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_availableUpdate is null) return;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = _availableUpdate.DownloadUrl,
                UseShellExecute = true
            });
            NextStepText.Text = "Your browser has opened the official SyneRen update. Download and install it, then reopen this assistant.";
        }
        catch (Exception)
        {
            NextStepText.Text = "The update link could not be opened. Please contact SyneRen support.";
        }
    }

    private async Task RestoreSavedSessionAsync()
    {
        // A missing or blank token means there is no saved session, so the window silently stays
        // on the sign-in card.
        var refreshToken = await _sessionStore.ReadAsync();
        if (string.IsNullOrWhiteSpace(refreshToken)) return;

        SetWorking(true, "Restoring your secure session…");
        try
        {
            var session = await _api.RestoreSessionAsync(refreshToken);
            // If the server rotates the refresh token, the new one is stored; otherwise the
            // existing token is kept.
            await _sessionStore.SaveAsync(session.RefreshToken ?? refreshToken);
            ApplySignedInState(session.Companies, "Welcome back. Choose the company that owns these downloads.");
        }
        catch
        {
            // Any restore failure deletes the stored token, so the next start does not retry a
            // session that is already dead.
            await _sessionStore.ClearAsync();
            AccountStatusText.Text = "Sign in required";
            NextStepText.Text = "Your previous secure session has expired. Please sign in again.";
        }
        finally
        {
            SetWorking(false);
        }
    }

    private async void SignInButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only the email is trimmed; the password is used exactly as typed.
        var email = EmailTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordTextBox.Text ?? string.Empty;
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            NextStepText.Text = "Enter your SyneRen email address and password to continue.";
            return;
        }

        SetWorking(true, "Signing in securely…");
        try
        {
            var session = await _api.SignInAndGetCompaniesAsync(email, password);
            // The password box is cleared only after a successful sign-in, so a failed attempt
            // leaves it in place for correction.
            PasswordTextBox.Text = string.Empty;
            if (!string.IsNullOrWhiteSpace(session.RefreshToken))
                await _sessionStore.SaveAsync(session.RefreshToken);

            ApplySignedInState(session.Companies, "Choose the company that owns these downloads. The original file will identify itself automatically.");
        }
        catch (Exception ex)
        {
            // The exception message is shown to the user unchanged.
            NextStepText.Text = ex.Message;
        }
        finally
        {
            SetWorking(false);
        }
    }

    private void ApplySignedInState(IReadOnlyList<DesktopCompany> companies, string nextStep)
    {
        // With no eligible companies, the sign-in card stays visible and no other state changes.
        if (companies.Count == 0)
        {
            NextStepText.Text = "You have signed in, but none of your companies currently have Tachograph Analysis access.";
            return;
        }

        CompanyComboBox.ItemsSource = companies;
        _availableCompanies = companies;
        SignInCard.IsVisible = false;
        CompanyCard.IsVisible = true;
        SignOutButton.IsVisible = true;
        DriverHoursButton.IsEnabled = true;
        AccountStatusText.Text = "Signed in — choose company";
        NextStepText.Text = nextStep;

        var remembered = companies.FirstOrDefault(company => company.CompanyId == _preferences.LastCompanyId);
        // Setting `SelectedItem` raises `CompanyComboBox_SelectionChanged`, which enables the
        // folder buttons and resumes monitoring the remembered folder.
        if (remembered is not null) CompanyComboBox.SelectedItem = remembered;
    }

    /// <summary>
    /// Resets to the signed-out state and saves empty preferences, so the next sign-in does not
    /// reselect the old company or folder; local history is kept.
    /// </summary>
    private async void SignOutButton_Click(object? sender, RoutedEventArgs e)
    {
        await _sessionStore.ClearAsync();
        _api.ClearAccessToken();
        _selectedCompany = null;
        _availableCompanies = Array.Empty<DesktopCompany>();
        _selectedFolder = null;
        _folderMonitor?.Dispose();
        _folderMonitor = null;
        _preferences = new DesktopPreferences();
        await _preferencesStore.SaveAsync(_preferences);
        _files.Clear();
        CompanyComboBox.ItemsSource = null;
        CompanyCard.IsVisible = false;
        SignInCard.IsVisible = true;
        SignOutButton.IsVisible = false;
        DriverHoursButton.IsEnabled = false;
        AccountStatusText.Text = "Sign in required";
        FolderStatusText.Text = "Sign in, select a company, then choose a folder or connected download device.";
        FileCountText.Text = "0 files";
        NextStepText.Text = "You have signed out. The secure saved session has been removed from this computer.";
        // With no company selected, this call disables folder, scan, upload and retry together.
        SetWorking(false);
    }

    private async void HistoryButton_Click(object? sender, RoutedEventArgs e)
    {
        // Toggles the panel and reloads from the store only when it is being shown.
        HistoryCard.IsVisible = !HistoryCard.IsVisible;
        if (HistoryCard.IsVisible) await RefreshHistoryAsync();
    }

    private void DriverHoursButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_availableCompanies.Count == 0)
        {
            NextStepText.Text = "Sign in and choose a company before opening Driver hours.";
            return;
        }

        // The current selection may be null; the new window receives the whole company list.
        new DriverHoursWindow(_api, _availableCompanies, _selectedCompany).Show();
    }

    /// <summary>
    /// Runs again on every selection, including a reselection, so the monitor is rebuilt and
    /// preferences are saved each time.
    /// </summary>
    private async void CompanyComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _selectedCompany = CompanyComboBox.SelectedItem as DesktopCompany;
        var hasCompany = _selectedCompany is not null;
        ChooseFolderButton.IsEnabled = hasCompany;
        ScanButton.IsEnabled = hasCompany;
        // Upload stays disabled until a scan has listed at least one file.
        UploadAllButton.IsEnabled = hasCompany && _files.Count > 0;

        if (!hasCompany) return;
        AccountStatusText.Text = $"Signed in — {_selectedCompany!.Name}";

        if (string.IsNullOrWhiteSpace(_selectedFolder))
        {
            FolderStatusText.Text = "Choose the folder or connected download device containing original .ddd files.";
            NextStepText.Text = "The selected company will be used for every file. SyneRen will identify Driver Card or Vehicle Unit files itself.";
        }
        else
        {
            FolderStatusText.Text = _selectedFolder;
            NextStepText.Text = "Your remembered download folder is being monitored. New .ddd files will appear here automatically.";
            StartFolderMonitoring();
        }

        await SavePreferencesAsync();
    }

    private async void ChooseFolderButton_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Choose the folder or download device containing tachograph .ddd files",
            AllowMultiple = false
        });

        // A cancelled picker returns nothing, and then the current folder and preferences stay as
        // they were.
        var folder = folders.FirstOrDefault();
        if (folder is null) return;

        _selectedFolder = folder.Path.LocalPath;
        FolderStatusText.Text = _selectedFolder;
        NextStepText.Text = "Folder selected. Scan it to list every .ddd file before upload.";
        // Preferences are saved before monitoring starts, so the folder is remembered even if
        // monitoring later fails.
        await SavePreferencesAsync();
        StartFolderMonitoring();
    }

    private async void ScanButton_Click(object? sender, RoutedEventArgs e)
    {
        await ScanSelectedFolderAsync(automaticScan: false);
    }

    /// <summary>
    /// `automaticScan` only changes the closing message; manual and monitor-triggered scans do the
    /// same work.
    /// </summary>
    private async Task ScanSelectedFolderAsync(bool automaticScan)
    {
        if (_uploading)
        {
            _rescanAfterUpload = true;
            return;
        }

        if (string.IsNullOrWhiteSpace(_selectedFolder))
        {
            NextStepText.Text = "Choose the folder or connected download device first.";
            return;
        }

        // A missing folder, such as an unplugged device, is reported as waiting rather than as an
        // error; the monitor's availability event calls this method again.
        if (!Directory.Exists(_selectedFolder))
        {
            FolderStatusText.Text = $"Waiting for download folder: {_selectedFolder}";
            NextStepText.Text = "Connect the remembered USB/download device. SyneRen will scan it automatically when it becomes available.";
            return;
        }

        SetWorking(true, "Scanning safely for .ddd files…");
        try
        {
            var found = await _scanner.FindAsync(_selectedFolder);
            // The list is rebuilt entirely from the scanner's result, so any status shown before
            // is replaced by whatever the scanner returns.
            _files.Clear();
            foreach (var file in found) _files.Add(file);
            UpdateFileSummary();
            UploadAllButton.IsEnabled = _selectedCompany is not null && _files.Count > 0;
            NextStepText.Text = _files.Count == 0
                ? "No .ddd files were found. New files will appear automatically while this folder is connected."
                : automaticScan
                    ? "New or existing .ddd files have been detected. Review the list, then choose ‘Upload all files’."
                    : "Review the list, then choose ‘Upload all files’. Original files remain unchanged on this computer.";
        }
        catch (Exception ex)
        {
            NextStepText.Text = $"The folder could not be scanned: {ex.Message}";
        }
        finally
        {
            SetWorking(false);
        }
    }

    private void StartFolderMonitoring()
    {
        // The old monitor is always disposed first, so events from a previous folder stop before a
        // new one is watched.
        _folderMonitor?.Dispose();
        _folderMonitor = null;
        if (_selectedCompany is null || string.IsNullOrWhiteSpace(_selectedFolder)) return;

        _folderMonitor = new TachographFolderMonitor(_selectedFolder);
        _folderMonitor.FolderAvailable += OnMonitoredFolderAvailable;
        // Both handlers are attached before `Start`, so no event raised during start-up is missed.
        _folderMonitor.DddFilesChanged += OnMonitoredFilesChanged;
        _folderMonitor.Start();
    }

    private void OnMonitoredFolderAvailable(object? sender, EventArgs e)
    {
        // The handler touches controls and `_files`, so the scan is posted to the UI thread; each
        // event queues its own full rescan.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = ScanSelectedFolderAsync(automaticScan: true));
    }

    private void OnMonitoredFilesChanged(object? sender, EventArgs e)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = ScanSelectedFolderAsync(automaticScan: true));
    }

    private async Task SavePreferencesAsync()
    {
        // A missing company is saved as a null id, and a missing folder as an empty string.
        _preferences.LastCompanyId = _selectedCompany?.CompanyId;
        _preferences.LastFolderPath = _selectedFolder ?? string.Empty;
        await _preferencesStore.SaveAsync(_preferences);
    }

    private async void UploadAllButton_Click(object? sender, RoutedEventArgs e)
    {
        // Only files marked "Ready" are taken; `ToList` fixes the set before the loop starts
        // changing statuses.
        await UploadFilesAsync(_files.Where(file => file.UploadStatus == "Ready").ToList());
    }

    private async void RetryFailedButton_Click(object? sender, RoutedEventArgs e)
    {
        // Matches the "Failed:" prefix that `UploadFilesAsync` writes, so only files that failed
        // in this session are retried.
        await UploadFilesAsync(_files.Where(file => file.UploadStatus.StartsWith("Failed:", StringComparison.Ordinal)).ToList());
    }

    /// <summary>
    /// Uploads one file at a time, and each file has its own try, so one failure does not stop the
    /// rest. A result of exactly "Already uploaded" counts as a duplicate; any other returned value
    /// counts as uploaded. Example: 5 files with 1 duplicate and 1 exception end as "3 uploaded, 1
    /// already uploaded and 1 failed".
    /// </summary>
    private async Task UploadFilesAsync(IReadOnlyList<ScannedTachographFile> filesToUpload)
    {
        if (_selectedCompany is null || filesToUpload.Count == 0)
        {
            NextStepText.Text = "There are no ready or failed files to upload.";
            return;
        }

        SetWorking(true, "Preparing secure upload…");
        _uploading = true;
        var uploaded = 0;
        var duplicates = 0;
        var failures = 0;
        var current = 0;

        foreach (var file in filesToUpload)
        {
            current++;
            try
            {
                file.UploadStatus = "Uploading";
                NextStepText.Text = $"Uploading {current} of {filesToUpload.Count}: {file.FileName}";

                var result = await _api.UploadAsync(file, _selectedCompany);
                // Compared by exact string; any other wording from the API is treated as a new
                // upload.
                if (result == "Already uploaded")
                {
                    duplicates++;
                    file.UploadStatus = "Already uploaded";
                    await TryRecordUploadOutcomeAsync(file, "Already uploaded", "The original file was already uploaded for this company.");
                }
                else
                {
                    uploaded++;
                    file.UploadStatus = "Uploaded";
                    await TryRecordUploadOutcomeAsync(file, "Uploaded", "Uploaded and queued for automatic processing.");
                }
            }
            catch (Exception ex)
            {
                failures++;
                // The shortened message goes in the list column; the full message is kept in the
                // history detail.
                file.UploadStatus = $"Failed: {ShortError(ex.Message)}";
                await TryRecordUploadOutcomeAsync(file, "Failed", ex.Message);
            }

            UpdateFileSummary();
        }

        NextStepText.Text = failures == 0
            ? $"Upload complete: {uploaded} uploaded and processing; {duplicates} already uploaded."
            : $"Upload finished: {uploaded} uploaded, {duplicates} already uploaded and {failures} failed. Use ‘Retry failed’.";
        _uploading = false;
        SetWorking(false);
        if (_rescanAfterUpload)
        {
            _rescanAfterUpload = false;
            await ScanSelectedFolderAsync(automaticScan: true);
        }
    }

    private static string ShortError(string value)
    {
        // Example: an 80-character message becomes its first 57 characters plus "…" (58
        // characters), while a 60-character message stays unchanged.
        return value.Length <= 60 ? value : value[..57] + "…";
    }

    private async Task TryRecordUploadOutcomeAsync(ScannedTachographFile file, string result, string detail)
    {
        try
        {
            // Without a selected company there is no owner to record, so nothing is logged.
            if (_selectedCompany is null) return;
            var item = new UploadHistoryItem
            {
                OccurredAtUtc = DateTime.UtcNow,
                CompanyId = _selectedCompany.CompanyId,
                CompanyName = _selectedCompany.Name,
                FileName = file.FileName,
                Result = result,
                Detail = detail
            };
            // The item is written to the store before it is shown, so the visible list only holds
            // entries that were saved.
            await _historyStore.AddAsync(item);
            // New items go to the top, matching the newest-first order of `RefreshHistoryAsync`,
            // and the list is trimmed to the same 500-item cap.
            _history.Insert(0, item);
            while (_history.Count > UploadHistoryStore.MaximumEntries) _history.RemoveAt(_history.Count - 1);
        }
        catch (Exception)
        {
            // A local audit-log problem must never interrupt or hide the server upload outcome.
        }
    }

    private async Task RefreshHistoryAsync()
    {
        var items = await _historyStore.ReadAsync();
        _history.Clear();
        // Sorts newest first and shows at most 500 items, whatever the store holds.
        foreach (var item in items.OrderByDescending(item => item.OccurredAtUtc).Take(UploadHistoryStore.MaximumEntries)) _history.Add(item);
    }

    /// <summary>
    /// Counts are rebuilt from every status on each call; "Ready" and "Uploading" are not counted
    /// separately. Example: 10 files with 3 uploaded, 1 duplicate and 2 failed gives "10 files · 3
    /// uploaded · 1 already uploaded · 2 failed".
    /// </summary>
    private void UpdateFileSummary()
    {
        var uploaded = _files.Count(file => file.UploadStatus == "Uploaded");
        var alreadyUploaded = _files.Count(file => file.UploadStatus == "Already uploaded");
        var failed = _files.Count(file => file.UploadStatus.StartsWith("Failed:", StringComparison.Ordinal));
        FileCountText.Text = $"{_files.Count} files · {uploaded} uploaded · {alreadyUploaded} already uploaded · {failed} failed";
        RetryFailedButton.IsEnabled = _selectedCompany is not null && failed > 0;
    }

    /// <summary>
    /// Driver hours and history are not affected. A blank message leaves the current guidance text,
    /// so `SetWorking(false)` keeps whatever result was last shown.
    /// </summary>
    private void SetWorking(bool isWorking, string? message = null)
    {
        SignInButton.IsEnabled = !isWorking;
        ChooseFolderButton.IsEnabled = !isWorking && _selectedCompany is not null;
        ScanButton.IsEnabled = !isWorking && _selectedCompany is not null;
        UploadAllButton.IsEnabled = !isWorking && _selectedCompany is not null && _files.Count > 0;
        RetryFailedButton.IsEnabled = !isWorking && _selectedCompany is not null && _files.Any(file => file.UploadStatus.StartsWith("Failed:", StringComparison.Ordinal));
        SignOutButton.IsEnabled = !isWorking;
        if (!string.IsNullOrWhiteSpace(message)) NextStepText.Text = message;
    }

    protected override void OnClosed(EventArgs e)
    {
        // The monitor is stopped first so it raises no more rescans, then the API client is
        // released.
        _folderMonitor?.Dispose();
        _api.Dispose();
        base.OnClosed(e);
    }
}
