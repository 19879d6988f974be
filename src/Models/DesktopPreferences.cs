/*
 * Remembered choices: the last selected company and the last folder used.
 */
namespace SyneRen.DownloadAssistant.Models;

public sealed class DesktopPreferences
{
    public int? LastCompanyId { get; set; }
    public string LastFolderPath { get; set; } = string.Empty;
}
