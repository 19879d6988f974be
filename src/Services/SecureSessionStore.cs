/*
 * Keeps one refresh token between runs in the platform's protected storage. On Windows the token
 * is encrypted with DPAPI for the current user plus a fixed entropy and written to session.bin
 * under local app data; on macOS it is a generic Keychain password handled through the security
 * command-line tool. Other platforms neither store nor return a token. Reads turn failures into
 * null, while a failed macOS save throws.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SyneRen.DownloadAssistant.Services;

public sealed class SecureSessionStore
{
    private const string MacServiceName = "co.syneren.download-assistant";
    private const string MacAccountName = "syneren-refresh-token";
    /// <summary>
    /// The same entropy must be given to Protect and Unprotect; a different value makes existing
    /// session files fail to decrypt, and ReadWindowsToken then deletes them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SyneRen.DownloadAssistant.v1");

    public async Task<string?> ReadAsync(CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
        {
            return ReadWindowsToken();
        }

        if (OperatingSystem.IsMacOS())
        {
            // The -w flag prints only the password; a missing item exits non-zero and so gives
            // null.
            return await RunMacKeychainAsync(new[] { "find-generic-password", "-s", MacServiceName, "-a", MacAccountName, "-w" }, cancellationToken);
        }

        return null;
    }

    public async Task SaveAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        // Blank tokens are ignored, leaving any stored session in place.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            SaveWindowsToken(refreshToken);
        }
        else if (OperatingSystem.IsMacOS())
        {
            // -U updates an existing item for this service and account instead of failing on a
            // duplicate. A bare -w at the end makes the tool ask for the password and its retype,
            // which are written to standard input, so the token never shows in the process list.
            var result = await RunMacKeychainAsync(new[]
            {
                "add-generic-password",
                "-U",
                "-s",
                MacServiceName,
                "-a",
                MacAccountName,
                "-w"
            }, cancellationToken, $"{refreshToken}\n{refreshToken}\n");

            if (result is null)
            {
                throw new InvalidOperationException("The macOS Keychain could not save your secure session.");
            }
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        if (OperatingSystem.IsWindows())
        {
            var path = WindowsTokenPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            // The Keychain result is ignored, so clearing when nothing is stored does not fail.
            await RunMacKeychainAsync(new[]
            {
                "delete-generic-password",
                "-s",
                MacServiceName,
                "-a",
                MacAccountName
            }, cancellationToken);
        }
    }

    private static string? ReadWindowsToken()
    {
        var path = WindowsTokenPath();
        if (!File.Exists(path)) return null;

        try
        {
            var encrypted = File.ReadAllBytes(path);
            var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain).Trim();
        }
        catch (CryptographicException)
        {
            // Data that cannot be decrypted, such as a file written by another Windows user, is
            // deleted so later reads find no session.
            File.Delete(path);
            return null;
        }
    }

    private static void SaveWindowsToken(string refreshToken)
    {
        var path = WindowsTokenPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var plainBytes = Encoding.UTF8.GetBytes(refreshToken);
        var encrypted = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(path, encrypted);
    }

    private static string WindowsTokenPath()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "SyneRen", "DownloadAssistant", "session.bin");
    }

    private static async Task<string?> RunMacKeychainAsync(IEnumerable<string> arguments, CancellationToken cancellationToken, string? standardInput = null)
    {
        try
        {
            var startInfo = new ProcessStartInfo("/usr/bin/security")
            {
                RedirectStandardInput = standardInput is not null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            foreach (var argument in arguments)
            {
                // ArgumentList passes each value as a separate argument, so a value with spaces or
                // quotes reaches the tool unchanged.
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo);
            if (process is null) return null;
            if (standardInput is not null)
            {
                await process.StandardInput.WriteAsync(standardInput.AsMemory(), cancellationToken);
                process.StandardInput.Close();
            }

            // Standard output is drained before waiting for exit, so a full pipe cannot stall the
            // child process.
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            // Success depends on the exit code alone; trimming removes surrounding whitespace such
            // as a trailing newline.
            return process.ExitCode == 0 ? output.Trim() : null;
        }
        catch (Exception) when (OperatingSystem.IsMacOS())
        {
            // On macOS any failure, including a missing tool or cancellation, becomes null, which
            // SaveAsync turns into an exception.
            return null;
        }
    }
}
