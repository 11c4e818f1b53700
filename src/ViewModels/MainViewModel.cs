/*
 * Holds the channel list shown by the main window and keeps it in step with ChannelStorageService.
 * Adding or deleting a channel saves the whole list. Refresh raises the change notifications for
 * the summary values: ActiveChannels is computed, and the three status text properties raise
 * nothing when they are set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.ViewModels;

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly ChannelStorageService _storage = new();
    public ObservableCollection<Channel> Channels { get; } = [];
    private Channel? _selectedChannel;
    public Channel? SelectedChannel
    {
        get => _selectedChannel;
        // Also raises SelectedPlaylistItem, so bindings that depend on the current channel read it
        // again. The playlist item itself is not cleared.
        set { _selectedChannel = value; OnPropertyChanged(); OnPropertyChanged(nameof(SelectedPlaylistItem)); }
    }
    private PlaylistItem? _selectedPlaylistItem;
    public PlaylistItem? SelectedPlaylistItem
    {
        get => _selectedPlaylistItem;
        set { _selectedPlaylistItem = value; OnPropertyChanged(); }
    }
    /// <summary>
    /// Any status starting with "Running", in any case, is counted. Every channel loaded at startup
    /// begins as Stopped.
    /// </summary>
    public int ActiveChannels => Channels.Count(channel => channel.Status.StartsWith("Running", System.StringComparison.OrdinalIgnoreCase));
    public string GpuUsageText { get; set; } = "0%";
    public string NvencStatus { get; set; } = "Waiting for detection";
    public string SystemStatus { get; set; } = "Ready";

    public event PropertyChangedEventHandler? PropertyChanged;

    public async Task InitializeAsync()
    {
        foreach (var channel in await _storage.LoadAsync())
        {
            channel.NormalizeLegacyData();
            // The saved status can say Running.
            // Clearing it avoids phantom "Running" rows after reboot and keeps the channel editable immediately.
            channel.Status = "Stopped";
            Channels.Add(channel);
        }
        // Prefers the first channel that has a playlist, then the first channel of any kind, then
        // null if the list is empty.
        SelectedChannel = Channels.FirstOrDefault(channel => channel.Playlist.Count > 0) ?? Channels.FirstOrDefault();
        Refresh();
    }

    public async Task AddChannelAsync(Channel channel)
    {

        Channels.Add(channel);
        SelectedChannel = channel;
        Refresh();
        await SaveAsync();
    }

    public async Task DeleteSelectedAsync()
    {
        if (SelectedChannel is null)
        {
            return;
        }

        Channels.Remove(SelectedChannel);
        // Selection moves to the first remaining channel, or to null once the last channel is
        // gone.
        SelectedChannel = Channels.FirstOrDefault();
        Refresh();
        await SaveAsync();
    }

    public Task SaveAsync() => _storage.SaveAsync(Channels);

    public void Refresh()
    {
        OnPropertyChanged(nameof(ActiveChannels));
        OnPropertyChanged(nameof(Channels));
        OnPropertyChanged(nameof(GpuUsageText));
        OnPropertyChanged(nameof(NvencStatus));
        OnPropertyChanged(nameof(SystemStatus));
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
