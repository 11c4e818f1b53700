/*
 * Runs the window's channel editing, GPU status card, playlist commands and preview launching.
 * Channel edits go through a JSON-cloned draft in a modal editor, and accepted values are copied
 * field by field onto the live channel. Playlist commands change the selected channel's Playlist
 * in place. They then call Renumber, RecalculateSchedule and _viewModel.SaveAsync, and finish by
 * restoring the grid selection or refreshing the summary. An off-air channel is previewed in one
 * PreviewPlayerWindow per channel Id. An on-air channel is previewed in an external ffplay
 * process. Both are tracked in dictionaries keyed by channel Id, and each entry is removed when
 * its window closes or its process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Threading;
using System.Text;
using TVChannelStudio.App.Services;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.ViewModels;
using TVChannelStudio.App.Views;
using System.Collections.Generic;

namespace TVChannelStudio.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Exceptions are handled inside the method because it is async void and callers cannot observe
    /// them. When openLogo is true, the editor opens on its logo tab.
    /// </summary>
    private async void EditSelectedChannel(bool openLogo = false)
    {
        var c = _viewModel.SelectedChannel;
        if (c is null) return;
        try
        {
        // The JSON round trip gives the editor a detached copy, so cancelling the dialog leaves
        // the live channel untouched.
        var draft = System.Text.Json.JsonSerializer.Deserialize<Channel>(System.Text.Json.JsonSerializer.Serialize(c))!;
        // The automation and schedule callbacks capture the live channel c, not the draft.
        var window = new ChannelEditorWindow(draft)
        {
            Owner = this,
            OpenAutomation = owner => OpenChannelAutomation(c, owner),
            OpenSchedule = owner => OpenChannelSchedule(c, owner)
        };
        if (openLogo) window.OpenLogoTab();
        // ShowDialog returns true only when the dialog is accepted; false or null leaves without
        // saving.
        if (window.ShowDialog() != true) return;
        // The port check skips the channel's own Id, so keeping the current port passes. A
        // conflict is thrown into the catch below before any field is copied, so the channel keeps
        // its old values.
        if (_viewModel.Channels.Any(other => other.Id != c.Id && other.NetworkPort == draft.NetworkPort))
            throw new InvalidOperationException($"Port {draft.NetworkPort} je vec dodeljen drugom kanalu.");
        // Only the properties assigned here carry over from the draft. Reference-typed values such
        // as profiles and presets become the draft's deserialized objects.
        c.Name = draft.Name;
        c.OutputUrl = draft.OutputUrl;
        c.NetworkPort = draft.NetworkPort;
        c.Encoder = draft.Encoder;
        c.TranscodingProfiles = draft.TranscodingProfiles;
        c.ActiveTranscodingProfileId = draft.ActiveTranscodingProfileId;
        c.Overlay = draft.Overlay;
        c.OverlayPresets = draft.OverlayPresets;
        c.AudioControl = draft.AudioControl;
        c.LoopPlaylist = draft.LoopPlaylist;
        c.AutoRestart = draft.AutoRestart;
        c.EmergencyFallbackEnabled = draft.EmergencyFallbackEnabled;
        c.EmergencyFallbackPath = draft.EmergencyFallbackPath;
        await SaveEdited();
        }
        catch (Exception ex)
        {
            // The log write is not awaited, so the message box appears without waiting for it.
            _ = _logs.WriteAsync(c.Name, $"EDITOR ERROR: {ex}");
            MessageBox.Show("The channel editor could not be opened.\n\n" + ex.Message,
                "Channel editor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// The channel is persisted before the port listeners are synced, so the listeners work from
    /// the saved ports; the view refreshes only after both steps.
    /// </summary>
    private async Task SaveEdited()
    {
        await _viewModel.SaveAsync();
        await SyncChannelPortListenersAsync();
        _viewModel.Refresh();
        RecalculateSchedule();
        RefreshWorkspaceLog();
        UpdateWorkspaceState();
    }
    private async Task RefreshGpuSummary()
    {
        // Only the first detected GPU is used, and status is null when none is found.
        var status = (await _gpuService.DetectAsync()).FirstOrDefault();
        // _manualClosing is checked after the await because the window may have started closing
        // while detection ran.
        if (_manualClosing) return;
        var channelStatus = _viewModel.SelectedChannel?.Status ?? string.Empty;
        // A selected channel whose status mentions INTEL or AMD (for example "Running AMD") forces
        // the Windows counter path even when a status was detected.
        var isIntelOrAmd = channelStatus.Contains("INTEL", StringComparison.OrdinalIgnoreCase) ||
                           channelStatus.Contains("AMD", StringComparison.OrdinalIgnoreCase);
        EncoderMetricLabel.Text = status is not null && !isIntelOrAmd ? "NVENC  " : "Enkoder  ";
        if (status is null || isIntelOrAmd)
        {
            // Read may return null. Item1 is GPU load and Item2 is encoder load, and a missing
            // value shows "—" with its bar at 0.
            var counters = _windowsGpu.Read();
            double? gpuUsage = counters?.Item1;
            double? encoderUsage = counters?.Item2;
            // The "0" format rounds to a whole number, so 37.6 displays as "38%".
            _viewModel.GpuUsageText = gpuUsage is { } gpu ? $"{gpu:0}%" : "—";
            _viewModel.NvencStatus = encoderUsage is { } enc ? $"{enc:0}%" : "—";
            GpuNameText.Text = "Windows GPU counters";
            GpuStatusCard.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(43, 57, 78));
            GpuUsageValueText.Text = _viewModel.GpuUsageText;
            NvencUsageValueText.Text = _viewModel.NvencStatus;
            GpuUsageBar.Value = gpuUsage ?? 0;
            NvencUsageBar.Value = encoderUsage ?? 0;
            GpuDetailsText.Text = "VRAM N/A  •  Temp N/A";
            _viewModel.Refresh();
            return;
        }

        // Here NvencStatus gets an "NVENC " prefix, while the value text next to the bar shows
        // only the percentage.
        _viewModel.GpuUsageText = $"{status.GpuUsagePercent:0}%";
        _viewModel.NvencStatus = $"NVENC {status.EncoderUsagePercent:0}%";
        GpuNameText.Text = status.Name;
        GpuStatusCard.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 66, 55));
        GpuUsageValueText.Text = $"{status.GpuUsagePercent:0}%";
        NvencUsageValueText.Text = $"{status.EncoderUsagePercent:0}%";
        GpuUsageBar.Value = status.GpuUsagePercent;
        NvencUsageBar.Value = status.EncoderUsagePercent;
        GpuDetailsText.Text = $"VRAM {status.MemoryUsedMb:0} / {status.MemoryTotalMb:0} MB  •  {status.TemperatureCelsius:0} °C";
        _viewModel.Refresh();
    }
    /// <summary>
    /// GetSelectedPlaylistItems returns items top to bottom, so a contiguous block moves as a unit.
    /// For A B C D with B and C selected, B moves first (B A C D), then C moves (B C A D). An item
    /// whose upper neighbour is selected stays in place, so a block already at the top does not
    /// move.
    /// </summary>
    private async void MovePlaylistUp_Click(object sender, RoutedEventArgs e)
    {
        var c = _viewModel.SelectedChannel; if (c is null) return;
        var selected = GetSelectedPlaylistItems(c);
        if (selected.Count == 0) return;
        var selectedSet = selected.ToHashSet();
        foreach (var item in selected)
        {
            var i = c.Playlist.IndexOf(item);
            if (i > 0 && !selectedSet.Contains(c.Playlist[i - 1])) c.Playlist.Move(i, i - 1);
        }
        // The selection is restored after saving because the moves can disturb the grid's
        // selection.
        Renumber(c);
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        RestorePlaylistSelection(selected);
        UpdatePlaylistSummary();
    }
    private async void ShufflePlaylist_Click(object sender, RoutedEventArgs e)
    {
        // _savingShuffle and the disabled button stop a second shuffle from starting while a save
        // is awaited.
        if (_savingShuffle) return;
        var c = _viewModel.SelectedChannel;
        // With fewer than two items no different order exists. Movie automation channels are
        // excluded.
        if (c is null || c.Playlist is null || c.Playlist.Count < 2 || IsConfiguredMovieAutomation(c)) return;
        var selected = GetSelectedPlaylistItems(c);
        var original = c.Playlist.ToArray();
        var shuffled = original.ToArray();
        // The shuffle repeats until the order differs element-wise from the original, so each
        // click visibly changes the playlist.
        do
        {
            Random.Shared.Shuffle(shuffled);
        }
        while (shuffled.SequenceEqual(original));
        _savingShuffle = true;
        ShufflePlaylistButton.IsEnabled = false;
        try
        {
            // The new order is applied with moves on the live collection, so each item keeps its
            // identity.
            ApplyPlaylistOrder(c, shuffled);
            RestorePlaylistSelection(selected);
            RecalculateSchedule();
            await _viewModel.SaveAsync();
        }
        catch (Exception ex)
        {
            // The rollback happens only if the playlist still holds exactly the shuffled order.
            // Selection and schedule are touched only if the grid still shows this channel.
            if (c.Playlist.SequenceEqual(shuffled))
                ApplyPlaylistOrder(c, original);
            if (ReferenceEquals(_viewModel.SelectedChannel, c))
            {
                RestorePlaylistSelection(selected);
                RecalculateSchedule();
            }
            MessageBox.Show(this, "Redosled nije mogao da se sačuva.\n" + ex.Message,
                "Promešaj plejlistu", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _savingShuffle = false;
            UpdateWorkspaceState();
            UpdatePlaylistSummary();
        }
    }

    /// <summary>
    /// Each slot in order is filled by moving the wanted item into it; earlier slots are already
    /// final. For A B C with order C A B, slot 0 moves C from index 2 (C A B), and slots 1 and 2
    /// already match. order must contain exactly the playlist's items.
    /// </summary>
    private static void ApplyPlaylistOrder(Channel channel, IReadOnlyList<PlaylistItem> order)
    {
        var playlist = channel.Playlist;
        for (var target = 0; target < order.Count; target++)
        {
            if (ReferenceEquals(playlist[target], order[target])) continue;
            playlist.Move(playlist.IndexOf(order[target]), target);
        }
        Renumber(channel);
    }
    private async void MovePlaylistDown_Click(object sender, RoutedEventArgs e)
    {
        var c = _viewModel.SelectedChannel; if (c is null) return;
        var selected = GetSelectedPlaylistItems(c);
        if (selected.Count == 0) return;
        var selectedSet = selected.ToHashSet();
        // This mirrors the move up by walking the selection bottom to top. For A B C D with B and
        // C selected, C moves first (A B D C), then B (A D B C).
        for (var selectedIndex = selected.Count - 1; selectedIndex >= 0; selectedIndex--)
        {
            var item = selected[selectedIndex];
            var i = c.Playlist.IndexOf(item);
            // The i >= 0 guard skips a fallback item that is not in the playlist.
            if (i >= 0 && i < c.Playlist.Count - 1 && !selectedSet.Contains(c.Playlist[i + 1])) c.Playlist.Move(i, i + 1);
        }
        Renumber(c);
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        RestorePlaylistSelection(selected);
        UpdatePlaylistSummary();
    }
    private void PreviewChannel_Click(object sender, RoutedEventArgs e)
    {
        Channel? c = _viewModel.SelectedChannel;
        if (!ValidatePreviewChannel(c)) return;
        OpenPreview(c!, null);
    }
    private void PreviewSelectedVideo_Click(object sender, RoutedEventArgs e)
    {
        Channel? c = _viewModel.SelectedChannel;
        if (!ValidatePreviewChannel(c)) return;
        // Unlike the channel preview, this passes the selected row as the starting item; null
        // means start from the beginning.
        OpenPreview(c!, _viewModel.SelectedPlaylistItem);
    }
    private bool ValidatePreviewChannel(Channel? channel)
    {
        if (channel is null)
        {
            MessageBox.Show("Select a channel first.", "Channel Preview", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // A movie automation channel can be previewed only while the engine runs it, and its
        // playlist is not checked.
        if (IsConfiguredMovieAutomation(channel))
        {
            if (!_engine.IsRunning(channel.Id))
            {
                MessageBox.Show("Start the Movie Automation channel first. Preview will then show the exact same live output sent to viewers.",
                    "Movie Automation Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            return true;
        }

        if (channel.Playlist.Count == 0)
        {
            MessageBox.Show("Add at least one video file in Playlist Manager first.", "Channel Preview", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        return true;
    }
    private void ExpandPreview_Click(object sender, RoutedEventArgs e)
    {
        Channel? c = _viewModel.SelectedChannel;
        if (ValidatePreviewChannel(c))
            OpenPreview(c!, null, fullScreen: true);
    }
    /// <summary>
    /// An on-air channel shows its live output through ffplay. Otherwise one preview window per
    /// channel Id is used.
    /// </summary>
    private void OpenPreview(Channel channel, PlaylistItem? startItem, bool fullScreen = false)
    {
        if (IsChannelOnAir(channel))
        {
            OpenUnifiedStreamPreview(channel, fullScreen);
            return;
        }

        // An existing window is reused as is, and startItem is not applied to it.
        if (_previewWindows.TryGetValue(channel.Id, out var existing))
        {
            if (fullScreen)
                existing.WindowState = WindowState.Maximized;
            else if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        var preview = new PreviewPlayerWindow(channel, startItem)
        {
            ShowInTaskbar = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        _previewWindows[channel.Id] = preview;
        // Removing the entry on Closed lets the next request create a new window.
        preview.Closed += (_, _) => _previewWindows.Remove(channel.Id);
        if (fullScreen)
            preview.WindowState = WindowState.Maximized;
        preview.Show();
        preview.Activate();
    }
    /// <summary>
    /// A channel counts as on air if the engine runs it or if its status text starts with "Running"
    /// or "Starting", ignoring case.
    /// </summary>
    private bool IsChannelOnAir(Channel channel) =>
        _engine.IsRunning(channel.Id) ||
        channel.Status.StartsWith("Running", StringComparison.OrdinalIgnoreCase) ||
        channel.Status.StartsWith("Starting", StringComparison.OrdinalIgnoreCase);

    private void OpenUnifiedStreamPreview(Channel channel, bool fullScreen)
    {
        // A process that has already exited counts as absent, so a new preview starts.
        if (_streamPreviewProcesses.TryGetValue(channel.Id, out var existing) && !existing.HasExited)
        {
            if (!fullScreen)
            {
                MessageBox.Show("The unified stream preview is already open for this channel.", "Channel Preview", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A fullscreen request replaces the open local preview player.
            CloseStreamPreview(channel.Id);
        }
        StartUnifiedStreamPreview(channel, true, fullScreen);
    }

    private void StartUnifiedStreamPreview(Channel channel, bool showErrors, bool fullScreen = false)
    {
        // ffplay is looked for in FfmpegPath's folder. If that folder is null, the bare file name
        // "ffplay.exe" is checked.
        var ffplayPath = Path.Combine(Path.GetDirectoryName(_settings.FfmpegPath) ?? string.Empty, "ffplay.exe");
        if (!File.Exists(ffplayPath))
        {
            if (showErrors)
                MessageBox.Show("ffplay.exe was not found next to ffmpeg.exe. Install a complete FFmpeg build containing ffplay.",
                    "Unified preview unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Prefer the engine's buffered preview when one is available.
        var bufferedPreviewPath = _engine.OpenBufferedPreview(channel.Id);
        // The source is picked in this order: the buffered preview path, then the loopback port
        // URL with the pull token when NetworkPort > 0, then the engine's local preview URL.
        var sourceUrl = bufferedPreviewPath ?? (channel.NetworkPort > 0
            ? ChannelPortServerService.GetUrl("127.0.0.1", channel.NetworkPort, _settings.IptvPullToken)
            : _engine.GetLocalPreviewUrl(channel.Id));
        // A buffered source is probed with 65536 bytes and 0.1 s instead of 262144 bytes and 0.5
        // s, because analyzeduration is in microseconds.
        var ffplayStartup = bufferedPreviewPath is null
            ? "-probesize 262144 -analyzeduration 500000 "
            : "-probesize 65536 -analyzeduration 100000 ";
        var title = channel.Name.Replace("\"", "'");
        var startInfo = new ProcessStartInfo
        {
            FileName = ffplayPath,
            UseShellExecute = false,
            CreateNoWindow = false
        };
        // Splitting on spaces works because no fixed option contains a space. The title and URL,
        // which may contain spaces, are added as single entries. A full screen preview uses -fs;
        // otherwise a 960x540 window opens at 80,80.
        var fixedArguments = "-hide_banner -loglevel fatal -f mpegts " + ffplayStartup +
            "-fflags +genpts+discardcorrupt -max_delay 100000 -sync audio -volume 100 " +
            (fullScreen
                ? "-fs "
                : "-x 960 -y 540 -left 80 -top 80 ");
        foreach (var argument in fixedArguments.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            startInfo.ArgumentList.Add(argument);
        startInfo.ArgumentList.Add("-window_title");
        startInfo.ArgumentList.Add($"{title} — LOCAL PROGRAM PREVIEW");
        startInfo.ArgumentList.Add(sourceUrl);
        var process = new Process
        {
            StartInfo = startInfo,
            EnableRaisingEvents = true
        };
        // Exited is raised off the UI thread, so cleanup is marshalled through the Dispatcher. The
        // entry is removed only if it still refers to this process, because a replacement may
        // already be stored for the channel.
        process.Exited += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (_streamPreviewProcesses.TryGetValue(channel.Id, out var active) &&
                ReferenceEquals(active, process))
                _streamPreviewProcesses.Remove(channel.Id);
            try { process.Dispose(); } catch { }
        });
        try
        {
            // The process is registered only after Start succeeds. On failure it is disposed and
            // never tracked.
            process.Start();
            _streamPreviewProcesses[channel.Id] = process;
        }
        catch (Exception ex)
        {
            try { process.Dispose(); } catch { }
            if (showErrors)
                MessageBox.Show(ex.Message, "Unable to open output preview", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static string ToReceiverUrl(string outputUrl)
    {
        if (!outputUrl.StartsWith("udp://", StringComparison.OrdinalIgnoreCase)) return outputUrl;
        var raw = outputUrl.Split('?', 2)[0];
        var host = raw[6..];
        return host.StartsWith("@", StringComparison.Ordinal) ? raw : $"udp://@{host}";
    }
    private async void RemovePlaylistItem_Click(object sender, RoutedEventArgs e)
    {
        var c = _viewModel.SelectedChannel; if (c is null) return;
        var selected = PlayoutGrid.SelectedItems.Cast<PlaylistItem>().ToList();
        // When nothing is multi-selected in the grid, the view model's current row is removed
        // instead.
        if (selected.Count == 0 && _viewModel.SelectedPlaylistItem is not null) selected.Add(_viewModel.SelectedPlaylistItem);
        foreach (var item in selected) c.Playlist.Remove(item);
        _viewModel.SelectedPlaylistItem = null;
        Renumber(c);
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        UpdateWorkspaceState();
        UpdatePlaylistSummary();
    }
    private async void RemoveInvalidMedia_Click(object sender, RoutedEventArgs e)
    {
        var c = _viewModel.SelectedChannel;
        // Only the row whose button was clicked is removed, and only if it is flagged
        // HasMediaError. If Remove returns false, nothing is saved.
        if (c is not null && sender is FrameworkElement { DataContext: PlaylistItem item } && item.HasMediaError && c.Playlist.Remove(item))
        {
            Renumber(c); RecalculateSchedule(); await _viewModel.SaveAsync(); UpdateWorkspaceState(); UpdatePlaylistSummary();
        }
    }
    private async void DuplicatePlaylist_Click(object sender, RoutedEventArgs e)
    {
        var channel = _viewModel.SelectedChannel; if (channel is null) return;
        // Ordering by playlist position keeps the copies in the same relative order as their
        // sources.
        var selected = PlayoutGrid.SelectedItems.Cast<PlaylistItem>().OrderBy(channel.Playlist.IndexOf).ToList();
        if (selected.Count == 0 && _viewModel.SelectedPlaylistItem is not null) selected.Add(_viewModel.SelectedPlaylistItem);
        if (selected.Count == 0) return;
        // Insert an independent copy directly after the last selected row.  Never
        // alias the source PlaylistItem: each row independently stores its
        // per-video TrimStart/TrimEnd values.
        var insertAt = selected.Max(channel.Playlist.IndexOf) + 1;
        foreach (var item in selected)
        {
            // Properties not listed here take their defaults on the copy.
            var copy = new PlaylistItem
            {
                FilePath = item.FilePath,
                Duration = item.Duration,
                TrimStart = item.TrimStart,
                TrimEnd = item.TrimEnd,
                HasAudio = item.HasAudio,
                HasVideo = item.HasVideo,
                VideoCodec = item.VideoCodec,
                AudioCodec = item.AudioCodec,
                MediaInfo = item.MediaInfo,
                ValidationStatus = item.ValidationStatus,
                ValidationDetail = item.ValidationDetail
            };
            // With rows 1 and 3 selected, insertAt starts at 4, so the copies land at 4 and 5. A
            // fallback item absent from the playlist gives an IndexOf of -1, so insertion starts
            // at 0.
            channel.Playlist.Insert(insertAt++, copy);
        }
        Renumber(channel); RecalculateSchedule(); await _viewModel.SaveAsync(); UpdatePlaylistSummary();
    }
    private async void InsertNext_Click(object sender, RoutedEventArgs e)
    {
        var channel = _viewModel.SelectedChannel; if (channel is null) return;
        var selected = PlayoutGrid.SelectedItems.Cast<PlaylistItem>().OrderBy(channel.Playlist.IndexOf).ToList();
        if (selected.Count == 0 && _viewModel.SelectedPlaylistItem is not null) selected.Add(_viewModel.SelectedPlaylistItem);
        if (selected.Count == 0) return;
        // The row after the one whose ProgressText is "ON AIR" is the target, and the top is used
        // when no row is on air. For A B C D E with C on air the target is 3, so selecting E gives
        // A B C E D.
        var currentIndex = channel.Playlist.FirstOrDefault(i => i.ProgressText == "ON AIR") is { } current ? channel.Playlist.IndexOf(current) + 1 : 0;
        foreach (var item in selected) channel.Playlist.Remove(item);
        // The clamp keeps the index valid after removal shortens the list. For A B C with C on air
        // and B selected, 3 becomes 2, giving A C B.
        currentIndex = Math.Min(currentIndex, channel.Playlist.Count);
        foreach (var item in selected) channel.Playlist.Insert(currentIndex++, item);
        Renumber(channel); RecalculateSchedule(); await _viewModel.SaveAsync(); UpdatePlaylistSummary();
    }
    private async void ValidatePlaylist_Click(object sender, RoutedEventArgs e)
    {
        var c = _viewModel.SelectedChannel; if (c is null) return;
        var selected = PlayoutGrid.SelectedItems.Cast<PlaylistItem>().ToList();
        // The targets list is a snapshot, so the loop is not affected by playlist changes during
        // the awaits. Items are probed one at a time, and each shows "Checking..." until its own
        // probe finishes.
        var targets = selected.Count > 0 ? selected : c.Playlist.ToList();
        foreach (var item in targets)
        {
            item.MediaInfo = "Checking...";
            await ProbePlaylistItemAsync(item);
        }
        RecalculateSchedule(); await _viewModel.SaveAsync(); UpdatePlaylistSummary();
    }
    private void PlayoutGrid_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The press point is recorded relative to the window root, so it can be compared with
        // later MouseMove positions.
        _playlistDragStart = e.GetPosition(null);
    }
    private void PlayoutGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return;
        var current = e.GetPosition(null);
        // A drag starts only after the pointer passes the system minimum drag distance on either
        // axis.
        if (Math.Abs(current.X - _playlistDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(current.Y - _playlistDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        var items = PlayoutGrid.SelectedItems.Cast<PlaylistItem>().ToList();
        if (items.Count == 0) return;
        // The selected rows are placed in the drag data under the List<PlaylistItem> type.
        var data = new DataObject(typeof(List<PlaylistItem>), items);
        DragDrop.DoDragDrop(PlayoutGrid, data, DragDropEffects.Move);
    }
    private List<PlaylistItem> GetSelectedPlaylistItems(Channel channel)
    {
        // The rows are sorted by playlist index, so the move commands can process them from top or
        // bottom.
        var selected = PlayoutGrid.SelectedItems.Cast<PlaylistItem>()
            .OrderBy(item => channel.Playlist.IndexOf(item)).ToList();
        if (selected.Count == 0 && _viewModel.SelectedPlaylistItem is not null)
            selected.Add(_viewModel.SelectedPlaylistItem);
        return selected;
    }

    private void RestorePlaylistSelection(IEnumerable<PlaylistItem> items)
    {
        PlayoutGrid.SelectedItems.Clear();
        foreach (var item in items) PlayoutGrid.SelectedItems.Add(item);
    }
    private void PlayoutGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The null check covers SelectionChanged firing before the toolbar button field is
        // assigned.
        if (RemoveToolbarButton is not null) RemoveToolbarButton.IsEnabled = PlayoutGrid.SelectedItems.Count > 0;
        UpdatePlaylistSummary();
    }
}
