/*
 * Edits a channel's repeating movie broadcast in a dialog. The form is loaded from the channel's
 * settings, and each edit rebuilds a draft through TryBuild and shows upcoming showings from
 * MovieAutomationService. Browsing probes the chosen file and can extract a poster frame. Saving
 * probes the film again, checks it fits the repeat interval, and then writes the draft and planned
 * start back to the channel. A busy flag blocks browse, remove, schedule and save while a probe or
 * save is running, and a failed save restores the previous settings.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class MovieLoopWindow : Window
{
    private readonly Channel _channel;
    /// <summary>
    /// Asked twice in Save_Click, before and after the awaited probe, because the channel can be
    /// started in between.
    /// </summary>
    private readonly Func<bool> _isRunning;
    /// <summary>
    /// Persists the channel; called only after the draft and planned start are assigned.
    /// </summary>
    private readonly Func<Task> _save;
    private readonly Action _openSchedule;
    private readonly FfprobeService _probe = new();
    /// <summary>
    /// Film length in seconds from the last probe or stored settings; copied into every draft.
    /// </summary>
    private double _duration;
    /// <summary>
    /// Stays false while the constructor fills the controls, so their change handlers don't rebuild
    /// the preview on every assignment.
    /// </summary>
    private bool _ready;
    private bool _busy;
    /// <summary>
    /// Path of the poster frame, or empty when there is none.
    /// </summary>
    private string _poster = string.Empty;

    public MovieLoopWindow(Channel channel, Func<bool> isRunning, Func<Task> save, Action openSchedule)
    {
        _channel = channel;
        _isRunning = isRunning;
        _save = save;
        _openSchedule = openSchedule;
        InitializeComponent();

        channel.EnsureMovieAutomation();
        var automation = channel.MovieAutomation;
        // Without a stored anchor, the first start defaults to one minute from now.
        var start = automation.AnchorStartLocal ?? DateTime.Now.AddMinutes(1);

        HeaderText.Text = $"Filmska automatizacija · {channel.Name}";
        LoopEnabled.IsChecked = automation.Enabled;
        FilmPath.Text = automation.MovieFilePath;
        FilmTitle.Text = automation.Title;
        FirstDate.SelectedDate = start.Date;
        FirstTime.Text = start.ToString("HH:mm:ss");
        RepeatMinutes.Text = automation.RepeatIntervalMinutes.ToString();
        UsePoster.IsChecked = automation.AutoPoster;
        WaitingScreen.IsChecked = automation.WaitingScreenEnabled;
        ShowCountdown.IsChecked = automation.CountdownEnabled;
        // Shown as on only when the planned start equals the anchor, the same test Save_Click uses
        // to decide whether to clear the planned start.
        AutoStartFilmChannel.IsChecked =
            channel.PlannedStart.HasValue &&
            automation.AnchorStartLocal.HasValue &&
            channel.PlannedStart.Value == automation.AnchorStartLocal.Value;
        _duration = automation.DurationSeconds;
        _poster = automation.PreviewImagePath;
        DisplayPoster();
        UpdateFilmButtons();

        _ready = true;
        RefreshCycle();
    }

    /// <summary>
    /// Gives the film column the grid width left over after a fixed allowance, never below its
    /// minimum width.
    /// </summary>
    private void CyclesGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (FilmColumn != null)
            FilmColumn.Width =
                Math.Max(FilmColumn.MinWidth, e.NewSize.Width - 351);
    }

    private void DraftChanged(object sender, RoutedEventArgs e) { if (_ready) RefreshCycle(); }

    /// <summary>
    /// Returns false when the date, time or interval can't be parsed or is out of range, or when
    /// the start falls in a local clock gap. The draft is assigned in every case.
    /// </summary>
    private bool TryBuild(out MovieAutomationSettings draft)
    {
        var current = _channel.MovieAutomation;
        var path = FilmPath.Text.Trim();
        var metadata = MovieAutomationService.GuessMetadata(path);
        draft = new MovieAutomationSettings
        {
            Enabled = LoopEnabled.IsChecked == true,
            MovieFilePath = path,
            Title = string.IsNullOrWhiteSpace(FilmTitle.Text) ? metadata.Title : FilmTitle.Text.Trim(),
            Year = current.MovieFilePath == path ? current.Year : metadata.Year,
            Genre = current.MovieFilePath == path ? current.Genre : metadata.Genre,
            Description = current.MovieFilePath == path ? current.Description : metadata.Description,
            DurationSeconds = _duration,
            AutoMetadata = current.AutoMetadata,
            AutoPoster = UsePoster.IsChecked == true,
            AutoEpg = current.AutoEpg,
            WaitingScreenEnabled = WaitingScreen.IsChecked == true,
            CountdownEnabled = ShowCountdown.IsChecked == true,
            PreviewImagePath = _poster
        };

        // An empty and disabled form is accepted without any start time. It clears the film data
        // and keeps the old interval, so a removal can be saved even while the time fields are
        // invalid.
        if (path.Length == 0 && !draft.Enabled)
        {
            draft.Title = string.Empty;
            draft.Year = null;
            draft.Genre = "Movie";
            draft.Description = string.Empty;
            draft.DurationSeconds = 0;
            draft.PreviewImagePath = string.Empty;
            draft.RepeatIntervalMinutes = current.RepeatIntervalMinutes;
            return true;
        }

        if (FirstDate.SelectedDate is not DateTime date ||
            !TimeSpan.TryParse(FirstTime.Text.Trim(), out var time) ||
            time < TimeSpan.Zero || time >= TimeSpan.FromDays(1) ||
            !int.TryParse(RepeatMinutes.Text.Trim(), out var repeat) ||
            repeat is < 30 or > 10080)
            return false;

        draft.AnchorStartLocal = date.Date + time;
        draft.RepeatIntervalMinutes = repeat;
        // Rejects wall-clock times skipped when clocks move forward. Unspecified kind makes the
        // check read the value as local time.
        return !TimeZoneInfo.Local.IsInvalidTime(
            DateTime.SpecifyKind(draft.AnchorStartLocal.Value, DateTimeKind.Unspecified));
    }

    private void RefreshCycle()
    {
        var current = _channel.MovieAutomation;
        // Reflects the saved settings, not the draft being edited.
        ModeText.Text = current.Enabled
            ? "Aktivan režim · filmski ciklus"
            : "Aktivan režim · plejlista i zakazani termini";
        if (!TryBuild(out var draft) ||
            MovieAutomationService.Validate(draft) != null ||
            !draft.Enabled)
        {
            CyclesGrid.ItemsSource = null;
            // Because the draft is assigned even when TryBuild fails, this still distinguishes bad
            // input from a disabled cycle.
            CycleStatus.Text = draft.Enabled
                ? "Unesi ispravne podatke da vidiš naredna emitovanja."
                : "Filmski ciklus je isključen u ovom nacrtu.";
            return;
        }
        var now = DateTime.Now;
        var next = MovieAutomationService.GetNextMovieStart(draft, now);
        CycleStatus.Text =
            $"Trajanje {TimeSpan.FromSeconds(draft.DurationSeconds):c}    ·    " +
            $"Sledeći početak {next:dd.MM.yyyy HH:mm:ss}";
        CyclesGrid.ItemsSource = MovieAutomationService
            .BuildSchedule(draft, now, 4)
            .Select(row =>
            {
                var when = row.StartTime.ToString("dd.MM. HH:mm:ss");
                // Maps service rows to display rows, renaming waiting-screen rows and marking rows
                // with a "Playing" or "On air" status as the current cycle.
                var title = row.Type == "Waiting Screen"
                    ? "Ekran čekanja" : row.Title;
                var length = row.DurationValue.ToString("c");
                var state = (row.Status == "Playing" || row.Status == "On air")
                    ? "Trenutni ciklus" : "Planirano";
                return new { Start = when, Title = title, Duration = length, Status = state };
            }).ToArray();
    }

    private async void Browse_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var picker = new OpenFileDialog
        {
            Title = "Izaberi film",
            Filter = "Video fajlovi|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.webm|Svi fajlovi|*.*"
        };
        if (picker.ShowDialog(this) != true) return;
        SetBusy(true);
        Feedback.Text = "Proveravam film…";
        try
        {
            var media = await _probe.GetMediaInfoAsync(
                BundledFfmpegPaths.FfprobePath, picker.FileName);
            // Rejects files without video or with no known duration; the early return still clears
            // the busy flag in finally.
            if (!media.HasVideo || media.Duration <= TimeSpan.Zero)
            {
                Feedback.Text = "Fajl nema čitljiv video ili trajanje nije dostupno.";
                return;
            }
            // A frame is extracted only when the poster option is checked; a null result becomes
            // an empty path.
            var poster = UsePoster.IsChecked == true
                ? await MovieAutomationService.CreatePreviewFrameAsync(
                    BundledFfmpegPaths.FfmpegPath, picker.FileName, media.Duration) ?? string.Empty
                : string.Empty;
            // Captured before the path is replaced, so the cycle is switched on automatically for
            // a first film but not for a replacement.
            var wasEmpty = string.IsNullOrWhiteSpace(FilmPath.Text);
            _duration = media.Duration.TotalSeconds;
            _poster = poster;
            // The button labels update when SetBusy(false) runs in finally.
            FilmPath.Text = picker.FileName;
            FilmTitle.Text =
                MovieAutomationService.GuessMetadata(picker.FileName).Title;
            if (wasEmpty) LoopEnabled.IsChecked = true;
            DisplayPoster();
            Feedback.Text =
                $"Film je proveren · trajanje {media.Duration:c}. Klikni „Proveri i sačuvaj“.";
            RefreshCycle();
        }
        catch (Exception ex)
        {
            Feedback.Text = ex.Message;
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Clears only the form. The channel's settings change on save, where this empty, disabled form
    /// passes TryBuild's early branch.
    /// </summary>
    private void RemoveFilm_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        FilmPath.Clear();
        FilmTitle.Clear();
        _duration = 0;
        _poster = string.Empty;
        AutoStartFilmChannel.IsChecked = false;
        LoopEnabled.IsChecked = false;
        DisplayPoster();
        UpdateFilmButtons();
        RefreshCycle();
        Feedback.Text =
            "Klikni „Proveri i sačuvaj“ da ukloniš film i isključiš filmski ciklus ili izaberi drugi film.";
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        SaveFilmButton.IsEnabled = !busy;
        UpdateFilmButtons();
    }

    private void UpdateFilmButtons()
    {
        var hasFilm = !string.IsNullOrWhiteSpace(FilmPath.Text);
        BrowseFilmButton.Content = hasFilm ? "Zameni film" : "Izaberi film";
        BrowseFilmButton.IsEnabled = !_busy;
        RemoveFilmButton.IsEnabled = !_busy && hasFilm;
    }

    private void DisplayPoster()
    {
        PosterImage.Source = null;
        if (File.Exists(_poster))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file at EndInit, so the image file is not kept open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.GetFullPath(_poster));
                image.EndInit();
                PosterImage.Source = image;
            }
            catch (Exception) { }
        }
        PosterHint.Visibility = PosterImage.Source == null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Mode changes are refused while the channel is running.
        if (_isRunning())
        {
            Feedback.Text = "Zaustavi kanal pre promene filmskog režima.";
            return;
        }
        if (LoopEnabled.IsChecked == true &&
            string.IsNullOrWhiteSpace(FilmPath.Text))
        {
            Feedback.Text = "Izaberi film da uključiš filmsku automatizaciju.";
            return;
        }
        if (!TryBuild(out var draft))
        {
            Feedback.Text = "Unesi važeći datum, vreme i razmak od 30 do 10080 minuta.";
            return;
        }
        SetBusy(true);
        // Snapshot used to roll back the in-memory channel if probing or saving throws.
        var previous = _channel.MovieAutomation;
        var previousStart = _channel.PlannedStart;
        try
        {
            if (draft.Enabled)
            {
                // Probes the film again so the stored duration comes from the file as it is now,
                // not from the earlier browse.
                var media = await _probe.GetMediaInfoAsync(
                    BundledFfmpegPaths.FfprobePath, draft.MovieFilePath);
                if (!media.HasVideo || media.Duration <= TimeSpan.Zero)
                {
                    Feedback.Text = "Izaberi film sa čitljivim videom i poznatim trajanjem.";
                    return;
                }
                draft.DurationSeconds = media.Duration.TotalSeconds;
                // The film must fit in the interval: a 7200-second film needs at least 120
                // minutes.
                if (draft.DurationSeconds > draft.RepeatIntervalMinutes * 60)
                {
                    Feedback.Text =
                        $"Film traje {media.Duration:c}. Povećaj razmak između početaka.";
                    return;
                }
                if (AutoStartFilmChannel.IsChecked == true &&
                    draft.AnchorStartLocal <= DateTime.Now)
                {
                    Feedback.Text = "Za automatsko pokretanje izaberi početak u budućnosti.";
                    return;
                }
            }
            // Checked again because the awaited probe gives the channel time to start.
            if (_isRunning())
            {
                Feedback.Text = "Kanal je u međuvremenu pokrenut. Zaustavi ga pre čuvanja.";
                return;
            }
            _channel.MovieAutomation = draft;
            // Auto-start sets the planned start to the anchor. Otherwise the planned start is
            // cleared only if it was the previous anchor, so a start set elsewhere is kept.
            if (draft.Enabled && AutoStartFilmChannel.IsChecked == true)
                _channel.PlannedStart = draft.AnchorStartLocal;
            else if (previous.AnchorStartLocal.HasValue &&
                     previousStart == previous.AnchorStartLocal)
                _channel.PlannedStart = null;
            await _save();
            _duration = draft.DurationSeconds;
            Feedback.Text = draft.Enabled
                ? (_channel.PlannedStart is DateTime start
                    ? $"Sačuvano · kanal se pokreće {start:dd.MM.yyyy HH:mm:ss}."
                    : "Sačuvano. Kad pokreneš kanal, emitovaće se prema filmskom ciklusu.")
                : "Sačuvano. Kanal će koristiti plejlistu i zakazane termine.";
            RefreshCycle();
        }
        catch (Exception ex)
        {
            // Restores both values, so a throw from the save leaves the channel as it was before.
            _channel.MovieAutomation = previous;
            _channel.PlannedStart = previousStart;
            Feedback.Text = "Čuvanje nije uspelo · " + ex.Message;
        }
        finally { SetBusy(false); }
    }

    private void Schedule_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        Close();
        // Queued on the dispatcher, so the schedule opens after this window's close has been
        // processed.
        Dispatcher.BeginInvoke(_openSchedule);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
