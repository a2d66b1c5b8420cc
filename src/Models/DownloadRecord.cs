/*
 * One download as DownloadService keeps it and the downloads page shows it. DownloadService
 * changes a record while it is on screen, so every change raises PropertyChanged, and a change of
 * Status or FilePath also raises it for IsActive and CanOpenFile, which derive from them.
 */
using System.ComponentModel;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace JalviNex.Models;

public sealed class DownloadRecord : INotifyPropertyChanged
{
    private string _filePath = string.Empty;
    private DownloadStatus _status;
    private string _stateText = string.Empty;
    private long _bytesReceived;
    private long _totalBytes;
    private DateTime? _completedAt;
    private bool _canPause;
    private bool _canResume;

    public event PropertyChangedEventHandler? PropertyChanged;

    public long Id { get; init; }
    public string FileName { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public BrowserEngineKind Engine { get; init; }
    public DateTime StartedAt { get; init; }

    /// <summary>
    /// The WebView2 operation behind a Chromium download of this run; null for IE handoffs and for
    /// records loaded from the table.
    /// </summary>
    public CoreWebView2DownloadOperation? Operation { get; init; }

    public string FilePath
    {
        get => _filePath;
        set => Set(ref _filePath, value, nameof(FilePath), nameof(CanOpenFile));
    }

    public DownloadStatus Status
    {
        get => _status;
        set => Set(ref _status, value, nameof(Status), nameof(IsActive), nameof(CanOpenFile));
    }

    public string StateText
    {
        get => _stateText;
        set => Set(ref _stateText, value, nameof(StateText));
    }

    public long BytesReceived
    {
        get => _bytesReceived;
        set => Set(ref _bytesReceived, value, nameof(BytesReceived));
    }

    public long TotalBytes
    {
        get => _totalBytes;
        set => Set(ref _totalBytes, value, nameof(TotalBytes));
    }

    public DateTime? CompletedAt
    {
        get => _completedAt;
        set => Set(ref _completedAt, value, nameof(CompletedAt));
    }

    public bool CanPause
    {
        get => _canPause;
        set => Set(ref _canPause, value, nameof(CanPause));
    }

    public bool CanResume
    {
        get => _canResume;
        set => Set(ref _canResume, value, nameof(CanResume));
    }

    /// <summary>
    /// In progress or paused: such records are kept when the list is cleared.
    /// </summary>
    public bool IsActive => Status is DownloadStatus.InProgress or DownloadStatus.Paused;

    public bool CanOpenFile => Status == DownloadStatus.Completed && File.Exists(FilePath);

    /// <summary>
    /// Raises PropertyChanged for each name given, the changed property first.
    /// </summary>
    private void Set<T>(ref T field, T value, params string[] names)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        foreach (var name in names)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
