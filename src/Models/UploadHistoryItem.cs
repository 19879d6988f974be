/*
 * One upload attempt in the local history file: when, for which company, which file and how it
 * ended.
 */
namespace SyneRen.DownloadAssistant.Models;

public sealed class UploadHistoryItem
{
    public DateTime OccurredAtUtc { get; set; }
    public int CompanyId { get; set; }
    public string CompanyName { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
}
