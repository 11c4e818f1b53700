/*
 * A WPF window shows recent log text, either the general log or one channel's log, and refreshes
 * it every second while it is open. The constructor sets the titles and wires a timer, the Loaded
 * event and the Closed event to LoadLogs. LoadLogs reads the text with a 60000 limit and only
 * replaces the display when the text has changed. On timer refreshes it keeps the reader's scroll
 * position unless they were already at the bottom.
 */
using System;
using System.Windows;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class LogsWindow : Window
{
    private readonly LoggingService _logs = new();
    private readonly string? _channelName;
    /// <summary>
    /// The timer drives the live refresh; it is started on Loaded and stopped on Closed, so it does
    /// not tick after the window is gone.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _refreshTimer = new()
    {
        Interval = TimeSpan.FromSeconds(1)
    };

    public LogsWindow(string? channelName = null)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        _channelName = channelName;
        if (!string.IsNullOrWhiteSpace(_channelName))
        {
            TitleText.Text = $"FFmpeg logs — {_channelName}";
            Title = $"Logs — {_channelName}";
        }
        // Timer refreshes keep the scroll position, while the first load and the Refresh button
        // always jump to the end.
        _refreshTimer.Tick += (_, _) => LoadLogs(preserveScrollWhenPossible: true);
        Loaded += (_, _) =>
        {
            LoadLogs();
            _refreshTimer.Start();
            Activate();
        };
        Closed += (_, _) => _refreshTimer.Stop();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadLogs();

    private void LoadLogs(bool preserveScrollWhenPossible = false)
    {
        try
        {
            var text = string.IsNullOrWhiteSpace(_channelName)
                ? _logs.ReadRecent(60000)
                : _logs.ReadChannelRecent(_channelName, 60000);

            var displayText = string.IsNullOrWhiteSpace(text)
                ? string.IsNullOrWhiteSpace(_channelName)
                    ? "No application or channel log messages have been written yet."
                    : $"No log messages have been written for '{_channelName}' yet."
                : text;

            // Skipping identical text keeps the box and its scroll position from resetting every
            // second.
            if (!string.Equals(LogText.Text, displayText, StringComparison.Ordinal))
            {
                var offset = LogText.VerticalOffset;
                // The 2-unit slack counts "nearly at the bottom" as at the bottom: with extent
                // 1000 and viewport 400 the threshold is 598, so an offset of 599 keeps following
                // new lines.
                var wasAtBottom = offset >= Math.Max(0, LogText.ExtentHeight - LogText.ViewportHeight - 2);
                LogText.Text = displayText;
                if (!preserveScrollWhenPossible || wasAtBottom)
                {
                    LogText.CaretIndex = LogText.Text.Length;
                    LogText.ScrollToEnd();
                }
                else
                {
                    LogText.ScrollToVerticalOffset(offset);
                }
            }

            var refreshedAt = DateTime.Now.ToString("HH:mm:ss");
            LogInfoText.Text = string.IsNullOrWhiteSpace(_channelName)
                ? $"LIVE • updated {refreshedAt} • application/channel/network logs • {_logs.LogDirectory}"
                : $"LIVE • updated {refreshedAt} • {_channelName} • network, GPU, fallback and FFmpeg diagnostics • {_logs.LogDirectory}";
        }
        catch (Exception ex)
        {
            // On failure the error replaces the log text, and the status line shows only the log
            // directory.
            LogText.Text = "Unable to read logs: " + ex.Message;
            LogInfoText.Text = _logs.LogDirectory;
        }
    }
}
