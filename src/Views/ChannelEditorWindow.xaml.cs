/*
 * Edits one Channel in a modal dialog: name, network output, loop and restart flags, logo overlay,
 * audio, emergency fallback, schedule items, transcoding profiles and movie-loop automation. Most
 * edits stay in the controls until Save_Click copies them onto the channel and sets DialogResult
 * to true. Profile, overlay-preset and schedule-item edits are made on the channel's own
 * collections as they happen. Once the window has loaded, a class-level Loaded handler switches
 * the network tab to port mode, where the channel is served over a single TCP port as HTTP MPEG-TS
 * and the save button is rewired to PortModeSave_Click. The movie tab loads its state lazily,
 * probes the chosen file, previews a loop schedule and refreshes a countdown once a second. The
 * _loadingOutput and _loadingProfile flags mute change handlers while the code itself fills
 * controls.
 */
using Microsoft.Win32;
using System.Collections;
using System.Runtime.InteropServices;
using System.IO;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TVChannelStudio.App.Views;

public partial class ChannelEditorWindow : Window
{
    /// <summary>
    /// The channel being edited, never null after construction; every save path writes into this
    /// same object.
    /// </summary>
    private readonly Channel _channel;
    private readonly FfprobeService _movieAutomationProbe = new();
    private readonly AppSettingsService _movieAutomationSettings = new();
    /// <summary>
    /// Probed movie length; TimeSpan.Zero means not known yet, and several parts of the movie tab
    /// treat zero as "still analysing".
    /// </summary>
    private TimeSpan _movieAutomationDuration = TimeSpan.Zero;
    /// <summary>
    /// Start time the movie loop counts from, reset to now whenever a new file is picked or when
    /// the channel has none stored.
    /// </summary>
    private DateTime _movieAutomationAnchor;
    private string _movieAutomationPreviewPath = string.Empty;
    /// <summary>
    /// Both loading flags start true so that change events raised while InitializeComponent builds
    /// the controls are ignored; the constructor clears them afterwards.
    /// </summary>
    private bool _loadingProfile = true;
    private bool _loadingOutput = true;
    /// <summary>
    /// Stays false until LoadMovieAutomationFromChannel has filled the movie tab; every movie
    /// handler checks it, so drafts are never built from half-filled controls.
    /// </summary>
    private bool _movieAutomationUiInitialized;
    private System.Windows.Threading.DispatcherTimer? _movieAutomationTimer;
    /// <summary>
    /// Next loop start shown on the movie tab; null means there is nothing to count down to.
    /// </summary>
    private DateTime? _movieAutomationNextStart;
    /// <summary>
    /// Set once ConfigurePortMode has run; it decides which save routine the movie tab's save calls
    /// and stops port mode from being set up twice.
    /// </summary>
    private bool _portModeConfigured;
    private Button? _portModeSaveButton;

    /// <summary>
    /// Runs each time the tab's root element is loaded, but does its work only the first time. A
    /// stored movie is probed again only when it still exists on disk and no preview image was
    /// saved for it.
    /// </summary>
    private async void MovieAutomationTabRoot_Loaded(object sender, RoutedEventArgs e)
    {
        if (_movieAutomationUiInitialized)
        {
            return;
        }

        LoadMovieAutomationFromChannel();
        EnsureMovieAutomationTimer();

        var selectedMovie = MovieFileText.Text.Trim();
        if (!string.IsNullOrWhiteSpace(selectedMovie) && File.Exists(selectedMovie) && string.IsNullOrWhiteSpace(_movieAutomationPreviewPath))
        {
            await AnalyzeMovieFileAsync(selectedMovie, AutoPosterCheck.IsChecked == true);
        }
    }

    /// <summary>
    /// EnsureMovieAutomation is called first so MovieAutomation can be read without a null check.
    /// The repeat interval is raised to at least 30 minutes before its combo item is looked up, so
    /// a stored 0 selects the "30" item. When no item has that tag, index 1 is selected.
    /// </summary>
    private void LoadMovieAutomationFromChannel()
    {
        _channel.EnsureMovieAutomation();
        var automation = _channel.MovieAutomation;

        MovieFileText.Text = automation.MovieFilePath ?? string.Empty;
        AutoMetadataCheck.IsChecked = automation.AutoMetadata;
        AutoPosterCheck.IsChecked = automation.AutoPoster;
        AutoEpgCheck.IsChecked = automation.AutoEpg;
        WaitingScreenCheck.IsChecked = automation.WaitingScreenEnabled;
        CountdownCheck.IsChecked = automation.CountdownEnabled;
        SelectComboByTag(MovieRepeatCombo, Math.Max(30, automation.RepeatIntervalMinutes).ToString(), 1);
        _movieAutomationDuration = automation.DurationSeconds > 0 ? TimeSpan.FromSeconds(automation.DurationSeconds) : TimeSpan.Zero;
        _movieAutomationAnchor = automation.AnchorStartLocal ?? DateTime.Now;
        _movieAutomationPreviewPath = automation.PreviewImagePath ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(_movieAutomationPreviewPath) && File.Exists(_movieAutomationPreviewPath))
        {
            SetMovieAutomationPreviewImage(_movieAutomationPreviewPath);
        }

