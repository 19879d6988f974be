/*
 * A newer desktop release offered by the update manifest.
 */
namespace SyneRen.DownloadAssistant.Models;

public sealed class DesktopUpdateInfo
{
    public string Version { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string DownloadUrl { get; init; } = string.Empty;
}
