using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace TVChannelStudio.App.Models;

public sealed class Channel : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private string _status = "Stopped";
    private string _currentVideo = "No active video";
    private string _remainingTime = "00:00:00";
    private bool _confidenceMonitorEnabled;

    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get => _name; set => Set(ref _name, value); }
    public string OutputUrl { get; set; } = string.Empty;
    public int NetworkPort { get; set; }
    public EncoderSettings Encoder { get; set; } = new();
    public List<TranscodingProfile> TranscodingProfiles { get; set; } = [];
    public Guid? ActiveTranscodingProfileId { get; set; }
    public OverlayPreset Overlay { get; set; } = new();
    public List<OverlayPreset> OverlayPresets { get; set; } = [];
    public AudioControlSettings AudioControl { get; set; } = new();
    public MovieAutomationSettings MovieAutomation { get; set; } = new();
    public ObservableCollection<PlaylistItem> Playlist { get; set; } = [];
    public List<ScheduleItem> Schedule { get; set; } = [];
    public bool LoopPlaylist { get; set; } = true;
    public bool AutoRestart { get; set; } = true;
    public bool EmergencyFallbackEnabled { get; set; }
    public string EmergencyFallbackPath { get; set; } = string.Empty;
    public DateTime? PlannedStart { get; set; }
    public DateTime PlaylistStartDateTime { get; set; }
    public bool ConfidenceMonitorEnabled { get => _confidenceMonitorEnabled; set => Set(ref _confidenceMonitorEnabled, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string CurrentVideo { get => _currentVideo; set => Set(ref _currentVideo, value); }
    public string RemainingTime { get => _remainingTime; set => Set(ref _remainingTime, value); }

    [JsonIgnore]
    public TranscodingProfile? ActiveProfile => TranscodingProfiles.FirstOrDefault(profile => profile.Id == ActiveTranscodingProfileId);

    [JsonIgnore]
    public string ResolutionText => $"{Encoder.Width}x{Encoder.Height} @ {Encoder.FramesPerSecond} fps";

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gives a channel without profiles one built from its encoder settings, and points a missing
    /// or unknown active id at the first profile.
    /// </summary>
    public void EnsureTranscodingProfiles()
    {
        TranscodingProfiles ??= [];
        if (TranscodingProfiles.Count == 0)
        {
            TranscodingProfiles.Add(TranscodingProfile.FromEncoder(Encoder ??= new(), "Default NVENC"));
        }

        if (ActiveProfile is null)
        {
            ActiveTranscodingProfileId = TranscodingProfiles[0].Id;
        }
    }

    /// <summary>
    /// Copies the active profile into the encoder settings that the playout engine reads.
    /// </summary>
    public void ApplyActiveProfile()
    {
        EnsureTranscodingProfiles();
        var profile = ActiveProfile!;
        Encoder.EncoderMode = profile.EncoderMode;
        Encoder.VideoCodec = profile.VideoCodec;
        Encoder.Preset = profile.Preset;
        Encoder.Width = profile.Width;
        Encoder.Height = profile.Height;
        Encoder.FramesPerSecond = profile.FramesPerSecond;
        Encoder.VideoBitrateKbps = profile.VideoBitrateKbps;
        Encoder.GopSize = profile.GopSize;
        Encoder.PixelFormat = profile.PixelFormat;
        Encoder.AudioCodec = profile.AudioCodec;
        Encoder.AudioSampleRate = profile.AudioSampleRate;
        Encoder.AudioChannels = profile.AudioChannels;
        Encoder.AudioBitrateKbps = profile.AudioBitrateKbps;
        Encoder.GpuIndex = profile.GpuIndex;
        Encoder.ExtraVideoParameters = profile.ExtraVideoParameters;
        OnPropertyChanged(nameof(ResolutionText));
    }

    public void EnsureMovieAutomation() => MovieAutomation ??= new MovieAutomationSettings();

    /// <summary>
    /// Files saved by older versions can lack whole sections; each one gets its default.
    /// </summary>
    public void NormalizeLegacyData()
    {
        Encoder ??= new EncoderSettings();
        Overlay ??= new OverlayPreset();
        OverlayPresets ??= [];
        AudioControl ??= new AudioControlSettings();
        Playlist ??= [];
        Schedule ??= [];
        OutputUrl ??= string.Empty;
        EmergencyFallbackPath ??= string.Empty;
        EnsureMovieAutomation();
        EnsureTranscodingProfiles();
    }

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
