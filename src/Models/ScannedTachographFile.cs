/*
 * One .ddd file found by the scanner, with the upload status that the file list shows. The status
 * changes while the list is on screen, so it raises PropertyChanged.
 */
using System.ComponentModel;

namespace SyneRen.DownloadAssistant.Models;

public sealed class ScannedTachographFile(
    string fileName,
    string fullPath,
    string folderPath,
    DateTime modifiedLocal,
    long sizeBytes) : INotifyPropertyChanged
{
    private string _uploadStatus = "Ready";

    public event PropertyChangedEventHandler? PropertyChanged;

    public string FileName { get; } = fileName;
    public string FullPath { get; } = fullPath;
    public string FolderPath { get; } = folderPath;
    public DateTime ModifiedLocal { get; } = modifiedLocal;
    public long SizeBytes { get; } = sizeBytes;

    /// <summary>
    /// Whole bytes below one kilobyte, then kilobytes or megabytes with one decimal place.
    /// </summary>
    public string SizeText => SizeBytes switch
    {
        < 1024 => $"{SizeBytes} B",
        < 1024 * 1024 => $"{SizeBytes / 1024.0:0.0} KB",
        _ => $"{SizeBytes / (1024.0 * 1024.0):0.0} MB"
    };

    /// <summary>
    /// "Ready" when scanned, then "Uploading", "Uploaded", "Already uploaded" or "Failed: …".
    /// </summary>
    public string UploadStatus
    {
        get => _uploadStatus;
        set
        {
            if (_uploadStatus == value) return;
            _uploadStatus = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UploadStatus)));
        }
    }
}
