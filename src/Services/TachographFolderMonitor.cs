/*
 * Watches one folder path, which may sit on a removable download device, and raises events when it
 * appears and when .ddd files beneath it change. A five-second timer polls for the folder,
 * creating a recursive FileSystemWatcher while it exists and disposing it once it vanishes.
 * Watcher events are collapsed through a one-shot timer into a single DddFilesChanged. Timer
 * callbacks run on the thread pool, _sync guards the shared watcher, flag and debounce timer, and
 * nothing is raised until Start is called.
 */
namespace SyneRen.DownloadAssistant.Services;

using System.IO;

public sealed class TachographFolderMonitor : IDisposable
{
    private readonly string _folderPath;
    private FileSystemWatcher? _watcher;
    private Timer? _availabilityTimer;
    private Timer? _changeDebounceTimer;
    /// <summary>
    /// Holds the previous poll's result so FolderAvailable fires only on a change from unavailable
    /// to available.
    /// </summary>
    private bool _wasAvailable;
    /// <summary>
    /// Set by Dispose and cleared by Start, so a poll or watcher event that runs after Dispose
    /// creates no new watcher or timer.
    /// </summary>
    private bool _disposed;
    private readonly object _sync = new();

    public event EventHandler? FolderAvailable;
    public event EventHandler? DddFilesChanged;

    public TachographFolderMonitor(string folderPath)
    {
        _folderPath = folderPath;
    }

    public void Start()
    {
        lock (_sync) _disposed = false;
        // The first check runs immediately, so a folder already present raises FolderAvailable
        // right after Start.
        _availabilityTimer = new Timer(_ => CheckAvailability(), null, TimeSpan.Zero, TimeSpan.FromSeconds(5));
    }

    private void CheckAvailability()
    {
        try
        {
            lock (_sync)
            {
                if (_disposed) return;
                var isAvailable = Directory.Exists(_folderPath);
                if (isAvailable && _watcher == null)
                {
                    _watcher = new FileSystemWatcher(_folderPath, "*.ddd")
                    {
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = true
                    };
                    
                    _watcher.Created += OnFileChanged;
                    _watcher.Changed += OnFileChanged;
                    _watcher.Deleted += OnFileChanged;
                    _watcher.Renamed += OnFileRenamed;
                }
                else if (!isAvailable && _watcher != null)
                {
                    _watcher.Dispose();
                    _watcher = null;
                }

                // FolderAvailable handlers run on a timer thread while _sync is held.
                if (isAvailable && !_wasAvailable)
                {
                    FolderAvailable?.Invoke(this, EventArgs.Empty);
                }
                _wasAvailable = isAvailable;
            }
        }
        catch (IOException)
        {
            // Ignore transient IO errors (like USB unplugged while scanning)
        }
        catch (UnauthorizedAccessException)
        {
            // Ignore permission errors
        }
        catch (ArgumentException)
        {
            // The folder vanished between the check and the watcher; the next poll sees it gone.
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        ScheduleChangeNotification();
    }

    private void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        ScheduleChangeNotification();
    }

    private void ScheduleChangeNotification()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Debounce rapid file change events.
            _changeDebounceTimer ??= new Timer(_ =>
            {
                DddFilesChanged?.Invoke(this, EventArgs.Empty);
            });
            // Each event moves the one-shot deadline to one second from now: events at 0, 0.4 and
            // 0.9 s give one notification near 1.9 s.
            _changeDebounceTimer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// The references are nulled under the lock, so a later Start creates a new polling timer and
    /// watcher.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _watcher?.Dispose();
            _availabilityTimer?.Dispose();
            _changeDebounceTimer?.Dispose();
            _watcher = null;
            _availabilityTimer = null;
            _changeDebounceTimer = null;
        }
    }
}
