/*
 * Shared set-up for the tests: runs the program's App on Avalonia's headless platform, starts the
 * stand-in server once for the whole assembly from its built output, gives each test its own
 * user data folder, and drives the windows as a user does.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using SyneRen.DownloadAssistant;
using SyneRen.DownloadAssistant.Models;
using SyneRen.DownloadAssistant.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApplication))]
[assembly: AssemblyFixture(typeof(StandInServer))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyneRen.DownloadAssistant.Tests;

public static class TestApplication
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// The stand-in server, started from its built output and stopped after the last test.
/// </summary>
public sealed class StandInServer : IAsyncLifetime
{
    private Process? _process;

    public async ValueTask InitializeAsync()
    {
        var output = new DirectoryInfo(AppContext.BaseDirectory);
        var root = output;
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "ApiServer"))) root = root.Parent!;
        var serverFolder = Path.Combine(root.FullName, "stubs", "ApiServer", "bin", output.Parent!.Name, output.Name);
        var start = new ProcessStartInfo("dotnet", Path.Combine(serverFolder, "ApiServer.dll")) { WorkingDirectory = serverFolder };
        start.Environment["Logging__LogLevel__Default"] = "Warning";
        _process = Process.Start(start)!;

        using var client = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var response = await client.GetAsync("https://localhost:5443/desktop/update-manifest.json");
                if (response.IsSuccessStatusCode) return;
            }
            catch (HttpRequestException) when (attempt < 150 && !_process.HasExited)
            {
            }
            await Task.Delay(200);
        }
    }

    public ValueTask DisposeAsync()
    {
        _process?.Kill(entireProcessTree: true);
        _process?.Dispose();
        return ValueTask.CompletedTask;
    }
}

public static class Ui
{
    public const string Manager = "manager@example.com";
    public const string NoAccessUser = "noaccess@example.com";
    public const string Password = "Tacho-2026";

    /// <summary>
    /// Points the per-user data folder at a fresh temporary folder and returns it.
    /// </summary>
    public static string NewUserData()
    {
        var folder = Directory.CreateTempSubdirectory("syneren-user-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        return folder;
    }

    public static string PreferencesPath(string userData) =>
        Path.Combine(userData, "SyneRen", "DownloadAssistant", "preferences.json");

    public static async Task RememberAsync(string userData, int? companyId, string folder)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath(userData))!);
        await File.WriteAllTextAsync(PreferencesPath(userData),
            $$"""{"LastCompanyId": {{companyId?.ToString() ?? "null"}}, "LastFolderPath": "{{folder}}"}""");
    }

    /// <summary>
    /// Reads a file that the program may be writing at that moment; empty while it is busy.
    /// </summary>
    public static string ReadWhenFree(string path)
    {
        try
        {
            return File.ReadAllText(path);
        }
        catch (IOException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Writes a .ddd file with content of its own, so the server never sees it as a repeat.
    /// </summary>
    public static string WriteDdd(string folder, string name, DateTime? modified = null)
    {
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, Guid.NewGuid().ToByteArray());
        if (modified is not null) File.SetLastWriteTime(path, modified.Value);
        return path;
    }

    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"Waited in vain for {what}.");
            await Task.Delay(25);
        }
    }

    public static T Find<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException($"No control named {name}.");

    public static string Text(this Window window, string name) => window.Find<TextBlock>(name).Text ?? string.Empty;

    /// <summary>
    /// Clicks a button once it can be clicked, as a user would.
    /// </summary>
    public static async Task Click(Button button)
    {
        await Until(() => button.IsEffectivelyEnabled && button.IsEffectivelyVisible, $"{button.Name ?? button.Content} to be clickable");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    public static Task Click(this Window window, string name) => Click(window.Find<Button>(name));

    public static void Type(this Window window, string name, string text) => window.Find<TextBox>(name).Text = text;

    public static IReadOnlyList<T> Items<T>(this Window window, string name) =>
        window.Find<ItemsControl>(name).Items.OfType<T>().ToList();

    public static IReadOnlyList<ScannedTachographFile> Files(this Window window) => window.Items<ScannedTachographFile>("FilesList");

    public static IReadOnlyList<TextBlock> Texts(this Control control)
    {
        control.UpdateLayout();
        return control.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).ToList();
    }

    public static async Task<MainWindow> OpenMainWindowAsync()
    {
        var window = new MainWindow();
        window.Show();
        await Until(() => window.Find<Button>("UpdateButton").IsVisible, "the start-up checks to finish");
        return window;
    }

    /// <summary>
    /// Opens the main window, signs in as the manager and waits for the company card.
    /// </summary>
    public static async Task<MainWindow> SignedInAsync()
    {
        var window = await OpenMainWindowAsync();
        window.Type("EmailTextBox", Manager);
        window.Type("PasswordTextBox", Password);
        await window.Click("SignInButton");
        await Until(() => window.Find<Border>("CompanyCard").IsVisible, "the company card");
        return window;
    }

    public static void Pick(this Window window, string comboName, Func<object?, bool> match)
    {
        var combo = window.Find<ComboBox>(comboName);
        combo.SelectedItem = combo.Items.First(match);
    }

    /// <summary>
    /// Tracks the windows that the program opens by itself.
    /// </summary>
    public static List<Window> TrackOpenedWindows()
    {
        var opened = new List<Window>();
        Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => opened.Add((Window)sender!));
        return opened;
    }
}
