/*
 * Collects every .ddd file below a folder on a background thread and returns them newest first.
 * FindAsync walks the tree depth-first with an explicit stack instead of recursion and skips any
 * folder it cannot read.
 */
using System.IO;
using SyneRen.DownloadAssistant.Models;

namespace SyneRen.DownloadAssistant.Services;

public sealed class TachographFileScanner
{
    public Task<IReadOnlyList<ScannedTachographFile>> FindAsync(
        string folderPath,
        CancellationToken cancellationToken = default)
    {
        // A token cancelled before the work starts cancels the task; during the walk, cancellation
        // is checked once per folder.
        return Task.Run<IReadOnlyList<ScannedTachographFile>>(() =>
        {
            if (!Directory.Exists(folderPath))
            {
                throw new DirectoryNotFoundException("The selected folder or download device is no longer available.");
            }

            var files = new List<ScannedTachographFile>();
            var pending = new Stack<string>();
            pending.Push(folderPath);

            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var currentFolder = pending.Pop();

                try
                {
                    // Child folders are pushed before files are listed, so a folder whose file
                    // listing fails still has its subfolders visited.
                    foreach (var childFolder in Directory.EnumerateDirectories(currentFolder))
                    {
                        pending.Push(childFolder);
                    }

                    // Only this folder is matched against the .ddd pattern here; deeper folders
                    // come from the stack.
                    foreach (var path in Directory.EnumerateFiles(currentFolder, "*.ddd", SearchOption.TopDirectoryOnly))
                    {
                        var info = new FileInfo(path);
                        files.Add(new ScannedTachographFile(
                            info.Name,
                            info.FullName,
                            info.DirectoryName ?? folderPath,
                            info.LastWriteTime,
                            info.Length));
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    // Individual protected folders are skipped.
                }
                catch (IOException)
                {
                }
            }

            // Sorted by local last-write time so the most recent download comes first; an empty or
            // fully unreadable tree yields an empty list.
            return files
                .OrderByDescending(file => file.ModifiedLocal)
                .ToList();
        }, cancellationToken);
    }
}
