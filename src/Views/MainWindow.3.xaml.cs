/*
 * Handles the playlist editing keys and summary, lays out item start and finish times, applies
 * planned channel starts on a periodic workspace timer, fills the channel health and confidence
 * monitor panels, and rechecks the saved licence. Each workspace timer tick refreshes the clock,
 * performance bars, workspace state, monitor and dashboard, runs one scheduler pass unless one is
 * still awaiting, and refreshes the GPU summary on every third tick. _syncingPlaylistStartControls
 * stops the start-time controls from writing back while they are being filled.
 * _confidenceChannelId records which channel the analyzer is attached to. UpdateConfidenceMonitor
 * reads the untranslated audio mode last stored by UpdateChannelHealth.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Threading;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Delete removes items, Ctrl+D duplicates, and Alt+Up or Alt+Down moves the selection. HasFlag
    /// also matches when extra modifiers are held, so Ctrl+Shift+D still duplicates. Setting
    /// Handled stops the key from routing any further once a shortcut has run.
    /// </summary>
    private void PlayoutGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Delete) { RemovePlaylistItem_Click(sender, e); e.Handled = true; return; }
        if (e.Key == Key.D && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        { DuplicatePlaylist_Click(sender, e); e.Handled = true; return; }
        // With Alt held, WPF reports Key.System and the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Up && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        { MovePlaylistUp_Click(sender, e); e.Handled = true; return; }
        if (key == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        { MovePlaylistDown_Click(sender, e); e.Handled = true; }
    }

    /// <summary>
    /// Counts the selected grid rows and sums the durations of every playlist item, selected or
    /// not. For example, items of 10, 20 and 30 minutes give "Total 01h 00m 00s". Issues counts
    /// items whose ValidationStatus exactly matches one of the four listed strings, with
    /// case-sensitive comparison.
    /// </summary>
    private void UpdatePlaylistSummary()
    {
        // Returns quietly when the summary text element is not available yet.
        if (PlaylistSummaryText is null) return;
        Channel? channel = _viewModel.SelectedChannel;
        if (channel is null)
        {
            PlaylistSummaryText.Text = "Selected 0  •  Total 00:00:00  •  Issues 0";
            return;
        }
        int selected = PlayoutGrid.SelectedItems.Count;
        TimeSpan total = TimeSpan.FromTicks(channel.Playlist.Sum(item => item.Duration.Ticks));
        int issues = channel.Playlist.Count(item => item.ValidationStatus is "MISSING" or "INVALID" or "ERROR" or "NO AUDIO");
        PlaylistSummaryText.Text = $"Selected {selected}  •  Total {FormatLongDuration(total)}  •  Issues {issues}";
    }

    /// <summary>
    /// The playlist is only cleared after a Yes. The schedule is recalculated before saving so that
    /// a start time defaulted to now by RecalculateSchedule is included in the save.
    /// </summary>
    private async void ClearPlaylist_Click(object sender, RoutedEventArgs e)
    {
        Channel? channel = _viewModel.SelectedChannel;
        if (channel is null) return;
        if (MessageBox.Show("Clear the complete playlist?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        channel.Playlist.Clear();
        _viewModel.SelectedPlaylistItem = null;
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        UpdateWorkspaceState();
        UpdatePlaylistSummary();
    }

    /// <summary>
    /// Sets Order to the 1-based list position, so items at indexes 0, 1 and 2 get 1, 2 and 3.
    /// RecalculateSchedule sorts by Order, so the schedule follows a reordered list only after this
    /// runs.
    /// </summary>
    private static void Renumber(Channel channel)
    {
        for (int i = 0; i < channel.Playlist.Count; i++) channel.Playlist[i].Order = i + 1;
    }


    /// <summary>
    /// Detaches the analyzer only when it belongs to a channel other than the new selection. The
    /// rest of the selection-dependent view is then rebuilt for the new channel.
    /// </summary>
    private void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_confidenceChannelId != _viewModel.SelectedChannel?.Id)
        {
            _confidenceMonitor.Stop();
            _confidenceChannelId = null;
        }
        _viewModel.SelectedPlaylistItem = null;
        SyncPlaylistStartControls();
        RecalculateSchedule();
        RefreshWorkspaceLog();
        UpdateWorkspaceState();
        UpdatePlaylistSummary();
        RefreshInlinePreview();
    }

    /// <summary>
    /// Stays on the UI thread. Each await yields to the dispatcher, so a later tick can begin while
    /// this one is still awaiting.
    /// </summary>
    private async void WorkspaceTimer_Tick(object? sender, EventArgs e)
    {
        DateTime now = DateTime.Now;
        ClockText.Text = now.ToString("HH:mm:ss");
        GlobalDateText.Text = now.ToString("dd.MM.yyyy");
        GlobalTimeText.Text = now.ToString("HH:mm:ss");
        RefreshSystemPerformance();
        UpdateWorkspaceState();
        UpdateConfidenceMonitor();
        _workspaceTicks++;
        RefreshStudioDashboard();
        RefreshInlinePreview();
        // The flag skips the scheduler on a tick while the previous pass is still awaiting, so two
        // passes never start the same planned channel at once. The inner catch logs the error, so
        // no exception escapes this async void handler.
        if (!_schedulerCheckInProgress)
        {
            _schedulerCheckInProgress = true;
            try
            {
                try { await ProcessSchedulesAsync(); }
                catch (Exception ex) { await SafeApplicationLogAsync($"SCHEDULER ERROR: {ex}"); }
            }
            finally { _schedulerCheckInProgress = false; }
        }
        // The tick counter is incremented before this check, so the GPU summary refreshes on ticks
        // 3, 6, 9 and so on.
        if (_workspaceTicks % 3 == 0)
        {
            try { await RefreshGpuSummary(); }
            catch (Exception ex) { await SafeApplicationLogAsync($"GPU REFRESH ERROR: {ex}"); }
        }
    }

    /// <summary>
    /// Item1 of the memory tuple feeds the percentage bar. Item2 and Item3 are shown as "used /
    /// total GB".
    /// </summary>
    private void RefreshSystemPerformance()
    {
        double cpu = _systemPerformanceService.GetCpuUsagePercent();
        var memory = _systemPerformanceService.GetMemoryUsage();
        CpuUsageBar.Value = cpu;
        CpuUsageText.Text = $"{cpu:0}%";
        MemoryUsageBar.Value = memory.Item1;
        MemoryUsageText.Text = $"{memory.Item1:0}%";
        MemoryDetailsText.Text = $"{memory.Item2:0.0} / {memory.Item3:0.0} GB";
    }

    private void RefreshWorkspaceLog_Click(object sender, RoutedEventArgs e) => RefreshWorkspaceLog();

    /// <summary>
    /// Reads the recent tail of the selected channel's log, capped by the 12000 passed to
    /// ReadChannelRecent. Identical text is skipped, so an unchanged log does not jump the view to
    /// the end again.
    /// </summary>
    private void RefreshWorkspaceLog()
    {
        Channel? channel = _viewModel.SelectedChannel;
        string text = channel is null ? "Select a channel to display its live log." : _logs.ReadChannelRecent(channel.Name, 12000);
        if (string.Equals(WorkspaceLogText.Text, text, StringComparison.Ordinal)) return;
        WorkspaceLogText.Text = text;
        WorkspaceLogText.ScrollToEnd();
    }


    /// <summary>
    /// Lays the items end to end in Order, starting at PlaylistStartDateTime, and treats a negative
    /// duration as zero. For example, a 12:00:00 start with items of 30 and 45 minutes gives
    /// 12:00:00–12:30:00 and 12:30:00–13:15:00, a span of 01h 15m 00s.
    /// </summary>
    private void RecalculateSchedule()
    {
        Channel? channel = _viewModel.SelectedChannel;
        if (channel is null) { PlaylistSpanText.Text = "Playlist span: --"; return; }
        // A year before 2000, such as an unset default DateTime, is treated as no start and
        // replaced by the current time.
        if (channel.PlaylistStartDateTime.Year < 2000) channel.PlaylistStartDateTime = DateTime.Now;
        DateTime cursor = channel.PlaylistStartDateTime;
        DateTime start = cursor;
        foreach (PlaylistItem item in channel.Playlist.OrderBy(item => item.Order))
        {
            item.ScheduledStart = cursor.ToString("dd.MM.yyyy HH:mm:ss");
            TimeSpan duration = item.Duration > TimeSpan.Zero ? item.Duration : TimeSpan.Zero;
            cursor = cursor + duration;
            item.ScheduledFinish = cursor.ToString("dd.MM.yyyy HH:mm:ss");
            // "Queued" is written only while the channel is stopped, so the progress text of a
            // running channel is left alone.
            if (!_engine.IsRunning(channel.Id)) item.ProgressText = "Queued";
        }
        // An empty playlist shows only its start time and skips RefreshStudioPlaylistState.
        if (channel.Playlist.Count == 0)
        {
            PlaylistSpanText.Text = $"Playlist span: {start:dd.MM.yyyy HH:mm:ss}  •  Empty playlist";
            return;
        }
        TimeSpan span = cursor - start;
        // When LoopPlaylist is on, an extra segment names the time the last item ends.
        string loopText = channel.LoopPlaylist ? $"  ·  Ponavljanje od {cursor:dd.MM.yyyy HH:mm:ss}" : string.Empty;
        PlaylistSpanText.Text = $"Playlist span: {start:dd.MM.yyyy HH:mm:ss} → {cursor:dd.MM.yyyy HH:mm:ss}  ·  {FormatLongDuration(span)}{loopText}";
        RefreshStudioPlaylistState(channel);
    }

    /// <summary>
    /// Days appear only from one day upward. For example, 1 day 2 h 3 m 4 s gives "1d 02h 03m 04s"
    /// and 45 minutes gives "00h 45m 00s".
    /// </summary>
    private static string FormatLongDuration(TimeSpan duration)
    {
        return duration.TotalDays >= 1
            ? $"{(int)duration.TotalDays}d {duration.Hours:00}h {duration.Minutes:00}m {duration.Seconds:00}s"
            : $"{duration.Hours:00}h {duration.Minutes:00}m {duration.Seconds:00}s";
    }

    /// <summary>
    /// Setting SelectedDate raises SelectedDateChanged, whose handler reaches
    /// ApplyPlaylistStartControlsAsync synchronously and sees this flag still true. The finally
    /// clears the flag on the early return too. A pending PlannedStart is shown in preference to
    /// the playlist start.
    /// </summary>
    private void SyncPlaylistStartControls()
    {
        _syncingPlaylistStartControls = true;
        try
        {
            Channel? channel = _viewModel.SelectedChannel;
            UpdateStudioScheduleStatus(channel);
            if (channel is null)
            {
                PlaylistStartDatePicker.SelectedDate = null;
                PlaylistStartTimeTextBox.Text = "--:--:--";
                return;
            }
            if (channel.PlaylistStartDateTime.Year < 2000) channel.PlaylistStartDateTime = DateTime.Now;
            DateTime start = channel.PlannedStart ?? channel.PlaylistStartDateTime;
            PlaylistStartDatePicker.SelectedDate = start.Date;
            PlaylistStartTimeTextBox.Text = start.ToString("HH:mm:ss");
        }
        finally
        {
            _syncingPlaylistStartControls = false;
        }
    }

    /// <summary>
    /// A date change applies silently. A bad time is reset without a message box.
    /// </summary>
    private async void PlaylistStartDatePicker_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
    {
        await ApplyPlaylistStartControlsAsync(showInvalidTimeMessage: false);
    }

    /// <summary>
    /// Leaving the time box applies the entry and reports a bad time.
    /// </summary>
    private async void PlaylistStartTimeTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        await ApplyPlaylistStartControlsAsync(showInvalidTimeMessage: true);
    }

    /// <summary>
    /// Only Enter applies the time. Marking it handled keeps the key from being processed further.
    /// </summary>
    private async void PlaylistStartTimeTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await ApplyPlaylistStartControlsAsync(showInvalidTimeMessage: true);
    }

    /// <summary>
    /// Ignored while the channel runs, matching ApplyPlaylistStartControlsAsync, so a running
    /// schedule is never moved.
    /// </summary>
    private async void PlaylistStartNow_Click(object sender, RoutedEventArgs e)
    {
        Channel? channel = _viewModel.SelectedChannel;
        if (channel is null || _engine.IsRunning(channel.Id)) return;
        channel.PlaylistStartDateTime = DateTime.Now;
        SyncPlaylistStartControls();
        RecalculateSchedule();
        UpdatePlaylistSummary();
        await _viewModel.SaveAsync();
    }

    /// <summary>
    /// Returns at once while the controls are being filled by SyncPlaylistStartControls.
    /// TimeSpan.TryParse accepts more than HH:mm:ss. For example, "13" parses as 13 days, and the
    /// range check rejects it along with negative values. A bad entry is replaced by the stored
    /// PlaylistStartDateTime, not by PlannedStart. Validation runs before the running check, so bad
    /// text is reset even on a running channel.
    /// </summary>
    private async Task ApplyPlaylistStartControlsAsync(bool showInvalidTimeMessage)
    {
        if (_syncingPlaylistStartControls) return;
        Channel? channel = _viewModel.SelectedChannel;
        if (channel is null || PlaylistStartDatePicker.SelectedDate is null) return;
        if (!TimeSpan.TryParse(PlaylistStartTimeTextBox.Text.Trim(), out TimeSpan time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
        {
            if (showInvalidTimeMessage) MessageBox.Show("Enter start time as HH:mm:ss, for example 13:05:00.", "Invalid start time", MessageBoxButton.OK, MessageBoxImage.Information);
            PlaylistStartTimeTextBox.Text = channel.PlaylistStartDateTime.ToString("HH:mm:ss");
            return;
        }
        if (_engine.IsRunning(channel.Id)) return;
        channel.PlaylistStartDateTime = PlaylistStartDatePicker.SelectedDate.Value.Date.Add(time);
        RecalculateSchedule();
        UpdatePlaylistSummary();
        await _viewModel.SaveAsync();
    }

    /// <summary>
    /// Iterates a snapshot because the awaits below let the channel list change mid-loop.
    /// Membership is rechecked before and after a start. Time is read once per pass.
    /// </summary>
    private async Task ProcessSchedulesAsync()
    {
        DateTime now = DateTime.Now;
        foreach (Channel channel in _viewModel.Channels.ToArray())
        {
            if (!_viewModel.Channels.Contains(channel)) continue;
            // _startingChannels keeps a channel whose start is still in progress from being
            // started a second time.
            if (channel.PlannedStart is DateTime planned && planned <= now
                && !_engine.IsRunning(channel.Id)
                && !_startingChannels.Contains(channel.Id))
            {
                // The planned start is cleared and saved before starting, so a failed start is
                // logged once and never retried on later ticks.
                channel.PlannedStart = null;
                await _viewModel.SaveAsync();
                if (_viewModel.SelectedChannel == channel) UpdateStudioScheduleStatus(channel);
                if (!await TryStart(channel, false, null, false)) await _logs.WriteAsync(channel.Name, $"SCHEDULED CHANNEL START FAILED: {planned:dd.MM.yyyy HH:mm:ss}");
            }
            // Program dispatch runs for every channel still in the list, whether or not a start
            // fired this pass.
            if (_viewModel.Channels.Contains(channel)) DispatchProgramSchedule(channel, now);
        }
    }

    /// <summary>
    /// Swallows failures of the log write itself, so calls from catch blocks in async void handlers
    /// cannot throw again.
    /// </summary>
    private async Task SafeApplicationLogAsync(string message)
    {
        try { await _logs.WriteAsync("Application", message); }
        catch { }
    }

    /// <summary>
    /// With no channel, every field shows its waiting text.
    /// </summary>
    private void UpdateChannelHealth(Channel? channel, bool isRunning)
    {
        if (channel is null)
        {
            HealthPlayoutText.Text = LocalizationService.T("NO CHANNEL");
            HealthVideoText.Text = LocalizationService.T("WAITING");
            _healthAudioMode = "WAITING";
            HealthAudioText.Text = LocalizationService.T(_healthAudioMode);
            HealthOutputText.Text = LocalizationService.T("INACTIVE");
            HealthEncoderText.Text = LocalizationService.T("WAITING");
            HealthUptimeText.Text = "00:00:00";
            return;
        }

        HealthPlayoutText.Text = LocalizationService.T(isRunning ? "ON AIR" : "STOPPED");
        HealthOutputText.Text = LocalizationService.T(isRunning ? "ACTIVE" : "INACTIVE");
        string status = channel.Status ?? string.Empty;
        // The encoder label is the text between the first '(' and the last ')' of Status, in upper
        // case. For example, "Running (abc)" shows "ABC".
        int openBracket = status.IndexOf('(');
        int closeBracket = status.LastIndexOf(')');
        HealthEncoderText.Text = isRunning && openBracket >= 0 && closeBracket > openBracket
            ? status[(openBracket + 1)..closeBracket].ToUpperInvariant()
            : LocalizationService.T(isRunning ? "ACTIVE" : "WAITING");
        HealthUptimeText.Text = isRunning && _channelStartedUtc.TryGetValue(channel.Id, out DateTime startedUtc)
            ? FormatUptime(DateTime.UtcNow - startedUtc)
            : "00:00:00";

        string currentVideo = channel.CurrentVideo ?? string.Empty;
        HealthVideoText.Text = isRunning && !string.IsNullOrWhiteSpace(currentVideo)
            && !currentVideo.Contains("Preparing", StringComparison.OrdinalIgnoreCase)
            && !currentVideo.Contains("No active", StringComparison.OrdinalIgnoreCase)
            ? LocalizationService.T("ACTIVE") : LocalizationService.T(isRunning ? "STARTING" : "WAITING");
        if (!isRunning)
        {
            _healthAudioMode = "WAITING";
            HealthAudioText.Text = LocalizationService.T(_healthAudioMode);
            return;
        }

        // Whichever audio marker appears later in the recent log wins. For example, a source
        // marker at 100 and a fallback marker at 400 give SILENT FALLBACK. When neither marker
        // appears, the mode is CHECKING. The stored mode is the untranslated key, so later
        // comparisons work in any language.
        string recentLog = _logs.ReadChannelRecent(channel.Name, 5000);
        int sourceIndex = recentLog.LastIndexOf("source audio detected", StringComparison.OrdinalIgnoreCase);
        int fallbackIndex = recentLog.LastIndexOf("silent stereo fallback", StringComparison.OrdinalIgnoreCase);
        _healthAudioMode = sourceIndex >= 0 || fallbackIndex >= 0
            ? sourceIndex > fallbackIndex ? "SOURCE AUDIO" : "SILENT FALLBACK"
            : "CHECKING";
        HealthAudioText.Text = LocalizationService.T(_healthAudioMode);
    }

    /// <summary>
    /// _updatingConfidenceCheck skips programmatic checkbox changes, and an unchanged value does
    /// nothing. Stopping the monitor and clearing its channel id lets the next tick reattach to the
    /// current channel with the new setting.
    /// </summary>
    private async void ConfidenceMonitorCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingConfidenceCheck || _viewModel.SelectedChannel is not Channel channel) return;
        bool enabled = ConfidenceMonitorCheck.IsChecked == true;
        if (channel.ConfidenceMonitorEnabled == enabled) return;
        channel.ConfidenceMonitorEnabled = enabled;
        await _viewModel.SaveAsync();
        _confidenceMonitor.Stop();
        _confidenceChannelId = null;
        if (_engine.IsRunning(channel.Id))
        {
            MessageBox.Show("Confidence analyzer setting was saved. Restart this channel once to apply the dedicated monitor mirror. The broadcast output itself is unchanged.", "Confidence monitor", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Runs every tick. With no channel, the analyzer disabled or the channel stopped, it detaches
    /// and resets the panel. Otherwise it attaches or reattaches when the monitor belongs to
    /// another channel or has stopped, then maps a metrics snapshot onto the panel.
    /// </summary>
    private void UpdateConfidenceMonitor()
    {
        Channel? channel = _viewModel.SelectedChannel;
        bool isRunning = channel is not null && _engine.IsRunning(channel.Id);
        var neutralBrush = new SolidColorBrush(Color.FromRgb(51, 66, 88));
        // Resets to the channel's configured resolution, frame rate and bitrate, and drops the
        // meters to the -60 dB floor.
        void ResetMonitor(string message)
        {
            ConfidenceResolutionText.Text = channel?.ResolutionText ?? "--";
            ConfidenceFpsText.Text = channel is null ? "--" : $"{channel.Encoder.FramesPerSecond}";
            ConfidenceBitrateText.Text = channel is null ? "--" : $"{channel.Encoder.VideoBitrateKbps}k";
            _vuLeftDisplayed = _vuRightDisplayed = -60d;
            VuLeftBar.Value = VuRightBar.Value = 0d;
            VuLeftText.Text = VuRightText.Text = "-60 dB  P -60";
            ConfidenceLastFrameText.Text = "--";
            ConfidenceLastAudioText.Text = "--";
            ConfidenceVideoStateText.Text = LocalizationService.T("WAITING");
            ConfidenceAudioStateText.Text = LocalizationService.T("WAITING");
            ConfidenceVideoStateBorder.Background = neutralBrush;
            ConfidenceAudioStateBorder.Background = neutralBrush;
            ConfidenceAlertText.Text = LocalizationService.T(message);
            ConfidenceAlertBorder.Background = neutralBrush;
        }

        var healthyBrush = new SolidColorBrush(Color.FromRgb(31, 112, 72));
        var warningBrush = new SolidColorBrush(Color.FromRgb(139, 101, 24));
        var problemBrush = new SolidColorBrush(Color.FromRgb(133, 48, 60));

        if (channel is null || !channel.ConfidenceMonitorEnabled)
        {
            _confidenceMonitor.Stop();
            _confidenceChannelId = null;
            ResetMonitor(channel is null ? "Waiting for stream" : "Live analyzer disabled");
            return;
        }

        if (!isRunning)
        {
            _confidenceMonitor.Stop();
            _confidenceChannelId = null;
            ResetMonitor("Waiting for stream");
            return;
        }

        if (_confidenceChannelId != channel.Id || !_confidenceMonitor.IsRunning)
        {
            _confidenceMonitor.Start(_settings.FfmpegPath, _engine.GetHealthMonitorUrl(channel.Id));
            _confidenceChannelId = channel.Id;
        }

        ConfidenceMetrics metrics = _confidenceMonitor.Snapshot();
        // Analyzer values fall back to the configured encoder values while the analyzer still
        // reports "--" or zero.
        ConfidenceResolutionText.Text = metrics.Resolution == "--" ? channel.ResolutionText : metrics.Resolution;
        ConfidenceFpsText.Text = metrics.Fps > 0 ? $"{metrics.Fps:0.0}" : $"{channel.Encoder.FramesPerSecond}";
        ConfidenceBitrateText.Text = metrics.BitrateKbps > 0 ? $"{metrics.BitrateKbps}k" : $"{channel.Encoder.VideoBitrateKbps}k";

        _vuLeftDisplayed = SmoothVu(_vuLeftDisplayed, metrics.LeftDb);
        _vuRightDisplayed = SmoothVu(_vuRightDisplayed, metrics.RightDb);
        // Shifting by 60 maps -60..0 dB onto the bar's 0..60 range. For example, -60 dB gives an
        // empty bar and 0 dB a full one.
        VuLeftBar.Value = Math.Clamp(_vuLeftDisplayed + 60d, 0d, 60d);
        VuRightBar.Value = Math.Clamp(_vuRightDisplayed + 60d, 0d, 60d);
        VuLeftText.Text = $"{_vuLeftDisplayed:0} dB  P {metrics.LeftPeakDb:0}";
        VuRightText.Text = $"{_vuRightDisplayed:0} dB  P {metrics.RightPeakDb:0}";

        DateTime now = DateTime.UtcNow;
        // A default timestamp means no activity has been seen yet. It gives a null age, shown as
        // "--", which never counts as stale.
        TimeSpan? videoAge = metrics.LastVideoActivityUtc == default ? null : now - metrics.LastVideoActivityUtc;
        TimeSpan? audioAge = metrics.LastAudioActivityUtc == default ? null : now - metrics.LastAudioActivityUtc;
        ConfidenceLastFrameText.Text = FormatAge(videoAge);
        ConfidenceLastAudioText.Text = FormatAge(audioAge);

        // Video counts as stopped after 5 seconds without activity, audio after 6 seconds.
        bool noVideo = videoAge is not null && videoAge.Value.TotalSeconds > 5;
        bool noAudio = audioAge is not null && audioAge.Value.TotalSeconds > 6;
        bool sourceSilentAudio = string.Equals(_healthAudioMode, "SILENT FALLBACK", StringComparison.OrdinalIgnoreCase);

        // Order of checks: a freeze outranks missing video, which outranks active video.
        if (metrics.VideoFrozen)
        {
            ConfidenceVideoStateText.Text = LocalizationService.T("FREEZE");
            ConfidenceVideoStateBorder.Background = problemBrush;
        }
        else if (noVideo)
        {
            ConfidenceVideoStateText.Text = LocalizationService.T("NO VIDEO");
            ConfidenceVideoStateBorder.Background = problemBrush;
        }
        else if (metrics.VideoActive)
        {
            ConfidenceVideoStateText.Text = LocalizationService.T("VIDEO OK");
            ConfidenceVideoStateBorder.Background = healthyBrush;
        }
        else
        {
            ConfidenceVideoStateText.Text = LocalizationService.T("CHECKING");
            ConfidenceVideoStateBorder.Background = neutralBrush;
        }

        // A silent fallback comes first as a warning, because the source file has no audio to
        // lose. Missing audio is a problem, and silence is a warning.
        if (sourceSilentAudio)
        {
            ConfidenceAudioStateText.Text = LocalizationService.T("NO AUDIO");
            ConfidenceAudioStateBorder.Background = warningBrush;
        }
        else if (noAudio)
        {
            ConfidenceAudioStateText.Text = LocalizationService.T("NO AUDIO");
            ConfidenceAudioStateBorder.Background = problemBrush;
        }
        else if (metrics.AudioSilenceDetected)
        {
            ConfidenceAudioStateText.Text = LocalizationService.T("SILENCE");
            ConfidenceAudioStateBorder.Background = warningBrush;
        }
        else if (metrics.AudioActive)
        {
            ConfidenceAudioStateText.Text = LocalizationService.T("AUDIO OK");
            ConfidenceAudioStateBorder.Background = healthyBrush;
        }
        else
        {
            ConfidenceAudioStateText.Text = LocalizationService.T("CHECKING");
            ConfidenceAudioStateBorder.Background = neutralBrush;
        }

        // Only one alert is shown. Video faults come first, then the silent fallback, then audio
        // faults. Healthy is shown only when both video and audio are active.
        if (metrics.VideoFrozen)
        {
            ConfidenceAlertText.Text = LocalizationService.T("WARNING: video appears frozen");
            ConfidenceAlertBorder.Background = problemBrush;
        }
        else if (noVideo)
        {
            ConfidenceAlertText.Text = LocalizationService.T("WARNING: video activity stopped");
            ConfidenceAlertBorder.Background = problemBrush;
        }
        else if (sourceSilentAudio)
        {
            ConfidenceAlertText.Text = LocalizationService.T("Source file has no audio - silent fallback is active.");
            ConfidenceAlertBorder.Background = warningBrush;
        }
        else if (noAudio)
        {
            ConfidenceAlertText.Text = LocalizationService.T("WARNING: audio activity disappeared");
            ConfidenceAlertBorder.Background = problemBrush;
        }
        else if (metrics.AudioSilenceDetected)
        {
            ConfidenceAlertText.Text = LocalizationService.T("Audio is silent for more than 6 seconds.");
            ConfidenceAlertBorder.Background = warningBrush;
        }
        else if (metrics.VideoActive && metrics.AudioActive)
        {
            ConfidenceAlertText.Text = LocalizationService.T("Video and audio are healthy.");
            ConfidenceAlertBorder.Background = healthyBrush;
        }
        else
        {
            ConfidenceAlertText.Text = LocalizationService.T("Analyzing live signal...");
            ConfidenceAlertBorder.Background = neutralBrush;
        }
    }

    /// <summary>
    /// The flag prevents overlapping checks, and _manualClosing makes every tick after a failure
    /// return at once. A valid result returns, and the finally still clears the flag.
    /// </summary>
    private async void RuntimeLicenseValidationTimer_Tick(object? sender, EventArgs e)
    {
        if (_runtimeLicenseCheckInProgress || _manualClosing) return;
        _runtimeLicenseCheckInProgress = true;
        try
        {
            LicenseValidationResult validation = await _licenseService.CheckSavedLicenseAsync();
            if (validation.Valid) return;

            // The timer stops before the slow steps, so no further checks run during shutdown.
            _licenseValidationTimer.Stop();
            _manualClosing = true;
            await _logs.WriteAsync("SYSTEM", "RUNTIME LICENSE BLOCK: " + validation.Error);
            await _engine.StopAllAsync(_viewModel.Channels);
            MessageBox.Show("License validation failed. All channels were stopped.\n\n" + validation.Error,
                "TV Channel Studio License", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // An exception from the check itself is only logged, and the application keeps
            // running.
            await SafeApplicationLogAsync($"RUNTIME LICENSE CHECK ERROR: {ex}");
        }
        finally
        {
            _runtimeLicenseCheckInProgress = false;
        }
    }

    /// <summary>
    /// Hours are not wrapped at 24. For example, 26 h 5 m 9 s gives "26:05:09". A negative uptime
    /// shows as zero.
    /// </summary>
    private static string FormatUptime(TimeSpan uptime)
    {
        if (uptime < TimeSpan.Zero) uptime = TimeSpan.Zero;
        long hours = (long)uptime.TotalHours;
        return $"{hours:00}:{uptime.Minutes:00}:{uptime.Seconds:00}";
    }

    /// <summary>
    /// The target is clamped to -60..0 dB. A rise moves 72% of the gap per tick and a fall 28%. For
    /// example, -40 towards -10 gives -40 + 30 × 0.72 = -18.4.
    /// </summary>
    private static double SmoothVu(double current, double target)
    {
        target = Math.Clamp(target, -60d, 0d);
        double smoothing = target > current ? 0.72 : 0.28;
        return current + (target - current) * smoothing;
    }

    /// <summary>
    /// Ages under one second show "&lt; 1s". Longer ages use one decimal capped at 99. For example,
    /// 2.34 s gives "2.3s ago" and 250 s gives "99.0s ago".
    /// </summary>
    private static string FormatAge(TimeSpan? age)
    {
        if (age is null) return "--";
        if (age.Value.TotalSeconds < 1) return "< 1s";
        return $"{Math.Min(age.Value.TotalSeconds, 99):0.0}s ago";
    }
}