        // The flag has to be set before the refresh, because RefreshMovieAutomationPresentation
        // returns at once while it is false.
        _movieAutomationUiInitialized = true;
        RefreshMovieAutomationPresentation();
    }

    /// <summary>
    /// Picking a new file restarts the loop from now and clears the old duration and preview, so
    /// nothing from the previous movie leaks into the schedule before the probe finishes.
    /// </summary>
    private async void BrowseMovieAutomation_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select movie",
            Filter = "Video|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m2ts;*.mpeg;*.mpg;*.webm|All files|*.*"
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        MovieFileText.Text = dialog.FileName;
        _movieAutomationAnchor = DateTime.Now;
        _movieAutomationDuration = TimeSpan.Zero;
        _movieAutomationPreviewPath = string.Empty;
        AutomationPreviewImage.Source = null;

        await AnalyzeMovieFileAsync(dialog.FileName, AutoPosterCheck.IsChecked == true);
    }

    /// <summary>
    /// Metadata is guessed from the path before any probing, so title, genre and description can
    /// still be shown when the probe fails. Only a positive probed duration replaces the stored
    /// one, so a failed probe leaves it at zero. Any exception is turned into a status message
    /// rather than thrown, and the final refresh then overwrites the preview texts with values from
    /// the current draft.
    /// </summary>
    private async System.Threading.Tasks.Task AnalyzeMovieFileAsync(string filePath, bool generateFrame)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            AutomationStatusText.Text = "Select a valid movie file.";
            RefreshMovieAutomationPresentation();
            return;
        }

        AutomationStatusText.Text = "Analysing movie automatically…";
        var guessed = MovieAutomationService.GuessMetadata(filePath);

        try
        {
            var appSettings = await _movieAutomationSettings.LoadAsync();
            var media = await _movieAutomationProbe.GetMediaInfoAsync(appSettings.FfprobePath, filePath);
            if (media.Duration > TimeSpan.Zero)
            {
                _movieAutomationDuration = media.Duration;
            }

            // The checkbox is read again after the awaits, so a poster that was switched off
            // during the probe is not generated.
            if (generateFrame && AutoPosterCheck.IsChecked == true)
            {
                AutomationStatusText.Text = "Generating automatic preview frame…";
                var previewPath = await MovieAutomationService.CreatePreviewFrameAsync(appSettings.FfmpegPath, filePath, _movieAutomationDuration);
                if (!string.IsNullOrWhiteSpace(previewPath))
                {
                    _movieAutomationPreviewPath = previewPath;
                    SetMovieAutomationPreviewImage(previewPath);
                }
            }

            AutomationStatusText.Text = !media.IsValid && !string.IsNullOrWhiteSpace(media.Error)
                ? "Movie selected. Preview metadata fallback is active."
                : "Ready — movie info and loop schedule generated automatically.";
        }
        catch (Exception ex)
        {
            AutomationStatusText.Text = $"Movie selected. Automatic fallback is active ({ex.Message}).";
        }

        AutomationPreviewTitle.Text = guessed.Title.ToUpperInvariant();
        AutomationPreviewMeta.Text = guessed.Year is int year ? $"{year}  •  {guessed.Genre}" : guessed.Genre;
        AutomationPreviewDescription.Text = guessed.Description;
        RefreshMovieAutomationPresentation();
    }

    /// <summary>
    /// Both option handlers ignore events raised before the tab has been loaded, such as those
    /// raised while the XAML sets initial check and selection states.
    /// </summary>
    private void MovieAutomationOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!_movieAutomationUiInitialized)
        {
            return;
        }

        RefreshMovieAutomationPresentation();
    }

    private void MovieAutomationRepeat_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_movieAutomationUiInitialized)
        {
            return;
        }

        RefreshMovieAutomationPresentation();
    }

    /// <summary>
    /// Tab index 4 is the movie tab; Navigation_Click uses the same index to hand off to
    /// OpenAutomation.
    /// </summary>
    private void MovieAutomationPreviewNow_Click(object sender, RoutedEventArgs e)
    {
        if (!_movieAutomationUiInitialized)
        {
            LoadMovieAutomationFromChannel();
        }

        EditorTabs.SelectedIndex = 4;
        RefreshMovieAutomationPresentation();

        if (string.IsNullOrWhiteSpace(MovieFileText.Text))
        {
            MessageBox.Show("Choose a movie file first. Everything else is generated automatically.", "Movie Loop Automation", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Movie settings are checked and stored on the channel first; a validation failure stops the
    /// whole save. The rest is then saved by the port-mode routine when port mode is active,
    /// otherwise by the regular one.
    /// </summary>
    private void MovieAutomationSave_Click(object sender, RoutedEventArgs e)
    {
        if (!_movieAutomationUiInitialized)
        {
            LoadMovieAutomationFromChannel();
        }

        if (!TryPersistMovieAutomation())
        {
            return;
        }

        if (_portModeConfigured)
        {
            PortModeSave_Click(sender, e);
        }
        else
        {
            Save_Click(sender, e);
        }
    }

    /// <summary>
    /// The channel's MovieAutomation is replaced only on success. With a file path the draft is
    /// forced to Enabled and must pass MovieAutomationService.Validate; without a path it is stored
    /// disabled without validation.
    /// </summary>
    private bool TryPersistMovieAutomation()
    {
        var movieAutomation = BuildMovieAutomationDraft();

        if (!string.IsNullOrWhiteSpace(movieAutomation.MovieFilePath))
        {
            movieAutomation.Enabled = true;
            var movieAutomationError = MovieAutomationService.Validate(movieAutomation);
            if (!string.IsNullOrWhiteSpace(movieAutomationError))
            {
                MessageBox.Show(movieAutomationError, "Movie Loop Automation", MessageBoxButton.OK, MessageBoxImage.Warning);
                EditorTabs.SelectedIndex = 4;
                return false;
            }
        }
        else
        {
            movieAutomation.Enabled = false;
        }

        _channel.MovieAutomation = movieAutomation;
        return true;
    }

    /// <summary>
    /// Builds a fresh settings object from the controls without touching the channel. With
    /// automatic metadata on, title, year, genre and description all come from the file-name guess.
    /// With it off, the previous values are kept: blank title or description falls back to the
    /// guess, blank genre becomes "Movie", and year is kept as it was, even null.
    /// </summary>
    private MovieAutomationSettings BuildMovieAutomationDraft()
    {
        var moviePath = MovieFileText.Text.Trim();
        var guessed = MovieAutomationService.GuessMetadata(moviePath);
        var previous = _channel.MovieAutomation ?? new MovieAutomationSettings();
        var title = AutoMetadataCheck.IsChecked == true
            ? guessed.Title
            : (string.IsNullOrWhiteSpace(previous.Title) ? guessed.Title : previous.Title);
        var year = AutoMetadataCheck.IsChecked == true
            ? guessed.Year
            : previous.Year;
        var genre = AutoMetadataCheck.IsChecked == true
            ? guessed.Genre
            : (string.IsNullOrWhiteSpace(previous.Genre) ? "Movie" : previous.Genre);
        var description = AutoMetadataCheck.IsChecked == true
            ? guessed.Description
            : (string.IsNullOrWhiteSpace(previous.Description) ? guessed.Description : previous.Description);
        // An unparsable or missing repeat tag gives 180 minutes.
        var repeatMinutes = int.TryParse(ComboTagValue(MovieRepeatCombo, "180"), out var parsedRepeat) ? parsedRepeat : 180;

        return new MovieAutomationSettings
        {
            Enabled = !string.IsNullOrWhiteSpace(moviePath),
            MovieFilePath = moviePath,
            Title = title,
            Year = year,
            Genre = genre,
            Description = description,
            DurationSeconds = Math.Max(0, _movieAutomationDuration.TotalSeconds),
            RepeatIntervalMinutes = repeatMinutes,
            AutoMetadata = AutoMetadataCheck.IsChecked == true,
            AutoPoster = AutoPosterCheck.IsChecked == true,
            AutoEpg = AutoEpgCheck.IsChecked == true,
            WaitingScreenEnabled = WaitingScreenCheck.IsChecked == true,
            CountdownEnabled = CountdownCheck.IsChecked == true,
            PreviewImagePath = _movieAutomationPreviewPath,
            AnchorStartLocal = _movieAutomationAnchor == default ? DateTime.Now : _movieAutomationAnchor
        };
    }

    /// <summary>
    /// Rebuilds the whole movie preview from a new draft. An empty path shows placeholders and
    /// clears the next start. A validation error is shown only once the duration is known, so a
    /// file still being analysed gets its schedule preview anyway. The next start and countdown are
    /// computed only when DurationSeconds is positive.
    /// </summary>
    private void RefreshMovieAutomationPresentation()
    {
        if (!_movieAutomationUiInitialized)
        {
            return;
        }

        var automation = BuildMovieAutomationDraft();
        var guessed = MovieAutomationService.GuessMetadata(automation.MovieFilePath);

        // Title and genre fall back to the guessed title and "Movie"; the year appears only when
        // it has a value, for example "1999  •  Drama".
        AutomationPreviewTitle.Text = string.IsNullOrWhiteSpace(automation.Title) ? guessed.Title.ToUpperInvariant() : automation.Title.ToUpperInvariant();
        AutomationPreviewMeta.Text = automation.Year is int year ? $"{year}  •  {(string.IsNullOrWhiteSpace(automation.Genre) ? "Movie" : automation.Genre)}" : $"{(string.IsNullOrWhiteSpace(automation.Genre) ? "Movie" : automation.Genre)}";
        AutomationPreviewDescription.Text = string.IsNullOrWhiteSpace(automation.Description)
            ? "Movie information is generated automatically from the selected file."
            : automation.Description;
        AutomationPreviewDuration.Text = _movieAutomationDuration > TimeSpan.Zero
            ? $"Duration: {MovieAutomationService.FormatDuration(_movieAutomationDuration)}"
            : "Duration: analysing…";

        if (string.IsNullOrWhiteSpace(automation.MovieFilePath))
        {
            AutomationStatusText.Text = "Only add the movie file. TV Channel Studio generates poster, info and schedule automatically.";
            AutomationScheduleGrid.ItemsSource = Array.Empty<MovieLoopScheduleRow>();
            AutomationNextStartText.Text = "--:--";
            AutomationCountdownText.Text = "--:--:--";
            _movieAutomationNextStart = null;
            return;
        }

        var validationError = MovieAutomationService.Validate(automation);
        if (!string.IsNullOrWhiteSpace(validationError) && _movieAutomationDuration > TimeSpan.Zero)
        {
            AutomationStatusText.Text = validationError;
            AutomationScheduleGrid.ItemsSource = Array.Empty<MovieLoopScheduleRow>();
            _movieAutomationNextStart = null;
            return;
        }

        var now = DateTime.Now;
        // The computed schedule rows are bound straight to the grid.
        var schedule = MovieAutomationService.BuildSchedule(automation, now, 3);
        AutomationScheduleGrid.ItemsSource = schedule;

        if (automation.DurationSeconds > 0)
        {
            _movieAutomationNextStart = MovieAutomationService.GetNextMovieStart(automation, now);
            // Value is safe to read here because GetNextMovieStart's result was just assigned and
            // is only null on the other branches.
            var waitingContent = MovieAutomationService.BuildWaitingScreenContent(automation, _movieAutomationNextStart.Value, now);
            AutomationNextStartText.Text = waitingContent.NextStart;
            AutomationCountdownText.Text = waitingContent.Countdown;
        }
        else
        {
            // A movie whose length is unknown has no next start, so an earlier movie's is cleared.
            AutomationNextStartText.Text = "--:--";
            AutomationCountdownText.Text = "--:--:--";
            _movieAutomationNextStart = null;
        }
    }

    /// <summary>
    /// Creates the one-second countdown timer once per window and stops it when the window closes,
    /// so ticks do not keep arriving for a closed editor.
    /// </summary>
    private void EnsureMovieAutomationTimer()
    {
        if (_movieAutomationTimer is not null)
        {
            return;
        }

        _movieAutomationTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _movieAutomationTimer.Tick += (_, _) => UpdateMovieAutomationCountdown();
        _movieAutomationTimer.Start();
        Closed += (_, _) => _movieAutomationTimer?.Stop();
    }

    /// <summary>
    /// Runs on every tick. With no next start it shows a blank clock, or "Countdown off" when the
    /// countdown box is cleared. Once the next start has passed, a full refresh computes the
    /// following start instead of counting below zero. Otherwise the countdown is rebuilt from a
    /// fresh draft, so option changes show up within a second.
    /// </summary>
    private void UpdateMovieAutomationCountdown()
    {
        if (!_movieAutomationNextStart.HasValue || CountdownCheck.IsChecked != true)
        {
            AutomationCountdownText.Text = CountdownCheck.IsChecked == true ? "--:--:--" : "Countdown off";
            return;
        }

        if (_movieAutomationNextStart.Value - DateTime.Now < TimeSpan.Zero)
        {
            RefreshMovieAutomationPresentation();
            return;
        }

        var content = MovieAutomationService.BuildWaitingScreenContent(BuildMovieAutomationDraft(), _movieAutomationNextStart.Value, DateTime.Now);
        AutomationNextStartText.Text = content.NextStart;
        AutomationCountdownText.Text = content.Countdown;
    }

    /// <summary>
    /// OnLoad reads the whole image at EndInit, so the file is not kept open afterwards, and Freeze
    /// makes the bitmap read-only. A missing file, a relative path or an unreadable image leaves
    /// the preview empty instead of throwing.
    /// </summary>
    private void SetMovieAutomationPreviewImage(string path)
    {
        try
        {
            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            AutomationPreviewImage.Source = bitmap;
        }
        catch
        {
            AutomationPreviewImage.Source = null;
        }
    }

    /// <summary>
    /// Registers a class handler for Loaded on every ChannelEditorWindow, so port mode is set up
    /// without any per-instance wiring.
    /// </summary>
    static ChannelEditorWindow()
    {
        EventManager.RegisterClassHandler(
            typeof(ChannelEditorWindow),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(PortModeWindow_Loaded));
    }

    /// <summary>
    /// Class handlers run before instance handlers, so the setup is queued at ContextIdle. That way
    /// it runs after OnLoaded has filled the output fields, and ConfigurePortMode then overwrites
    /// them.
    /// </summary>
    private static void PortModeWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ChannelEditorWindow window || window._portModeConfigured)
        {
            return;
        }

        window.Dispatcher.BeginInvoke(new Action(window.ConfigurePortMode), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Swaps the generic output builder for port mode; the flag is set first so a second queued
    /// call returns at once. The builder handlers are detached, so editing the fields no longer
    /// rebuilds a URL. The protocol list is reduced to a single disabled HTTP MPEG-TS entry. Host,
    /// path, stream key and latency rows are hidden, and the URL box becomes read-only and shows
    /// the local URL.
    /// </summary>
    private void ConfigurePortMode()
    {
        if (_portModeConfigured)
        {
            return;
        }

        _portModeConfigured = true;

        OutputProtocolCombo.SelectionChanged -= OutputBuilder_Changed;
        OutputHostText.TextChanged -= OutputBuilder_Changed;
        OutputPortText.TextChanged -= OutputBuilder_Changed;
        OutputPathText.TextChanged -= OutputBuilder_Changed;
        OutputStreamKeyText.TextChanged -= OutputBuilder_Changed;
        OutputSrtLatencyText.TextChanged -= OutputBuilder_Changed;
        NetworkOutputText.TextChanged -= NetworkOutputText_Changed;

        OutputProtocolCombo.Items.Clear();
        OutputProtocolCombo.Items.Add(new ComboBoxItem
        {
            Content = "HTTP MPEG-TS",
            Tag = "HTTP_MPEGTS",
            IsSelected = true
        });
        OutputProtocolCombo.IsEnabled = false;

        HideField(OutputHostText);
        HideField(OutputPathText);
        HideField(OutputStreamKeyText);
        HideField(OutputSrtLatencyText);
        SetFieldLabel(OutputPortText, "TCP port");
        SetFieldLabel(NetworkOutputText, "Local stream URL");
        NetworkOutputText.IsReadOnly = true;

        // The existing Network output tab contains generic SRT/UDP/RTMP wording
        // in XAML. Keep the layout, but make the visible text match TCP mode.
        if (EditorTabs.Items.Count > 3 && EditorTabs.Items[3] is TabItem networkOutputTab)
        {
            var outputTexts = FindLogicalDescendants<TextBlock>(networkOutputTab).ToList();
            if (outputTexts.Count > 1)
            {
                outputTexts[0].Text = "Network output";
                outputTexts[1].Text = "Each channel listens on its own TCP port and serves the existing program as HTTP MPEG-TS. Use the private/LAN IP inside your home network, or your public IP after forwarding the same TCP port on MikroTik.";
            }

            var examplesTitle = outputTexts.FirstOrDefault(x => string.Equals(x.Text, "Examples", StringComparison.OrdinalIgnoreCase));
            if (examplesTitle?.Parent is StackPanel examplesPanel)
            {
                var exampleTexts = examplesPanel.Children.OfType<TextBlock>().ToList();
                if (exampleTexts.Count >= 2)
                {
                    exampleTexts[1].Text = "Channel 1: port 9000\nChannel 2: port 9001\nChannel 3: port 9002\n\nPanel source: http://PUBLIC-IP:9000/";
                    exampleTexts[1].FontFamily = new System.Windows.Media.FontFamily("Consolas");
                }
                if (exampleTexts.Count >= 3)
                {
                    exampleTexts[2].Text = "MikroTik: forward WAN TCP port to the same TCP port on this PC. For best security, allow only the public IP of your IPTV panel/server.";
                }
            }
        }

        // A stored port outside 1–65535 is replaced by the next free port the service finds
        // starting from 9000; if that also gives no positive value, 9000 is used.
        var existingPort = _channel.NetworkPort;
        if (existingPort <= 0 || existingPort > 65535)
        {
            existingPort = ChannelPortServerService.GetNextAvailablePort(9000, null);
        }
        if (existingPort <= 0)
        {
            existingPort = 9000;
        }

        // The port text is set before PortModePort_Changed is attached, so this assignment does
        // not trigger a refresh; the explicit refresh at the end does it once.
        OutputPortText.Text = existingPort.ToString();
        OutputPortText.TextChanged += PortModePort_Changed;

        // Only a button whose content reads exactly "Save channel", ignoring case, is rewired; if
        // none is found, the original Save_Click handler stays in place.
        _portModeSaveButton = FindLogicalDescendants<Button>(this)
            .FirstOrDefault(button => string.Equals(button.Content?.ToString(), "Save channel", StringComparison.OrdinalIgnoreCase));
        if (_portModeSaveButton is not null)
        {
            _portModeSaveButton.Click -= Save_Click;
            _portModeSaveButton.Click += PortModeSave_Click;
        }

        RefreshPortModeStatus();
    }

    private void PortModePort_Changed(object sender, TextChangedEventArgs e)
    {
        RefreshPortModeStatus();
    }

    /// <summary>
    /// Checks the port in three steps: a parse or range failure clears the URL and reports the
    /// error, a port taken by something else reports a conflict, and otherwise the message says
    /// whether this channel is already listening on that port or the port is just free. The channel
    /// id is passed so the availability check is made on this channel's behalf.
    /// </summary>
    private void RefreshPortModeStatus()
    {
        if (!int.TryParse(OutputPortText.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            NetworkOutputText.Text = string.Empty;
            OutputText.Text = "HTTP MPEG-TS • invalid port";
            SetPortStatus(false, "Enter a TCP port between 1 and 65535.");
            return;
        }

        var localUrl = ChannelPortServerService.GetLocalUrl(port, null);
        NetworkOutputText.Text = localUrl;
        OutputText.Text = $"HTTP MPEG-TS • TCP {port}";

        if (!ChannelPortServerService.IsPortAvailable(_channel.Id, port))
        {
            SetPortStatus(false, $"TCP port {port} is already in use. Choose another port.");
            return;
        }

        var live = ChannelPortServerService.GetListeningPort(_channel.Id);
        var isListening = live == port;
        SetPortStatus(
            true,
            isListening
                ? $"LISTENING on TCP {port}. Local: {localUrl}  •  Public after MikroTik forwarding: http://PUBLIC-IP:{port}/"
                : $"Port {port} is available. Local: {localUrl}  •  Public after MikroTik forwarding: http://PUBLIC-IP:{port}/");
    }

    /// <summary>
    /// Validates the port the same way as the status refresh and sends the user back to the network
    /// tab (index 3) on failure. The port is set on the channel before the regular save runs. On
    /// success the old OutputUrl is put back and the port server is started for this channel.
    /// Otherwise, including when Save_Click returns early and leaves DialogResult null, only the
    /// port and URL are rolled back; other fields Save_Click already wrote stay on the channel.
    /// </summary>
    private void PortModeSave_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(OutputPortText.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            MessageBox.Show("Enter a TCP port between 1 and 65535.", "Network output", MessageBoxButton.OK, MessageBoxImage.Warning);
            EditorTabs.SelectedIndex = 3;
            return;
        }

        if (!ChannelPortServerService.IsPortAvailable(_channel.Id, port))
        {
            MessageBox.Show($"TCP port {port} is already in use. Choose another port.", "Network output", MessageBoxButton.OK, MessageBoxImage.Warning);
            EditorTabs.SelectedIndex = 3;
            return;
        }

        var oldPort = _channel.NetworkPort;
        var oldOutput = _channel.OutputUrl;

        _channel.NetworkPort = port;
        // The flag is raised around clearing the URL box so any output handler still attached
        // ignores the change.
        _loadingOutput = true;
        NetworkOutputText.Text = string.Empty;
        _loadingOutput = false;
        OutputText.Text = $"HTTP MPEG-TS • TCP {port}";

        Save_Click(sender, e);

        if (DialogResult == true)
        {
            _channel.OutputUrl = oldOutput;
            ChannelPortServerService.TryStart(_channel.Id, port, null, _channel.Name);
        }
        else
        {
            _channel.NetworkPort = oldPort;
            _channel.OutputUrl = oldOutput;
            RefreshPortModeStatus();
        }
    }

    /// <summary>
    /// Green text for an available port, red for an error, on the shared validation text element.
    /// </summary>
    private void SetPortStatus(bool ok, string message)
    {
        OutputValidationText.Text = message;
        OutputValidationText.Foreground = ok
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(111, 225, 141))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 146, 146));
    }

    /// <summary>
    /// Collapses the control's parent container instead of the control, so its label is hidden
    /// along with it; a control without a FrameworkElement parent is left alone.
    /// </summary>
    private static void HideField(System.Windows.Controls.Control control)
    {
        if (control.Parent is System.Windows.FrameworkElement parent)
        {
            parent.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Treats the first TextBlock in the control's parent panel as its label; nothing changes when
    /// there is no panel or no TextBlock.
    /// </summary>
    private static void SetFieldLabel(System.Windows.Controls.Control control, string text)
    {
        if (control.Parent is System.Windows.Controls.Panel panel)
        {
            var label = panel.Children.OfType<System.Windows.Controls.TextBlock>().FirstOrDefault();
            if (label is not null)
            {
                label.Text = text;
            }
        }
    }

    /// <summary>
    /// Lazy depth-first walk of the logical tree that yields a parent before its children.
    /// GetChildren can also return plain objects such as strings, so only DependencyObject children
    /// are searched further; template-generated parts are not in the logical tree and are not
    /// visited.
    /// </summary>
    private static IEnumerable<T> FindLogicalDescendants<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
    {
        foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(root))
        {
            if (child is T typed)
            {
                yield return typed;
            }

            if (child is System.Windows.DependencyObject dependency)
            {
                foreach (var nested in FindLogicalDescendants<T>(dependency))
                {
                    yield return nested;
                }
            }
        }
    }


    /// <summary>
    /// Set by the caller; the Movie loop and Schedule navigation buttons call them with this window as
    /// owner instead of showing the in-editor tabs.
    /// </summary>
    public Action<Window>? OpenAutomation { get; init; }
    public Action<Window>? OpenSchedule { get; init; }

    /// <summary>
    /// Selects tab 2 and checks the navigation radio button tagged "2", so the side navigation
    /// matches the tab; the comparison only matches a string tag.
    /// </summary>
    public void OpenLogoTab()
    {
        EditorTabs.SelectedIndex = 2;
        foreach (var radio in FindLogicalDescendants<RadioButton>(this)) radio.IsChecked = Equals(radio.Tag, "2");
    }

    /// <summary>
    /// Legacy data is normalized before any control is filled. The loading flags are cleared only
    /// after InitializeComponent and localization have run.
    /// </summary>
    public ChannelEditorWindow(Channel channel)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _channel.NormalizeLegacyData();
        InitializeComponent();
        LocalizationService.Apply(this);
        _loadingProfile = false;
        _loadingOutput = false;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Copies the channel into the controls. The logo width is treated specially: a stored value of
    /// 180 or less shows as 220, and anything else is clamped to 160–320, so 150 gives 220, 250
    /// stays 250 and 400 gives 320. Audio gain is clamped to ±12 dB. Default overlay presets are
    /// created before the preset combo is bound.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _channel.EnsureTranscodingProfiles();
        ChannelTitle.Text = _channel.Name;
        NameText.Text = _channel.Name;
        OutputText.Text = _channel.OutputUrl;
        LoadNetworkOutput(_channel.OutputUrl);
        LoopCheck.IsChecked = _channel.LoopPlaylist;
        RestartCheck.IsChecked = _channel.AutoRestart;

        LogoCheck.IsChecked = _channel.Overlay.LogoEnabled;
        LogoPathText.Text = _channel.Overlay.LogoPath;
        SelectComboByTag(LogoPositionCombo, _channel.Overlay.LogoPosition, 0);
        LogoSizeSlider.Value = Math.Clamp(_channel.Overlay.LogoWidth <= 180 ? 220 : _channel.Overlay.LogoWidth, 160, 320);

        AudioMuteCheck.IsChecked = _channel.AudioControl.Muted;
        AudioGainSlider.Value = Math.Clamp(_channel.AudioControl.GainDb, -12, 12);
        AudioNormalizeCheck.IsChecked = _channel.AudioControl.NormalizeLoudness;
        SelectCombo(AudioModeCombo, string.IsNullOrWhiteSpace(_channel.AudioControl.ChannelMode) ? "Stereo" : _channel.AudioControl.ChannelMode);

        FallbackCheck.IsChecked = _channel.EmergencyFallbackEnabled;
        FallbackPathText.Text = _channel.EmergencyFallbackPath;
        EnsureOverlayPresets();
        OverlayPresetCombo.ItemsSource = _channel.OverlayPresets;
        if (_channel.OverlayPresets.Count > 0)
        {
            OverlayPresetCombo.SelectedIndex = 0;
        }

        ScheduleGrid.ItemsSource = _channel.Schedule;
        ScheduleCalendar.SelectedDate = DateTime.Today;
        RefreshScheduleOverview();
        RefreshProfileCombo(_channel.ActiveProfile);
    }

    /// <summary>
    /// Fills the builder fields from the parsed URL with handlers muted, then rebuilds and
    /// validates once. A port of 0 or less leaves the port box empty.
    /// </summary>
    private void LoadNetworkOutput(string output)
    {
        _loadingOutput = true;
        var parts = NetworkOutputService.Parse(output);
        SelectComboByTag(OutputProtocolCombo, parts.Protocol, 0);
        OutputHostText.Text = parts.Host;
        OutputPortText.Text = parts.Port > 0 ? parts.Port.ToString() : string.Empty;
        OutputPathText.Text = parts.Path;
        OutputStreamKeyText.Text = parts.StreamKey;
        OutputSrtLatencyText.Text = parts.SrtLatencyMs.ToString();
        NetworkOutputText.Text = parts.RawUrl;
        _loadingOutput = false;
        RefreshNetworkOutput();
    }

    private void OutputBuilder_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingOutput)
        {
            return;
        }

        RefreshNetworkOutput();
    }

    private void OutputBuilder_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingOutput)
        {
            return;
        }

        RefreshNetworkOutput();
    }

    /// <summary>
    /// On a protocol change an empty port is given a default: UDP 5000, RTMP 1935, RTMPS 443, and
    /// 9000 for anything else. With nothing selected the protocol counts as SRT.
    /// </summary>
    private void OutputBuilder_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingOutput)
        {
            return;
        }

        var protocol = ComboTagValue(OutputProtocolCombo, "SRT");
        if (string.IsNullOrWhiteSpace(OutputPortText.Text))
        {
            OutputPortText.Text = protocol switch
            {
                "UDP" => "5000",
                "RTMP" => "1935",
                "RTMPS" => "443",
                _ => "9000"
            };
        }

        RefreshNetworkOutput();
    }

    /// <summary>
    /// Only in CUSTOM mode does typed text become the output; for the other protocols the box is
    /// rewritten by RefreshNetworkOutput.
    /// </summary>
    private void NetworkOutputText_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingOutput)
        {
            return;
        }

        if (ComboTagValue(OutputProtocolCombo, "SRT") == "CUSTOM")
        {
            OutputText.Text = NetworkOutputText.Text.Trim();
            RefreshOutputValidation();
        }
    }

    /// <summary>
    /// For built protocols the URL comes from the fields; an unparsable port becomes 0 and an
    /// unparsable latency becomes 120 ms. The current box text is passed in as well. The write is
    /// guarded so NetworkOutputText_Changed ignores it.
    /// </summary>
    private void RefreshNetworkOutput()
    {
        var protocol = ComboTagValue(OutputProtocolCombo, "SRT");
        if (protocol != "CUSTOM")
        {
            _ = int.TryParse(OutputPortText.Text.Trim(), out var port);
            var latency = int.TryParse(OutputSrtLatencyText.Text.Trim(), out var parsedLatency) ? parsedLatency : 120;
            var url = NetworkOutputService.Build(protocol, OutputHostText.Text, port, OutputPathText.Text, OutputStreamKeyText.Text, latency, NetworkOutputText.Text);
            _loadingOutput = true;
            NetworkOutputText.Text = url;
            _loadingOutput = false;
        }

        OutputText.Text = NetworkOutputText.Text.Trim();
        RefreshOutputValidation();
    }

    private void RefreshOutputValidation()
    {
        var validation = NetworkOutputService.Validate(NetworkOutputText.Text);
        OutputValidationText.Text = validation.Message;
        OutputValidationText.Foreground = validation.IsValid
            ? new SolidColorBrush(Color.FromRgb(111, 225, 141))
            : new SolidColorBrush(Color.FromRgb(255, 146, 146));
    }

    /// <summary>
    /// Clearing ItemsSource first forces the combo to re-read the list after profiles were added or
    /// removed. Selection falls back from the requested profile to the active one and then to the
    /// first. The profile is loaded explicitly because the muted SelectionChanged handler will not
    /// do it.
    /// </summary>
    private void RefreshProfileCombo(TranscodingProfile select)
    {
        _loadingProfile = true;
        ProfileCombo.ItemsSource = null;
        ProfileCombo.ItemsSource = _channel.TranscodingProfiles;
        ProfileCombo.SelectedItem = select ?? _channel.ActiveProfile ?? _channel.TranscodingProfiles.FirstOrDefault();
        _loadingProfile = false;
        LoadProfile(ProfileCombo.SelectedItem as TranscodingProfile);
    }

    /// <summary>
    /// The radio button's tag is the tab index. Index 4 calls OpenAutomation and index 5 calls
    /// OpenSchedule when the caller set them; otherwise the embedded tab is shown.
    /// </summary>
    private void Navigation_Click(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton { Tag: { } tag } && int.TryParse(tag.ToString(), out var index))
        {
            var open = index == 4 ? OpenAutomation : index == 5 ? OpenSchedule : null;
            if (open is not null) { open(this); return; }
            EditorTabs.SelectedIndex = index;
        }
    }

    private void ProfileCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingProfile)
        {
            return;
        }

        LoadProfile(ProfileCombo.SelectedItem as TranscodingProfile);
    }

    private void LoadProfile(TranscodingProfile? profile)
    {
        if (profile is null)
        {
            return;
        }

        ProfileNameText.Text = profile.Name;
        SelectCombo(EncoderModeCombo, profile.EncoderMode);
        SelectCombo(VideoCodecCombo, profile.VideoCodec);
        SelectCombo(PresetCombo, profile.Preset);
        WidthText.Text = profile.Width.ToString();
        HeightText.Text = profile.Height.ToString();
        FpsText.Text = profile.FramesPerSecond.ToString();
        VideoBitrateText.Text = profile.VideoBitrateKbps.ToString();
        GopText.Text = profile.GopSize.ToString();
        SelectCombo(PixelFormatCombo, profile.PixelFormat);
        SelectCombo(AudioCodecCombo, profile.AudioCodec);
        SelectCombo(SampleRateCombo, profile.AudioSampleRate.ToString());
        SelectCombo(AudioChannelsCombo, profile.AudioChannels.ToString());
        AudioBitrateText.Text = profile.AudioBitrateKbps.ToString();
        SelectCombo(HwAccelCombo, profile.HardwareAcceleration);
        GpuIndexText.Text = profile.GpuIndex.ToString();
        ExtraVideoParamsText.Text = profile.ExtraVideoParameters;
        ActiveProfileHeaderText.Text = profile.Name;
    }

    /// <summary>
    /// Writes the controls into the profile only when every field is valid; on failure the profile
    /// is left unchanged. The checks stop at the first failing positive-number field, which has
    /// already shown its own message. The GPU index is parsed again only to decide whether the GPU
    /// message is also due. Hardware acceleration counts as enabled for every encoder mode except
    /// "CPU", so "Auto" enables it.
    /// </summary>
    private bool TryReadProfile(TranscodingProfile profile)
    {
        if (string.IsNullOrWhiteSpace(ProfileNameText.Text))
        {
            MessageBox.Show("Enter a profile name.", "Transcoding profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        if (!TryPositiveInt(WidthText.Text, "width", out var width) ||
            !TryPositiveInt(HeightText.Text, "height", out var height) ||
            !TryPositiveInt(FpsText.Text, "frame rate", out var fps) ||
            !TryPositiveInt(VideoBitrateText.Text, "video bitrate", out var videoBitrate) ||
            !TryPositiveInt(GopText.Text, "GOP", out var gop) ||
            !TryPositiveInt(AudioBitrateText.Text, "audio bitrate", out var audioBitrate) ||
            !int.TryParse(GpuIndexText.Text.Trim(), out var gpuIndex) || gpuIndex < 0)
        {
            if (!int.TryParse(GpuIndexText.Text.Trim(), out var invalidGpuIndex) || invalidGpuIndex < 0)
            {
                MessageBox.Show("GPU index must be zero or a positive number.", "Transcoding profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            return false;
        }

        profile.Name = ProfileNameText.Text.Trim();
        profile.EncoderMode = ComboValue(EncoderModeCombo, "Auto");
        profile.VideoCodec = ComboValue(VideoCodecCombo, "h264_nvenc");
        profile.Preset = ComboValue(PresetCombo, "p4");
        profile.Width = width;
        profile.Height = height;
        profile.FramesPerSecond = fps;
        profile.VideoBitrateKbps = videoBitrate;
        profile.GopSize = gop;
        profile.PixelFormat = ComboValue(PixelFormatCombo, "yuv420p");
        profile.AudioCodec = ComboValue(AudioCodecCombo, "aac");
        profile.AudioSampleRate = int.Parse(ComboValue(SampleRateCombo, "48000"));
        profile.AudioChannels = int.Parse(ComboValue(AudioChannelsCombo, "2"));
        profile.AudioBitrateKbps = audioBitrate;
        profile.HardwareAccelerationEnabled = !string.Equals(profile.EncoderMode, "CPU", StringComparison.OrdinalIgnoreCase);
        profile.HardwareAcceleration = ComboValue(HwAccelCombo, "auto");
        profile.GpuIndex = gpuIndex;
        profile.ExtraVideoParameters = ExtraVideoParamsText.Text.Trim();
        return true;
    }

    /// <summary>
    /// Clones the selected profile, or else the active one, or else one built from the channel's
    /// encoder, names it "New profile", adds it to the channel and selects it for renaming.
    /// </summary>
    private void NewProfile_Click(object sender, RoutedEventArgs e)
    {
        var template = (ProfileCombo.SelectedItem as TranscodingProfile ?? _channel.ActiveProfile ?? TranscodingProfile.FromEncoder(_channel.Encoder, "Default NVENC")).Clone("New profile");
        _channel.TranscodingProfiles.Add(template);
        RefreshProfileCombo(template);
        ProfileNameText.Focus();
        ProfileNameText.SelectAll();
    }

    private void SaveProfile_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not TranscodingProfile profile)
        {
            return;
        }

        if (!TryReadProfile(profile))
        {
            return;
        }

        _channel.ActiveTranscodingProfileId = profile.Id;
        _channel.ApplyActiveProfile();
        RefreshProfileCombo(profile);
        MessageBox.Show("Transcoding profile saved and activated.", "Transcoding profile", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// The last remaining profile cannot be deleted. After a deletion the first remaining profile
    /// becomes active, even if the deleted one was not the active one.
    /// </summary>
    private void DeleteProfile_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is not TranscodingProfile profile)
        {
            return;
        }

        if (_channel.TranscodingProfiles.Count <= 1)
        {
            MessageBox.Show("A channel must keep at least one transcoding profile.", "Transcoding profile", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show($"Delete profile '{profile.Name}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        _channel.TranscodingProfiles.Remove(profile);
        var fallback = _channel.TranscodingProfiles.First();
        _channel.ActiveTranscodingProfileId = fallback.Id;
        _channel.ApplyActiveProfile();
        RefreshProfileCombo(fallback);
    }

    /// <summary>
    /// Adds four defaults only when the channel has no presets. All of them copy the current
    /// overlay and differ only in ticker colour.
    /// </summary>
    private void EnsureOverlayPresets()
    {
        if (_channel.OverlayPresets.Count > 0)
        {
            return;
        }

        _channel.OverlayPresets.Add(CreatePreset("Normal", "White"));
        _channel.OverlayPresets.Add(CreatePreset("Breaking News", "Red"));
        _channel.OverlayPresets.Add(CreatePreset("Music", "Magenta"));
        _channel.OverlayPresets.Add(CreatePreset("Special", "Yellow"));
    }

    private OverlayPreset CreatePreset(string name, string color)
    {
        return new OverlayPreset
        {
            Name = name,
            LogoEnabled = _channel.Overlay.LogoEnabled,
            LogoPath = _channel.Overlay.LogoPath,
            LogoWidth = _channel.Overlay.LogoWidth,
            LogoPosition = _channel.Overlay.LogoPosition,
            TickerEnabled = _channel.Overlay.TickerEnabled,
            TickerText = _channel.Overlay.TickerText,
            TickerSpeed = _channel.Overlay.TickerSpeed,
            TickerFontSize = _channel.Overlay.TickerFontSize,
            TickerFontFamily = _channel.Overlay.TickerFontFamily,
            TickerFontColor = color
        };
    }

    private void ApplyOverlayPreset_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayPresetCombo.SelectedItem is not OverlayPreset preset)
        {
            return;
        }

        // Only the controls change here; the channel's overlay is updated when the dialog is
        // saved.
        LogoCheck.IsChecked = preset.LogoEnabled;
        LogoPathText.Text = preset.LogoPath ?? string.Empty;
        LogoSizeSlider.Value = Math.Clamp(preset.LogoWidth, 160, 320);
        SelectComboByTag(LogoPositionCombo, preset.LogoPosition, 0);
    }

    /// <summary>
    /// The preset name comes from the editable combo's text, "Custom preset" when blank. A
    /// case-insensitive name match updates the existing preset; otherwise a new one is added. Only
    /// logo fields are stored, and ticker values of an existing preset are kept.
    /// </summary>
    private void SaveOverlayPreset_Click(object sender, RoutedEventArgs e)
    {
        var name = OverlayPresetCombo.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Custom preset";
        }

        var preset = _channel.OverlayPresets.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (preset is null)
        {
            preset = new OverlayPreset { Name = name };
            _channel.OverlayPresets.Add(preset);
        }

        preset.LogoEnabled = LogoCheck.IsChecked == true;
        preset.LogoPath = LogoPathText.Text.Trim();
        preset.LogoWidth = (int)LogoSizeSlider.Value;
        preset.LogoPosition = ComboTagValue(LogoPositionCombo, "TopRight");

        OverlayPresetCombo.ItemsSource = null;
        OverlayPresetCombo.ItemsSource = _channel.OverlayPresets;
        OverlayPresetCombo.SelectedItem = preset;
    }

    private void DeleteOverlayPreset_Click(object sender, RoutedEventArgs e)
    {
        if (OverlayPresetCombo.SelectedItem is not OverlayPreset preset)
        {
            return;
        }

        _channel.OverlayPresets.Remove(preset);
        OverlayPresetCombo.ItemsSource = null;
        OverlayPresetCombo.ItemsSource = _channel.OverlayPresets;

        if (_channel.OverlayPresets.Count > 0)
        {
            OverlayPresetCombo.SelectedIndex = 0;
        }
    }

    private void BrowseLogo_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp" };
        if (dialog.ShowDialog() == true)
        {
            LogoPathText.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// New items start on the selected date at the hour after the current one, on the hour: at
    /// 14:35 that is 15:00. At 23:10 the next hour is 0, so the item starts at 00:00 of the
    /// selected date itself.
    /// </summary>
    private void AddSchedule_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Video|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m2ts" };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var selected = ScheduleCalendar.SelectedDate?.Date ?? DateTime.Today;
        var start = selected.AddHours(DateTime.Now.AddHours(1).Hour);
        var item = new ScheduleItem
        {
            Title = Path.GetFileNameWithoutExtension(dialog.FileName),
            FilePath = dialog.FileName,
            StartTime = start,
            Enabled = true
        };

        _channel.Schedule.Add(item);
        ScheduleGrid.SelectedItem = item;
        LoadScheduleEditor(item);
        RefreshScheduleOverview();
    }

    private void ScheduleGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is ScheduleItem item)
        {
            LoadScheduleEditor(item);
        }
    }

    /// <summary>
    /// Repeat index 1 means daily and 2 weekly; daily wins if an item has both flags.
    /// </summary>
    private void LoadScheduleEditor(ScheduleItem item)
    {
        ScheduleCalendar.SelectedDate = item.StartTime.Date;
        ScheduleTimeText.Text = item.StartTime.ToString("HH:mm");
        ScheduleRepeatCombo.SelectedIndex = item.RepeatDaily ? 1 : item.RepeatWeekly ? 2 : 0;
        ScheduleEnabledCheck.IsChecked = item.Enabled;
    }

    private void ApplyScheduleItem_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is not ScheduleItem item)
        {
            MessageBox.Show("Select a schedule item first.", "Schedule", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Times of a day or more are rejected, so "1.02:00" fails even though it parses.
        if (ScheduleCalendar.SelectedDate is not DateTime selectedDate || !TimeSpan.TryParse(ScheduleTimeText.Text.Trim(), out var time) || time < TimeSpan.Zero || time >= TimeSpan.FromDays(1))
        {
            MessageBox.Show("Choose a valid date and enter time as HH:mm, for example 20:30.", "Schedule", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        item.StartTime = selectedDate.Date.Add(time);
        item.RepeatDaily = ScheduleRepeatCombo.SelectedIndex == 1;
        item.RepeatWeekly = ScheduleRepeatCombo.SelectedIndex == 2;
        item.Enabled = ScheduleEnabledCheck.IsChecked == true;
        // Refresh redraws the grid rows with the updated values.
        ScheduleGrid.Items.Refresh();
        ScheduleCalendar.SelectedDate = item.StartTime.Date;
        RefreshScheduleOverview();
    }

    private void BrowseFallback_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Video|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m2ts" };
        if (dialog.ShowDialog() == true)
        {
            FallbackPathText.Text = dialog.FileName;
        }
    }

    private void RemoveSchedule_Click(object sender, RoutedEventArgs e)
    {
        if (ScheduleGrid.SelectedItem is ScheduleItem item)
        {
            _channel.Schedule.Remove(item);
        }

        RefreshScheduleOverview();
    }

    private void ScheduleCalendar_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshScheduleOverview();
    }

    /// <summary>
    /// Returns while ScheduleTodayText is still unset, so a calendar event raised before the view
    /// is built does nothing. Items are counted for the chosen date: daily ones always, weekly ones
    /// on the same weekday, one-off ones on the same date, and disabled ones never.
    /// </summary>
    private void RefreshScheduleOverview()
    {
        if (ScheduleTodayText is null)
        {
            return;
        }

        var date = ScheduleCalendar.SelectedDate?.Date ?? DateTime.Today;
        if (ScheduleSelectedDateText is not null)
        {
            ScheduleSelectedDateText.Text = date == DateTime.Today
                ? $"Today · {date:dd.MM.yyyy}"
                : date.ToString("dddd · dd.MM.yyyy");
        }

        var items = _channel.Schedule
            .Where(x => x.Enabled && (x.RepeatDaily || (x.RepeatWeekly && x.StartTime.DayOfWeek == date.DayOfWeek) || (!x.RepeatDaily && !x.RepeatWeekly && x.StartTime.Date == date)))
            .OrderBy(x => x.StartTime.TimeOfDay)
            .ToList();

        ScheduleTodayText.Text = $"{items.Count} item{(items.Count == 1 ? string.Empty : "s")}";

        var scheduler = new SchedulerService();
        var next = scheduler.GetNext(_channel, DateTime.Now);
        ScheduleNextText.Text = next is null ? "None" : $"{next.StartTime:HH:mm} {next.Title}";

        // Missing files take priority over overlaps in the warning. An overlap is a group of
        // enabled items with the same start time, so three items at 20:00 count as one overlap.
        var missing = _channel.Schedule.Count(x => x.Enabled && (string.IsNullOrWhiteSpace(x.FilePath) || !File.Exists(x.FilePath)));
        var overlaps = _channel.Schedule.Where(x => x.Enabled).GroupBy(x => x.StartTime).Count(g => g.Count() > 1);
        ScheduleWarningText.Text = missing > 0 ? $"{missing} missing file(s)" : overlaps > 0 ? $"{overlaps} overlap(s)" : "None";
    }

    /// <summary>
    /// Profile fields are checked first and nothing is written if they are invalid. The name is
    /// written before the output is validated, and the other fields before the fallback check, so a
    /// stop on either leaves those values on the channel. DialogResult is set to true only at the
    /// end.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (ProfileCombo.SelectedItem is TranscodingProfile selectedProfile && !TryReadProfile(selectedProfile))
        {
            return;
        }

        _channel.Name = NameText.Text.Trim();
        var networkOutput = NetworkOutputText.Text.Trim();
        var validation = NetworkOutputService.Validate(networkOutput);
        if (!validation.IsValid)
        {
            MessageBox.Show(validation.Message, "Network output", MessageBoxButton.OK, MessageBoxImage.Warning);
            EditorTabs.SelectedIndex = 3;
            return;
        }

        _channel.OutputUrl = networkOutput;
        _channel.LoopPlaylist = LoopCheck.IsChecked == true;
        _channel.AutoRestart = RestartCheck.IsChecked == true;
        _channel.Overlay.LogoEnabled = LogoCheck.IsChecked == true;
        _channel.Overlay.LogoPath = LogoPathText.Text.Trim();
        _channel.Overlay.LogoPosition = ComboTagValue(LogoPositionCombo, "TopRight");
        _channel.Overlay.LogoWidth = (int)LogoSizeSlider.Value;
        _channel.AudioControl.Muted = AudioMuteCheck.IsChecked == true;
        _channel.AudioControl.GainDb = AudioGainSlider.Value;
        _channel.AudioControl.NormalizeLoudness = AudioNormalizeCheck.IsChecked == true;
        _channel.AudioControl.ChannelMode = ComboValue(AudioModeCombo, "Stereo");
        _channel.EmergencyFallbackEnabled = FallbackCheck.IsChecked == true;
        _channel.EmergencyFallbackPath = FallbackPathText.Text.Trim();

        if (_channel.EmergencyFallbackEnabled && (string.IsNullOrWhiteSpace(_channel.EmergencyFallbackPath) || !File.Exists(_channel.EmergencyFallbackPath)))
        {
            MessageBox.Show("Select a valid emergency fallback video or disable the fallback option.", "Emergency fallback", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ProfileCombo.SelectedItem is TranscodingProfile controlledProfile)
        {
            _channel.ActiveTranscodingProfileId = controlledProfile.Id;
            _channel.ApplyActiveProfile();
        }

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Accepts only integers above zero, so "0" or "-5" fail, and shows a message naming the field.
    /// </summary>
    private static bool TryPositiveInt(string text, string label, out int value)
    {
        if (int.TryParse(text.Trim(), out value) && value > 0)
        {
            return true;
        }

        MessageBox.Show($"Enter a valid positive number for {label}.", "Transcoding profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Uses the selected item's content, or else the typed text of an editable combo, or else the
    /// fallback.
    /// </summary>
    private static string ComboValue(ComboBox combo, string fallback)
    {
        return (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? (combo.Text.Trim() is { Length: > 0 } text ? text : fallback);
    }

    private static string ComboTagValue(ComboBox combo, string fallback)
    {
        return (combo.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? fallback;
    }

    /// <summary>
    /// Tags are compared ignoring case; with no match, the combo selects the item at fallbackIndex.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string value, int fallbackIndex)
    {
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        combo.SelectedIndex = fallbackIndex;
    }

    /// <summary>
    /// Maps a font name, ignoring case and surrounding spaces, to its canonical spelling, so "
    /// georgia " gives "Georgia"; blank or unknown names give "Arial".
    /// </summary>
    private static string FriendlyTickerFont(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "Arial" : value.Trim().ToLowerInvariant() switch
        {
            "segoe ui" => "Segoe UI",
            "verdana" => "Verdana",
            "georgia" => "Georgia",
            "times new roman" => "Times New Roman",
            "consolas" => "Consolas",
            "trebuchet ms" => "Trebuchet MS",
            _ => "Arial"
        };
    }

    /// <summary>
    /// Same mapping for colours: known names are returned in title case, while blank or unknown
    /// values give "White".
    /// </summary>
    private static string FriendlyTickerColor(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? "White" : value.Trim().ToLowerInvariant() switch
        {
            "yellow" => "Yellow",
            "cyan" => "Cyan",
            "lime" => "Lime",
            "orange" => "Orange",
            "magenta" => "Magenta",
            "red" => "Red",
            _ => "White"
        };
    }

    /// <summary>
    /// Matches by displayed content ignoring case; with no match the value is put into the combo's
    /// text, so an editable combo keeps a value that is not in its list.
    /// </summary>
    private static void SelectCombo(ComboBox combo, string value)
    {
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        combo.Text = value;
    }
}
