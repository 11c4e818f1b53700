using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TVChannelStudio.App.Models;

public sealed class PlaylistItem : INotifyPropertyChanged
{
    private string _filePath = string.Empty;
    private TimeSpan _duration;
    private int _order;
    private string _progressText = string.Empty;
    private string _mediaInfo = string.Empty;
    private string _scheduledStart = string.Empty;
    private string _scheduledFinish = string.Empty;
    private string _validationStatus = string.Empty;
    private string _validationDetail = string.Empty;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string FilePath { get => _filePath; set { Set(ref _filePath, value); OnPropertyChanged(nameof(FileName)); } }
    public TimeSpan Duration { get => _duration; set => Set(ref _duration, value); }
    public TimeSpan TrimStart { get; set; }
    public TimeSpan TrimEnd { get; set; }
    public int Order { get => _order; set => Set(ref _order, value); }
    public bool HasAudio { get; set; }
    public bool HasVideo { get; set; }
    public string AudioCodec { get; set; } = string.Empty;
    public string VideoCodec { get; set; } = string.Empty;
    public string ProgressText { get => _progressText; set => Set(ref _progressText, value); }
    public string MediaInfo { get => _mediaInfo; set => Set(ref _mediaInfo, value); }
    public string ScheduledStart { get => _scheduledStart; set => Set(ref _scheduledStart, value); }
    public string ScheduledFinish { get => _scheduledFinish; set => Set(ref _scheduledFinish, value); }

    public string ValidationStatus
    {
        get => _validationStatus;
        set { Set(ref _validationStatus, value); OnPropertyChanged(nameof(HasMediaError)); }
    }

    public string ValidationDetail { get => _validationDetail; set => Set(ref _validationDetail, value); }

    [JsonIgnore]
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    /// Set by the media check for a missing, unreadable or unplayable file.
    /// </summary>
    [JsonIgnore]
    public bool HasMediaError => ValidationStatus is "MISSING" or "INVALID" or "ERROR";

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
