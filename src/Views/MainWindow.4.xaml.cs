/*
 * Refreshes the main window from the selected channel. UpdateWorkspaceState gathers state from the
 * view model, the engine and the start/restart tracking collections, then sets button enablement,
 * playlist panels, the start summary and the status badge. Along the way it calls
 * UpdateOperationalStatus, which picks the card's title, message and colour from the channel's
 * Status text, its recent log and its output URL. Both methods set WPF controls directly, so they
 * must run on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Case-insensitive, so ".MP4" matches ".mp4"; the set holds audio-only formats as well as
    /// video containers.
    /// </summary>
    private static readonly HashSet<string> PlaylistExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".mov", ".avi", ".ts", ".m2ts", ".webm", ".mpg", ".mpeg", ".m4v",
        ".mp3", ".m4a", ".wav", ".flac", ".aac", ".ogg", ".opus"
    };

    private void UpdateOperationalStatus(Channel? channel, bool isRunning)
    {
        // With no channel, the card shows the same neutral colour as a stopped channel, and no log
        // is read.
        if (channel == null)
        {
            OperationalStatusTitle.Text = LocalizationService.T("Ready");
            OperationalStatusMessage.Text = LocalizationService.T("Select or create a channel.");
            OperationalStatusCard.Background = new SolidColorBrush(Color.FromRgb(51, 66, 88));
            return;
        }

        // Reads this channel's recent log with 7000 as the limit on every refresh, but it is only
        // searched when the channel is running and its Status shows no error.
        var runtimeLog = _logs.ReadChannelRecent(channel.Name, 7000);
        // A null Status becomes empty, so neither error word matches and the card falls through to
        // the warning or ready branch.
        var status = channel.Status ?? string.Empty;
        // Error takes priority: a Status such as "Start failed" shows ERROR even while isRunning
        // is true.
        if (status.Contains("Error", StringComparison.OrdinalIgnoreCase) ||
            status.Contains("failed", StringComparison.OrdinalIgnoreCase))
        {
            OperationalStatusTitle.Text = LocalizationService.T("ERROR");
            OperationalStatusMessage.Text = $"{status}. Open Logs for the latest details.";
            OperationalStatusCard.Background = new SolidColorBrush(Color.FromRgb(133, 48, 60));
        }
        else if (isRunning && runtimeLog.Contains("silent stereo fallback", StringComparison.OrdinalIgnoreCase))
        {
            OperationalStatusTitle.Text = LocalizationService.T("WARNING");
            OperationalStatusMessage.Text = LocalizationService.T("Source file has no audio - silent fallback is active.");
            OperationalStatusCard.Background = new SolidColorBrush(Color.FromRgb(139, 101, 24));
        }
        else
        {
            OperationalStatusTitle.Text = LocalizationService.T(isRunning ? "OK" : "READY");
            var outputKind = channel.OutputUrl.StartsWith("srt://", StringComparison.OrdinalIgnoreCase) ? "SRT"
                : channel.OutputUrl.StartsWith("udp://", StringComparison.OrdinalIgnoreCase) ? "UDP"
                : channel.OutputUrl.StartsWith("rtmps://", StringComparison.OrdinalIgnoreCase) ? "RTMPS"
                : channel.OutputUrl.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase) ? "RTMP"
                : channel.OutputUrl.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase) ? "HLS"
                : "Output";
            OperationalStatusMessage.Text = isRunning
                ? LocalizationService.T($"{outputKind} output active.")
                : LocalizationService.T("Channel is stopped and ready.");
            OperationalStatusCard.Background = new SolidColorBrush(isRunning
                ? Color.FromRgb(31, 112, 72)
                : Color.FromRgb(51, 66, 88));
        }
    }

    private void UpdateWorkspaceState()
    {
        var selected = _viewModel.SelectedChannel;
        var hasSelected = selected != null;
        // The lifted comparison yields false when no channel is selected, so hasVideos is a plain
        // bool.
        var hasVideos = selected?.Playlist.Count > 0;
        // The emergency fallback counts only when it is enabled and its file exists on disk at
        // this refresh.
        var hasEmergencyVideo = selected?.EmergencyFallbackEnabled == true && File.Exists(selected.EmergencyFallbackPath);
        var movieAutomation = IsConfiguredMovieAutomation(selected);
        var hasPlayableMovieAutomation = IsPlayableMovieAutomation(selected, out _);
        // Any one of the three content sources is enough to enable start, test, restart and
        // preview.
        var hasStudioContent = hasVideos || hasEmergencyVideo || hasPlayableMovieAutomation;
        var isRunning = hasSelected && _engine.IsRunning(selected!.Id);
        var isStarting = hasSelected && _startingChannels.Contains(selected.Id);
        // A restart counts as in progress only while its entry exists and its token has not been
        // cancelled.
        var isRestarting = hasSelected &&
            _restartInProgress.TryGetValue(selected.Id, out var restartCts) &&
            !restartCts.IsCancellationRequested;
        // The flag is true only while the checkbox is set from channel data, which marks the
        // change as coming from code rather than the user.
        _updatingConfidenceCheck = true;
        ConfidenceMonitorCheck.IsChecked = selected?.ConfidenceMonitorEnabled ?? false;
        _updatingConfidenceCheck = false;
        UpdateChannelHealth(selected, isRunning);
        UpdateOperationalStatus(selected, isRunning);
        // For a selected channel, exactly one of the empty panel and PlayoutGrid is visible; with
        // no selection, both are collapsed.
        EmptyPlaylistPanel.Visibility = hasSelected && !hasVideos ? Visibility.Visible : Visibility.Collapsed;
        if (hasSelected && !hasVideos)
        {
            EmptyPlaylistTitleText.Text = hasEmergencyVideo ? "Emergency fallback ready" : "No videos in this channel";
            EmptyPlaylistMessageText.Text = hasEmergencyVideo
                ? "No normal playlist items are loaded. The configured emergency fallback can keep the channel on air."
                : "Add video files to create the playout schedule.";
        }

        PlayoutGrid.Visibility = hasSelected && hasVideos ? Visibility.Visible : Visibility.Collapsed;
        // Start needs content and a channel that is not running, starting or restarting; Stop is
        // enabled in any of those three states.
        StartToolbarButton.IsEnabled = hasStudioContent && !isRunning && !isStarting && !isRestarting;
        DeleteChannelButton.IsEnabled = hasSelected && !_deletingChannel;
        ShufflePlaylistButton.IsEnabled = selected?.Playlist.Count > 1 && !_savingShuffle;
        TestChannelButton.IsEnabled = hasStudioContent && !_channelTestRunning;
        RestartToolbarButton.IsEnabled = hasStudioContent && isRunning && !isStarting;
        // Hidden for movie automation and whenever the channel is running or starting.
        StudioSchedulePanel.Visibility = hasStudioContent && !isRunning && !isStarting && !movieAutomation
            ? Visibility.Visible
            : Visibility.Collapsed;
        StudioStartSummary.Visibility = hasSelected && !movieAutomation ? Visibility.Visible : Visibility.Collapsed;
        if (selected != null)
        {
            // PlannedStart wins when set; otherwise the playlist start is used. While running, the
            // label is always the current-cycle text, whichever date is shown.
            var startReference = selected.PlannedStart ?? selected.PlaylistStartDateTime;
            var referenceLabel = isRunning
                ? "Početak trenutnog kruga"
                : selected.PlannedStart.HasValue
                    ? "Zakazani početak emitovanja"
                    : "Početak plejliste";
            // Date and time are printed separately, e.g. "…   05.03.2024   18:30:00".
            StudioStartSummaryText.Text = $"{referenceLabel}   {startReference:dd.MM.yyyy}   {startReference:HH:mm:ss}";
        }
        // Movie automation can be previewed only while running; other channels need content. The
        // quick preview button repeats this rule.
        PreviewToolbarButton.IsEnabled = hasSelected && (movieAutomation ? isRunning : hasStudioContent);
        ExpandPreviewButton.IsEnabled = PreviewToolbarButton.IsEnabled;
        AddVideosToolbarButton.IsEnabled = hasSelected;
        StopToolbarButton.IsEnabled = isRunning || isStarting || isRestarting;
        // The quick buttons copy the toolbar buttons' state, so they must be assigned after them.
        StartPreviewQuickButton.IsEnabled = StartToolbarButton.IsEnabled;
        RestartQuickButton.IsEnabled = RestartToolbarButton.IsEnabled;
        StopQuickButton.IsEnabled = StopToolbarButton.IsEnabled;
        OpenPreviewQuickButton.IsEnabled = hasSelected && (movieAutomation ? isRunning : hasStudioContent);
        UpdateMovieAutomationHome(selected, isRunning);

        if (!hasSelected)
        {
            StatusBadge.Background = new SolidColorBrush(Color.FromRgb(58, 70, 88));
            return;
        }

        // Running is checked first, so "Running (Error)" stays green; an error anywhere else is
        // red; a Starting or Restarting prefix is amber; a null Status counts as "Stopped" and
        // gets the neutral colour.
        var status = selected!.Status ?? "Stopped";
        var color = status.StartsWith("Running", StringComparison.OrdinalIgnoreCase)
            ? Color.FromRgb(25, 117, 75)
            : status.Contains("Error", StringComparison.OrdinalIgnoreCase)
                ? Color.FromRgb(133, 48, 60)
                : status.StartsWith("Starting", StringComparison.OrdinalIgnoreCase) ||
                  status.StartsWith("Restarting", StringComparison.OrdinalIgnoreCase)
                    ? Color.FromRgb(139, 101, 24)
                    : Color.FromRgb(58, 70, 88);
        StatusBadge.Background = new SolidColorBrush(color);
    }
}
