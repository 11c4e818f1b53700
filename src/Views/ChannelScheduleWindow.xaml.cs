/*
 * Edits one channel's schedule list in place and persists it through the injected save callback. A
 * ten-second timer redraws the 24-hour timeline, which comes from the movie automation cycle when
 * that is enabled and from SchedulerService slots otherwise. Selecting a rules row loads that item
 * into the editor and sets _editing. Saving builds a fresh ScheduleItem, probes the media length,
 * checks for conflicts, and then replaces or appends the item, undoing the change if the save
 * callback throws. _busy stops a second save, or a delete, from starting while a save is still
 * awaiting.
 */
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class ChannelScheduleWindow : Window
{
    /// <summary>
    /// The Schedule list of this object is mutated directly, before the save callback runs.
    /// </summary>
    private readonly Channel _channel;
    /// <summary>
    /// Awaited after each add, edit or delete; when it throws, the list change is reverted.
    /// </summary>
    private readonly Func<Task> _save;
    /// <summary>
    /// Invoked only after this window has closed; see Automation_Click.
    /// </summary>
    private readonly Action _openAutomation;
    private readonly FfprobeService _probe = new();
    /// <summary>
    /// Ticks every 10 s so that live, handled and next statuses follow the clock.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Item loaded in the editor; null means the next save appends a new item.
    /// </summary>
    private ScheduleItem? _editing;
    /// <summary>
    /// True while Save_Click awaits the probe or the save callback.
    /// </summary>
    private bool _busy;

    public ChannelScheduleWindow(Channel channel, Func<Task> save, Action openAutomation)
    {
        _channel = channel;
        _save = save;
        _openAutomation = openAutomation;
        InitializeComponent();
        ScheduleTitle.Text = "Raspored · " + channel.Name;
        ResetEditor();
        RefreshViews();
        _clock.Tick += (_, _) => RefreshTimeline();
        _clock.Start();
        // Stops the timer so ticks no longer refresh a closed window.
        Closed += (_, _) => _clock.Stop();
    }

    private void RefreshViews()
    {
        // Rows are wrapped in RuleRow and sorted by start. Save_Click casts ItemsSource back to
        // RuleRow[], so it must stay an array of that type.
        RulesGrid.ItemsSource = _channel.Schedule.OrderBy(item => item.StartTime)
            .Select(item => new RuleRow(item)).ToArray();
        RefreshTimeline();
    }

    private void ScheduleGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not DataGrid grid) return;
        // Stretches the title column to fill the grid. For example, a 700 px timeline with three
        // 130 px columns gets max(160, 700 − 390 − 24) = 286 px.
        var title = ReferenceEquals(grid, TimelineGrid) ? TimelineTitleColumn : RuleTitleColumn;
        if (title is null) return;
        var fixedWidth = grid.Columns.Where(column => !ReferenceEquals(column, title)).Sum(column => column.Width.Value);
        title.Width = Math.Max(title.MinWidth, e.NewSize.Width - fixedWidth - 24);
    }

    private void RefreshTimeline()
    {
        var now = DateTime.Now;
        if (_channel.MovieAutomation.Enabled)
        {
            var automation = _channel.MovieAutomation;
            // Asks for enough cycles to cover a day. A 90 min interval gives 2 + ceil(1440/90) =
            // 18 rows; intervals below 30 count as 30, so the maximum is 50.
            var count = 2 + (int)Math.Ceiling(1_440d / Math.Max(30, automation.RepeatIntervalMinutes));
            var nextMovie = MovieAutomationService.GetNextMovieStart(automation, now);
            NowAndNext.Text = $"Filmski ciklus · {_channel.CurrentVideo}" +
                $"     |     Sledeći film · {nextMovie:dd.MM. HH:mm}";
            // Keeps rows that start within 24 h and are either upcoming or currently playing, so a
            // cycle that began earlier still shows.
            TimelineGrid.ItemsSource = MovieAutomationService.BuildSchedule(automation, now, count)
                .Where(row => row.StartTime < now.AddHours(24)
                    && (row.StartTime >= now || row.Status is "Playing" or "On air")).Select(row => new
                {
                    Start = row.StartTime.ToString("dd.MM. HH:mm:ss"),
                    End = (row.StartTime + row.DurationValue).ToString("dd.MM. HH:mm:ss"),
                    Title = row.Type == "Waiting Screen" ? "Ekran čekanja" : row.Title,
                    Status = row.Status is "Playing" or "On air" ? "Trenutni ciklus" : "Planirano"
                }).ToArray();
            return;
        }
        var slots = SchedulerService.GetTimeline(_channel.Schedule, now, now.AddHours(24));
        // Takes the first slot in the returned order that does not start in the past.
        var next = slots.FirstOrDefault(slot => slot.Start >= now);
        var nextText = next is null ? "Nema termina u naredna 24 sata"
            : $"Sledeće · {next.Start:dd.MM. HH:mm} · {next.Item.Title}";
        NowAndNext.Text = "Sada · " + _channel.CurrentVideo + "     |     " + nextText;
        TimelineGrid.ItemsSource = slots.Select(slot => new
        {
            Start = slot.Start.ToString("dd.MM. HH:mm:ss"),
            End = slot.Item.Duration > TimeSpan.Zero ? slot.End.ToString("dd.MM. HH:mm:ss") : "—",
            Title = slot.Item.Title,
            Status = !File.Exists(slot.Item.FilePath) ? "Nedostaje fajl"
                : slot.Item.ActiveOccurrence == slot.Start ? "Uživo"
                : slots.Any(other => other != slot && other.Start < slot.End && slot.Start < other.End) ? "Preklapanje"
                : slot.Item.LastHandledOccurrence == slot.Start ? "Obrađeno"
                : "Zakazano"
        }).ToArray();
    }

    private void ResetEditor()
    {
        _editing = null;
        RulesGrid.SelectedItem = null;
        // Five minutes ahead, so an untouched one-time draft still passes the future-start check
        // in Save_Click.
        var draft = DateTime.Now.AddMinutes(5);
        RuleTitle.Text = RulePath.Text = string.Empty;
        RuleDate.SelectedDate = draft.Date;
        RuleTime.Text = draft.ToString("HH:mm:00");
        // Index 0 means once, interrupt and skip missed.
        RuleRepeat.SelectedIndex = RuleTransition.SelectedIndex = RuleMissed.SelectedIndex = 0;
        RuleEnabled.IsChecked = true;
        DeleteRuleButton.IsEnabled = false;
        Feedback.Text = string.Empty;
    }

    private void New_Click(object sender, RoutedEventArgs e) => ResetEditor();

    private void RuleSelected(object sender, SelectionChangedEventArgs e)
    {
        if (RulesGrid.SelectedItem is not RuleRow row) return;
        var item = row.Item;
        _editing = item;
        RuleTitle.Text = item.Title;
        RulePath.Text = item.FilePath;
        RuleDate.SelectedDate = item.StartTime.Date;
        RuleTime.Text = item.StartTime.ToString("HH:mm:ss");
        // Daily takes priority if both repeat flags are set.
        RuleRepeat.SelectedIndex = item.RepeatDaily ? 1 : item.RepeatWeekly ? 2 : 0;
        // Assumes the combo item order matches the enum's numeric values.
        RuleTransition.SelectedIndex = (int)item.Transition;
        RuleMissed.SelectedIndex = (int)item.WhenMissed;
        RuleEnabled.IsChecked = item.Enabled;
        DeleteRuleButton.IsEnabled = true;
        Feedback.Text = item.Duration > TimeSpan.Zero ? $"Trajanje {item.Duration:c}" : "Proveri fajl i trajanje pre čuvanja.";
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Izaberi sadržaj za emitovanje",
            Filter = "Medijski fajlovi|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.webm;*.mp3;*.m4a;*.wav;*.flac|Svi fajlovi|*.*"
        };
        if (dialog.ShowDialog(this) != true) return;
        RulePath.Text = dialog.FileName;
        if (string.IsNullOrWhiteSpace(RuleTitle.Text))
            RuleTitle.Text = Path.GetFileNameWithoutExtension(dialog.FileName);
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var path = RulePath.Text.Trim();
        // Accepts "7:05" or "07:05:30" style input, and the value must be under one day.
        if (RuleDate.SelectedDate is not DateTime date || !TimeSpan.TryParseExact(
            RuleTime.Text.Trim(), [@"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss"],
            CultureInfo.InvariantCulture, out var time) || time >= TimeSpan.FromDays(1))
        {
            Feedback.Text = "Izaberi datum i unesi vreme kao HH:mm ili HH:mm:ss.";
            return;
        }
        var startTime = date.Date.Add(time);
        bool enabled = RuleEnabled.IsChecked == true;
        // A missing file is tolerated only when saving an existing item that is disabled.
        if (!File.Exists(path) && (enabled || _editing is null)) { Feedback.Text = "Fajl ne postoji. Izaberi ispravan izvor."; return; }
        if (RuleEnabled.IsChecked == true && RuleRepeat.SelectedIndex == 0 && startTime <= DateTime.Now)
        { Feedback.Text = "Jednokratni termin mora biti u budućnosti."; return; }
        // Refuses local times skipped by a clock change.
        if (TimeZoneInfo.Local.IsInvalidTime(DateTime.SpecifyKind(startTime, DateTimeKind.Unspecified)))
        { Feedback.Text = "Izabrano vreme ne postoji zbog pomeranja sata."; return; }

        // Captured locally because a selection change during the awaits below can replace
        // _editing.
        var editing = _editing;
        // A new object, so the original stays untouched and can be put back if saving fails.
        var draft = new ScheduleItem
        {
            Id = editing?.Id ?? Guid.NewGuid(),
            Title = string.IsNullOrWhiteSpace(RuleTitle.Text) ? Path.GetFileNameWithoutExtension(path) : RuleTitle.Text.Trim(),
            FilePath = path, StartTime = startTime, Enabled = enabled,
            RepeatDaily = RuleRepeat.SelectedIndex == 1, RepeatWeekly = RuleRepeat.SelectedIndex == 2,
            Transition = (ScheduleTransition)Math.Max(0, RuleTransition.SelectedIndex),
            WhenMissed = (MissedScheduleAction)Math.Max(0, RuleMissed.SelectedIndex)
        };
        _busy = true;
        SaveRuleButton.IsEnabled = false;
        Feedback.Text = "Proveravam fajl i raspored…";
        try
        {
            // Only enabled or new items are probed. A disabled edit keeps the old duration only
            // when the path is unchanged; otherwise Duration keeps ScheduleItem's default.
            if (draft.Enabled || editing is null)
            {
                var probe = await _probe.GetMediaInfoAsync(BundledFfmpegPaths.FfprobePath, path);
                if ((!probe.HasVideo && !probe.HasAudio) || probe.Duration <= TimeSpan.Zero)
                {
                    Feedback.Text = "Fajl ne može da se otvori ili trajanje nije dostupno.";
                    return;
                }
                draft.Duration = probe.Duration;
            }
            else if (editing.FilePath == path) draft.Duration = editing.Duration;
            // Conflicts are checked against the current schedule, which still contains the
            // original item when editing.
            if (SchedulerService.FindConflict(draft, _channel.Schedule, DateTime.Now) is { } conflict)
            {
                Feedback.Text = $"Preklapanje sa „{conflict.Item.Title}“ · {conflict.Start:dd.MM. HH:mm:ss}–{conflict.End:dd.MM. HH:mm:ss}.";
                return;
            }
            // An item currently on air cannot be changed.
            if (editing?.ActiveOccurrence is not null) { Feedback.Text = "Sačekaj da se ovaj termin završi pre izmene."; return; }
            // The handled marker carries over only if the start and file are unchanged, so a
            // changed slot is not treated as already handled.
            if (editing is not null && editing.StartTime == draft.StartTime && editing.FilePath == draft.FilePath)
                draft.LastHandledOccurrence = editing.LastHandledOccurrence;
            // Replacing at the old index keeps the item's position; new items go to the end.
            var oldIndex = editing is null ? -1 : _channel.Schedule.IndexOf(editing);
            if (oldIndex >= 0) _channel.Schedule[oldIndex] = draft; else _channel.Schedule.Add(draft);
            try { await _save(); }
            catch
            {
                // Restores the previous state, then rethrows so the outer catch reports the
                // message.
                if (oldIndex >= 0) _channel.Schedule[oldIndex] = editing!;
                else _channel.Schedule.Remove(draft);
                throw;
            }
            RefreshViews();
            // Setting SelectedItem fires RuleSelected, which sets _editing to draft and rewrites
            // Feedback, so the message on the next line is set afterwards.
            RulesGrid.SelectedItem = ((RuleRow[])RulesGrid.ItemsSource).First(row => row.Item == draft);
            Feedback.Text = $"Sačuvano · {draft.Title} · {draft.Duration:c}";
        }
        catch (Exception ex) { Feedback.Text = "Čuvanje nije uspelo · " + ex.Message; }
        finally
        {
            _busy = false;
            SaveRuleButton.IsEnabled = true;
        }
    }

    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Requires a loaded item that is not on air.
        if (_busy || _editing is not { ActiveOccurrence: null } item) return;
        if (MessageBox.Show(this, $"Ukloniti termin „{item.Title}“?", "Raspored",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        var index = _channel.Schedule.IndexOf(item);
        if (index < 0) return;
        _channel.Schedule.RemoveAt(index);
        try { await _save(); }
        catch (Exception ex) { _channel.Schedule.Insert(index, item); Feedback.Text = ex.Message; return; }
        ResetEditor(); RefreshViews(); Feedback.Text = "Termin je uklonjen iz rasporeda.";
    }

    /// <summary>
    /// Adapts a ScheduleItem to the rules grid columns, mapping the repeat flags and Enabled to
    /// display text.
    /// </summary>
    private sealed record RuleRow(ScheduleItem Item)
    {
        public string Title => Item.Title;
        public DateTime StartTime => Item.StartTime;
        public string Repeat => Item.RepeatDaily ? "Dnevno" : Item.RepeatWeekly ? "Nedeljno" : "Jednom";
        public string Status => Item.Enabled ? "Da" : "Ne";
    }

    private void Logs_Click(object sender, RoutedEventArgs e) =>
        new LogsWindow(_channel.Name) { Owner = this }.Show();

    private void Automation_Click(object sender, RoutedEventArgs e)
    {
        Close();
        // Queued on the dispatcher, so it runs after Close has finished.
        Dispatcher.BeginInvoke(_openAutomation);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
