/*
 * Connects the main window's buttons and dialogs to a shared channel engine, the channel view
 * model and per-channel TCP port servers. Loading sets things up in order, then auto-starts
 * eligible channels. Loading, Start and Restart all go through TryStart, which blocks duplicate
 * starts with the starting set and gives up quietly when a stop request or window close arrives
 * while it awaits. Stop, restart, delete and closing all work on these sets, the
 * restart-cancellation map and the start-time map, so a new action must update them the same way.
 * Backups read and write only channels.json and settings.json.
 */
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
/*
 * Refreshes the main window from the selected channel. UpdateWorkspaceState gathers state from the
 * view model, the engine and the start/restart tracking collections, then sets button enablement,
 * playlist panels, the start summary and the status badge. Along the way it calls
 * UpdateOperationalStatus, which picks the card's title, message and colour from the channel's
 * Status text, its recent log and its output URL. Both methods set WPF controls directly, so they
 * must run on the UI thread.
 */
/*
 * Moves the dragged playlist rows of the selected channel onto the row they are dropped on, or to
 * the end when dropped on empty space, keeping their current relative order. It then renumbers,
 * recalculates the schedule, saves, and restores the selection and summary.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;
using TVChannelStudio.App.ViewModels;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using Microsoft.Win32;
using System.Text;
using TVChannelStudio.App.Views;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime;
using System.Security.Principal;

namespace TVChannelStudio.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every handler here, so IsRunning answers from the same engine state that
    /// StartAsync, StopAsync and StopAllAsync change.
    /// </summary>
    private readonly ChannelEngineService _engine;
    private readonly MainViewModel _viewModel = new();
    private readonly LoggingService _logs = new();
    private readonly AppSettingsService _settingsService;
    private readonly LicenseService _licenseService;
    private readonly ConfidenceMonitorService _confidenceMonitor = new();
    private readonly NvidiaGpuService _gpuService = new();
    private readonly WindowsGpuCounterService _windowsGpu = new();
    private readonly SystemPerformanceService _systemPerformanceService = new();
    private readonly FfprobeService _ffprobeService = new();
    private readonly FfmpegService _ffmpegService = new();
    private readonly SchedulerService _scheduler = new();
    private readonly DispatcherTimer _workspaceTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _confidenceUiTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly DispatcherTimer _licenseValidationTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly CancellationTokenSource _scheduleLifetime = new();
    private readonly HashSet<Guid> _startingChannels = [];
    private readonly HashSet<Guid> _stopRequested = [];
    private readonly HashSet<Guid> _programScheduleDispatch = [];
    private readonly ConcurrentDictionary<Guid, DateTime> _channelStartedUtc = new();
    private readonly ConcurrentDictionary<Guid, int> _restartAttempts = new();
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _restartInProgress = new();
    private readonly Dictionary<Guid, System.Diagnostics.Process> _streamPreviewProcesses = new();
    private readonly Dictionary<Guid, PreviewPlayerWindow> _previewWindows = new();
    private readonly Dictionary<Guid, CancellationTokenSource> _thumbnailRequests = new();
    private AppSettings _settings = new();
    private Guid? _confidenceChannelId;
    private string _healthAudioMode = "WAITING";
    private double _vuLeftDisplayed = -60d;
    private double _vuRightDisplayed = -60d;
    private long _workspaceTicks;
    private Point _playlistDragStart;
    private string? _inlinePreviewPath;
    private bool _manualClosing, _shutdownCompleted, _deletingChannel, _savingShuffle, _channelTestRunning;
    private bool _schedulerCheckInProgress, _runtimeLicenseCheckInProgress, _syncingPlaylistStartControls, _updatingConfidenceCheck;

    /// <summary>
    /// App hands over the licence service whose check has passed and the settings service. The
    /// engine's events are marshalled to the UI thread: a channel that exits with an error is
    /// restarted when AutoRestart is on, and a finished scheduled program is recorded as handled.
    /// </summary>
    public MainWindow(LicenseService licenseService, AppSettingsService settingsService)
    {
        _licenseService = licenseService;
        _settingsService = settingsService;
        _engine = new ChannelEngineService(_logs);
        InitializeComponent();
        LocalizationService.Apply(this);
        DataContext = _viewModel;
        _workspaceTimer.Tick += WorkspaceTimer_Tick;
        _confidenceUiTimer.Tick += (_, _) => UpdateConfidenceMonitor();
        _licenseValidationTimer.Tick += RuntimeLicenseValidationTimer_Tick;
        _engine.ChannelExited += (channel, error) => Dispatcher.InvokeAsync(() => RestartAfterExitAsync(channel, error));
        _engine.ScheduledItemFinished += (channel, item) => Dispatcher.InvokeAsync(() => FinishProgramRunAsync(channel, item));
        _engine.CurrentItemChanged += _ => Dispatcher.InvokeAsync(() => { RecalculateSchedule(); UpdateWorkspaceState(); });
    }

    /// <summary>
    /// The order matters: _settings must be loaded before TryStart and ResolveFfprobePath read it,
    /// and the view model's channels must exist before the auto-start loop walks them. Timers start
    /// only after the first refresh passes.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
        _settings = await _settingsService.LoadAsync();
        await ClearExpiredProgramRunsAsync();
        await RefreshDeviceHeaderAsync();
        RefreshSystemPerformance();
        await RefreshGpuSummary();
        SyncPlaylistStartControls();
        RecalculateSchedule();
        RefreshWorkspaceLog();
        UpdateWorkspaceState();
        _workspaceTimer.Start();
        _confidenceUiTimer.Start();
        _licenseValidationTimer.Start();
        // Channels whose NetworkPort is in this set are resumed whatever the settings say.
        var resumePorts=ConsumeStudioResumePorts();
        // A snapshot, because channels can be added or deleted while a start is awaited.
        foreach(var channel in _viewModel.Channels.ToList())
        {
            var resumed=resumePorts.Contains(channel.NetworkPort);
            // With AutoStartChannels on, a channel with a PlannedStart is skipped, and so is one
            // with an empty playlist and movie automation off. A resumed channel skips all of
            // these checks. With AutoStartChannels off, only resumed channels start.
            if(!resumed&&(!_settings.AutoStartChannels||channel.PlannedStart.HasValue||(channel.Playlist.Count==0&&!channel.MovieAutomation.Enabled)))continue;
            // Resumed channels start without message boxes, so a failed resume does not block the
            // window during load.
            await TryStart(channel,showMessages:!resumed);
        }
    }

    private void DeviceIdHeader_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var value=DeviceIdHeaderText.Text?.Trim();
        // The placeholder texts "Loading..." and "Unavailable" are compared case-insensitively, so
        // they never reach the clipboard. Only a real ID is copied.
        if(string.IsNullOrWhiteSpace(value)||value.Equals("Loading...",StringComparison.OrdinalIgnoreCase)||value.Equals("Unavailable",StringComparison.OrdinalIgnoreCase))return;
        Clipboard.SetText(value);
        OperationalStatusTitle.Text="Device ID copied";
        OperationalStatusMessage.Text="This computer's Device ID was copied to the clipboard.";
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. A null or blank device ID shows
    /// "Unavailable", which the click handler then refuses to copy.
    /// </summary>
    private Task RefreshDeviceHeaderAsync()
    {
        var value=_licenseService.DeviceId?.Trim();
        DeviceIdHeaderText.Text=string.IsNullOrWhiteSpace(value)?"Unavailable":value;
        DeviceIdHeaderText.ToolTip=string.IsNullOrWhiteSpace(value)?"Device ID is unavailable":"Device ID: "+value;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Closes in two passes. The first pass cancels the close and sets _manualClosing so any
    /// TryStart still in progress returns false. It then tears down previews, timers and preview
    /// processes, awaits StopAllAsync, sets _shutdownCompleted and calls Close again. The second
    /// pass returns at once and lets the window close.
    /// </summary>
    private async void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_shutdownCompleted) return; e.Cancel = true; _manualClosing = true;_scheduleLifetime.Cancel();StopInlinePreview();foreach(var source in _thumbnailRequests.Values.ToArray())source.Cancel();
        // A process that cannot be killed is ignored, but it is still disposed. The dictionary is
        // cleared after the loop, over a copied list.
        _windowsGpu.Dispose();_workspaceTimer.Stop();_confidenceUiTimer.Stop();_licenseValidationTimer.Stop();foreach(var process in _streamPreviewProcesses.Values.ToList()){try{if(!process.HasExited)process.Kill(true);}catch{}process.Dispose();}_streamPreviewProcesses.Clear();_confidenceMonitor.Stop();await _engine.StopAllAsync(_viewModel.Channels); _shutdownCompleted = true; Close();
    }
    /// <summary>
    /// The port is the first free one from 9000 that no existing channel uses. The suggested name
    /// counts from it: port 9002 gives "Kanal 3". A returned port below 9000 gets the generic name.
    /// The port is set after the dialog closes, replacing whatever the created channel held.
    /// </summary>
    private async void NewChannel_Click(object sender, RoutedEventArgs e) { var usedPorts=_viewModel.Channels.Select(channel=>channel.NetworkPort); var nextPort=ChannelPortServerService.GetNextAvailablePort(9000,usedPorts); var window = new NewChannelWindow(nextPort<9000 ? "Novi kanal" : $"Kanal {nextPort-8999}") { Owner = this }; if (window.ShowDialog() != true || window.CreatedChannel == null) return; var channel=window.CreatedChannel;channel.NetworkPort=nextPort; await _viewModel.AddChannelAsync(channel);await SyncChannelPortListenersAsync();RecalculateSchedule();RefreshStudioDashboard();RefreshInlinePreview(); }
    private void CreateChannel_Click(object s,RoutedEventArgs e)=>NewChannel_Click(s,e);
    private void EditChannel_Click(object s,RoutedEventArgs e)=>EditSelectedChannel(false);
    /// <summary>
    /// The window receives the engine's running flag at open time and a callback that saves the
    /// channels, refreshes the view and updates the workspace state.
    /// </summary>
    private void LiveText_Click(object sender, RoutedEventArgs e) { var channel=_viewModel.SelectedChannel;if(channel==null){MessageBox.Show("Select a channel first.","Live Text",MessageBoxButton.OK,MessageBoxImage.Information);return;}channel.NormalizeLegacyData();new LiveTextWindow(channel,_engine.IsRunning(channel.Id),async()=>{await _viewModel.SaveAsync();_viewModel.Refresh();UpdateWorkspaceState();}){Owner=this}.ShowDialog(); }
    /// <summary>
    /// A pending PlannedStart is cleared and saved only when the manual start succeeds, so a failed
    /// start keeps its planned time.
    /// </summary>
    private async void StartChannel_Click(object sender, RoutedEventArgs e) { var channel=_viewModel.SelectedChannel;if(channel==null){MessageBox.Show("Select a channel first.","Channel Control Center",MessageBoxButton.OK,MessageBoxImage.Information);return;} if(_engine.IsRunning(channel.Id)){MessageBox.Show("This channel is already running.","Channel Control Center",MessageBoxButton.OK,MessageBoxImage.Information);return;}var choice=new StartChannelWindow(channel.Name){Owner=this};if(choice.ShowDialog()!=true)return;if(!await TryStart(channel))return;if(channel.PlannedStart.HasValue){channel.PlannedStart=null;await _viewModel.SaveAsync();UpdateStudioScheduleStatus(channel);}if(choice.StartWithPreview)OpenPreview(channel,null); }
    /// <summary>
    /// Checks come before any state changes. Enabled movie automation must validate. Otherwise,
    /// with no scheduled item and an empty playlist, the emergency fallback must be enabled and its
    /// file must exist. The method returns false while closing, when the channel is already running
    /// (unless restarting), or when _startingChannels.Add fails because a start is already under
    /// way. The GPU capacity check runs only for "NVIDIA GPU" mode and not when restarting a
    /// running channel. If the chosen GPU index is not detected, the check is skipped. The port
    /// check runs before a restart stops the running instance.
    /// </summary>
    private async Task<bool> TryStart(Channel c, bool showMessages = true,PlaylistItem scheduledItem=null,bool restartRunning=false) { if(!_viewModel.Channels.Contains(c))return false;c.EnsureMovieAutomation();if(c.MovieAutomation.Enabled) {var movieError=MovieAutomationService.Validate(c.MovieAutomation);if(!string.IsNullOrWhiteSpace(movieError)){if(showMessages)MessageBox.Show(movieError,"Movie Automation",MessageBoxButton.OK,MessageBoxImage.Warning);UpdateWorkspaceState();return false;}}else if(scheduledItem==null&&c.Playlist.Count==0){if(!c.EmergencyFallbackEnabled||!File.Exists(c.EmergencyFallbackPath)){if(showMessages)MessageBox.Show("This channel has no videos. Add at least one video or configure an emergency fallback before starting it.","Playlist required",MessageBoxButton.OK,MessageBoxImage.Information);UpdateWorkspaceState();return false;}}if(_manualClosing||((!restartRunning&&_engine.IsRunning(c.Id))||!_startingChannels.Add(c.Id)))return false;_stopRequested.Remove(c.Id);c.Status="Starting";UpdateWorkspaceState();try{var profileMode=c.ActiveProfile?.EncoderMode??c.Encoder.EncoderMode;if(!(restartRunning&&_engine.IsRunning(c.Id))&&string.Equals(profileMode,"NVIDIA GPU",StringComparison.OrdinalIgnoreCase)){var gpus=await _gpuService.DetectAsync();var selected=c.ActiveProfile?.GpuIndex??c.Encoder.GpuIndex;var gpu=gpus.FirstOrDefault(g=>g.Index==selected);if(gpu!=null&&!_gpuService.CanStartAnotherChannel(gpu,_settings,out var message)){c.Status="GPU capacity limit";if(showMessages)MessageBox.Show(message,"GPU capacity",MessageBoxButton.OK,MessageBoxImage.Warning);return false;}}if(_stopRequested.Contains(c.Id)||_manualClosing)return false;if(!ChannelPortServerService.IsPortAvailable(c.Id,c.NetworkPort))throw new InvalidOperationException($"TCP port {c.NetworkPort} is already in use.");if(restartRunning&&_engine.IsRunning(c.Id))await _engine.StopAsync(c);if(_stopRequested.Contains(c.Id)||_manualClosing)return false;
            // Start the dedicated per-channel TCP server before StartAsync.
            if(!ChannelPortServerService.TryStart(c.Id,c.NetworkPort,_settings.IptvPullToken,c.Name))throw new InvalidOperationException(ChannelPortServerService.GetLastError(c.Id));
            // The last StartAsync argument is true only for a restart with no scheduled item.
            // After each await, a stop request or close makes the method return false without a
            // message. A successful start records its UTC time and clears the restart-attempt
            // count. The finally block always removes both set entries, so an old stop request
            // cannot cancel a later start.
            await _engine.StartAsync(c,_settings,scheduledItem,restartRunning&&scheduledItem==null); if(_stopRequested.Contains(c.Id)||_manualClosing){return false;} _channelStartedUtc[c.Id]=DateTime.UtcNow; _restartAttempts.TryRemove(c.Id,out _); _viewModel.Refresh();return true;}catch(Exception ex){if(_stopRequested.Contains(c.Id)||_manualClosing)return false;await _logs.WriteAsync(c.Name,"START ERROR: "+ex);if(showMessages)MessageBox.Show(ex.Message,"Unable to start channel",MessageBoxButton.OK,MessageBoxImage.Error);return false;}finally{_startingChannels.Remove(c.Id);_stopRequested.Remove(c.Id);UpdateWorkspaceState();} }
    /// <summary>
    /// The order matters: the schedule is interrupted first, then an in-progress start is flagged
    /// to abandon itself, and any pending restart is cancelled (a disposed token source is
    /// tolerated). Only then is the engine stopped and the start time forgotten.
    /// </summary>
    private async void StopChannel_Click(object sender,RoutedEventArgs e) { var channel=_viewModel.SelectedChannel;if(channel==null)return; await InterruptProgramScheduleAsync(channel,"ručno zaustavljanje"); if(_startingChannels.Contains(channel.Id))_stopRequested.Add(channel.Id); if(_restartInProgress.TryGetValue(channel.Id,out var restart)){try{restart.Cancel();}catch(ObjectDisposedException){}}_restartAttempts.TryRemove(channel.Id,out _);CloseStreamPreview(channel.Id); await _engine.StopAsync(channel);_channelStartedUtc.TryRemove(channel.Id,out _);_viewModel.Refresh();UpdateWorkspaceState(); }
    private async void TestChannel_Click(object sender,RoutedEventArgs e)
    {
        var channel=_viewModel.SelectedChannel;if(channel==null)return;
        // Remembered so the test prefers the item the user had selected, if that item turns out
        // playable.
        var selectedPath=_viewModel.SelectedPlaylistItem?.FilePath;
        _channelTestRunning=true;
        TestChannelButton.IsEnabled=false;TestChannelButton.Content="Testing…";StudioTestResultText.Text="Testiranje: "+channel.Name+"…";
        try
        {
            var items=channel.Playlist.ToArray();
            // Items are probed one at a time and updated in place. Only items with no media error
            // get the sample check. The loop ends early if the window starts closing.
            for(var index=0;index<items.Length&&!_manualClosing;index++){StudioTestResultText.Text=$"{channel.Name} · Provera {index+1}/{items.Length}";await ProbePlaylistItemAsync(items[index]);if(!items[index].HasMediaError)await CheckMediaSampleAsync(items[index]);}
            if(_manualClosing)return;
            int failed=items.Count(item=>item.HasMediaError);
            var summary=$"{channel.Name} · Provereno {items.Length}, neispravno {failed}";
            // Saving keeps the probe results written into the playlist items.
            await _viewModel.SaveAsync();RecalculateSchedule();
            // A channel can run from either its scheduled playlist or an emergency fallback.
            // If every scheduled file is bad, a valid fallback is still enough for the TEST
            // action to prove the player/output works.
            var playable=items.FirstOrDefault(item=>!item.HasMediaError&&item.FilePath==selectedPath)??
                items.FirstOrDefault(item=>!item.HasMediaError);
            // The test fails here only when no item is playable, movie automation is off and there
            // is no usable fallback file. For example, three bad items with an enabled, existing
            // fallback go on to the engine test with the fallback path.
            if(playable==null&&!channel.MovieAutomation.Enabled&&(!channel.EmergencyFallbackEnabled||!File.Exists(channel.EmergencyFallbackPath))){StudioTestResultText.Text=summary;await _logs.WriteAsync(channel.Name,"CHANNEL TEST FAILED: "+summary);return;}
            // The JSON round-trip hands the engine a separate Channel object that shares no
            // references with the live channel.
            var probe=System.Text.Json.JsonSerializer.Deserialize<Channel>(System.Text.Json.JsonSerializer.Serialize(channel))!;
            // The path is the playable item if there is one, otherwise the fallback path when the
            // fallback is enabled, otherwise null.
            var result=await _engine.TestAsync(probe,playable?.FilePath??(channel.EmergencyFallbackEnabled?channel.EmergencyFallbackPath:null));
            // Newlines in the engine result are flattened so the summary fits on one status line.
            StudioTestResultText.Text=summary+" · "+result.Replace("\n"," · ");await _logs.WriteAsync(channel.Name,"CHANNEL TEST PASSED: "+StudioTestResultText.Text);
        }
        catch(OperationCanceledException){StudioTestResultText.Text="Test kanala je istekao.";await _logs.WriteAsync(channel.Name,"CHANNEL TEST TIMED OUT");}
        catch(Exception exception){StudioTestResultText.Text=exception.Message;await _logs.WriteAsync(channel.Name,"CHANNEL TEST FAILED: "+exception.Message);}
        finally{_channelTestRunning=false;TestChannelButton.Content="Test channel";UpdateWorkspaceState();}
    }
    /// <summary>
    /// TryStart with restartRunning stops the running instance itself, and only after its checks
    /// pass. A running channel therefore stays up when validation, the GPU check or the port check
    /// fails.
    /// </summary>
    private async void RestartChannel_Click(object sender,RoutedEventArgs e) { var channel=_viewModel.SelectedChannel;if(channel==null){MessageBox.Show("Select a channel first.","Channel Control Center",MessageBoxButton.OK,MessageBoxImage.Information);return;} try{await InterruptProgramScheduleAsync(channel,"ručno ponovno pokretanje");channel.Status="Restarting";_viewModel.Refresh();await TryStart(channel,restartRunning:true);}catch(Exception ex){await _logs.WriteAsync(channel.Name,"RESTART ERROR: "+ex);MessageBox.Show(ex.Message,"Unable to restart channel",MessageBoxButton.OK,MessageBoxImage.Error);} }
    private void Gpu_Click(object sender,RoutedEventArgs e)=>new GpuMonitorWindow{Owner=this}.Show();
    /// <summary>
    /// Settings are reloaded and the port listeners resynced only when the dialog returns true.
    /// </summary>
    private async void Settings_Click(object sender,RoutedEventArgs e) { if(new SettingsWindow{Owner=this}.ShowDialog()==true){_settings=await _settingsService.LoadAsync();await SyncChannelPortListenersAsync();await RefreshGpuSummary();}}
    /// <summary>
    /// With no selection, the log window is given a null channel name.
    /// </summary>
    private void SelectedLogs_Click(object sender,RoutedEventArgs e) { var channel=_viewModel.SelectedChannel; try{var window=new LogsWindow(channel?.Name){Owner=this,ShowInTaskbar=true,WindowStartupLocation=WindowStartupLocation.CenterOwner,WindowState=WindowState.Maximized};window.Show();window.Activate();}catch(Exception exception){MessageBox.Show("Unable to open logs: "+exception.Message,"Logs",MessageBoxButton.OK,MessageBoxImage.Error);} }
    private void CopyStreamUrl_Click(object sender,RoutedEventArgs e) { var channel=_viewModel.SelectedChannel; if(channel==null||string.IsNullOrWhiteSpace(channel.OutputUrl)){MessageBox.Show("Select a channel with a valid output URL.","Channel Control Center",MessageBoxButton.OK,MessageBoxImage.Information);return;}Clipboard.SetText(channel.OutputUrl);MessageBox.Show("Stream URL copied to clipboard.","Channel Control Center",MessageBoxButton.OK,MessageBoxImage.Information); }
    /// <summary>
    /// Exports from the per-user LocalApplicationData\TVChannelStudio folder.
    /// </summary>
    private void ExportConfigurationBackup_Click(object sender,RoutedEventArgs e)
    {
        try
        {
            var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TVChannelStudio");
            if(!Directory.Exists(root)){MessageBox.Show("No saved configuration was found yet.","Configuration backup",MessageBoxButton.OK,MessageBoxImage.Information);return;}
            var dialog=new Microsoft.Win32.SaveFileDialog{Title="Export TV Channel Studio configuration",Filter="ZIP backup|*.zip",FileName="TVChannelStudio_Backup_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+".zip"};
            if(dialog.ShowDialog()!=true)return;
            // ZipArchiveMode.Create opens the file with CreateNew, so a file left by the dialog's
            // overwrite prompt must be deleted first.
            if(File.Exists(dialog.FileName))File.Delete(dialog.FileName);
            using(var archive=ZipFile.Open(dialog.FileName,ZipArchiveMode.Create))
            {
                // Export only files that belong directly to the configuration.
                foreach(var name in new[]{"channels.json","settings.json"})
                {
                    var path=Path.Combine(root,name);
                    // A missing file is skipped, so the archive may hold zero, one or two entries.
                    if(File.Exists(path))archive.CreateEntryFromFile(path,name,CompressionLevel.Optimal);
                }
            }
            MessageBox.Show("Configuration backup created successfully.","Configuration backup",MessageBoxButton.OK,MessageBoxImage.Information);
        }
        catch(Exception exception){MessageBox.Show(exception.Message,"Unable to export configuration",MessageBoxButton.OK,MessageBoxImage.Error);}
    }
    private async void ImportConfigurationBackup_Click(object sender,RoutedEventArgs e)
    {
        var dialog=new Microsoft.Win32.OpenFileDialog{Title="Import TV Channel Studio configuration",Filter="ZIP backup|*.zip"};
        if(dialog.ShowDialog()!=true)return;
        var confirm=MessageBox.Show("Importing a backup replaces the saved channels and settings. Running channels will be stopped. Continue?","Import configuration",MessageBoxButton.YesNo,MessageBoxImage.Warning);
        if(confirm!=MessageBoxResult.Yes)return;
        try
        {
            // Channels are stopped before their saved configuration is overwritten.
            await _engine.StopAllAsync(_viewModel.Channels);
            var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TVChannelStudio");
            Directory.CreateDirectory(root);
            using(var archive=ZipFile.OpenRead(dialog.FileName))
            {
                // Restore only the configuration files.
                foreach(var name in new[]{"channels.json","settings.json"})
                {
                    var entry=archive.GetEntry(name);
                    // An entry missing from the archive leaves the existing file on disk
                    // unchanged. Entries found overwrite their file.
                    if(entry!=null)entry.ExtractToFile(Path.Combine(root,name),true);
                }
                // Neither the view model nor _settings is reloaded here, so the restored files
                // take effect only after a restart.
                MessageBox.Show("Configuration restored. Restart TV Channel Studio to load the restored configuration.","Import configuration",MessageBoxButton.OK,MessageBoxImage.Information);
            }
        }
        catch(Exception exception){MessageBox.Show(exception.Message,"Unable to import configuration",MessageBoxButton.OK,MessageBoxImage.Error);}
    }

    private async void DeleteChannel_Click(object sender, RoutedEventArgs e)
    {
        // _deletingChannel stops a second delete from starting while the first is still awaiting.
        if(_deletingChannel||_viewModel.SelectedChannel is not Channel channel)return;
        var answer=MessageBox.Show(this,"Trajno obrisati kanal „"+channel.Name+"“ i njegova podešavanja?\nVideo fajlovi ostaju na disku.","Brisanje kanala",MessageBoxButton.YesNo,MessageBoxImage.Warning,MessageBoxResult.No);
        if(answer!=MessageBoxResult.Yes)return;
        // Deletion is refused while the channel is on air, starting, has a restart not yet
        // cancelled, or is switching to scheduled content.
        if(IsChannelOnAir(channel)||_startingChannels.Contains(channel.Id)||
           (_restartInProgress.TryGetValue(channel.Id,out var restart)&&!restart.IsCancellationRequested)||
           _programScheduleDispatch.Contains(channel.Id))
        {MessageBox.Show(this,"Zaustavi kanal pre brisanja. Ako se upravo pokreće ili prelazi na zakazani sadržaj, sačekaj da se prelaz završi.","Brisanje kanala",MessageBoxButton.OK,MessageBoxImage.Information);return;}
        _deletingChannel=true;DeleteChannelButton.IsEnabled=false;
        // The preview and player window are closed only after the view model deletion succeeds.
        try{await _viewModel.DeleteSelectedAsync();ChannelPortServerService.Stop(channel.Id);CloseStreamPreview(channel.Id);if(_previewWindows.TryGetValue(channel.Id,out var playerWindow))playerWindow.Close();}
        catch(Exception exception){MessageBox.Show(this,"Kanal nije mogao da se obriše.\n"+exception.Message,"Brisanje kanala",MessageBoxButton.OK,MessageBoxImage.Error);}
        finally{_deletingChannel=false;UpdateWorkspaceState();}
    }
    private async void AddVideoFiles_Click(object s, RoutedEventArgs e)
    {
        // A channel with configured movie automation opens its automation settings instead of the
        // file picker.
        var c=_viewModel.SelectedChannel;if(c==null){MessageBox.Show("Create or select a channel first.");return;} if(IsConfiguredMovieAutomation(c)){OpenChannelAutomation(c,this);return;} var dialog=new Microsoft.Win32.OpenFileDialog{Title="Select video files",Multiselect=true,Filter="Media files|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m2ts;*.webm;*.mp3;*.m4a;*.wav;*.flac;*.aac;*.ogg;*.opus|All files|*.*"};if(dialog.ShowDialog()!=true)return;await AddStudioFilesAsync(c,dialog.FileNames);
    }

    /// <summary>
    /// Writes its results into the item itself. A missing file gives MISSING. Audio only gives OK
    /// with the uppercased audio codec, for example "MP3". No video and no audio gives INVALID with
    /// the probe error or a default text. Video without audio gives NO AUDIO. Both streams give OK.
    /// Duration and codecs are stored before these checks.
    /// </summary>
    private async Task ProbePlaylistItemAsync(PlaylistItem item)
    {
        if(!File.Exists(item.FilePath)){item.HasVideo=false;item.HasAudio=false;item.MediaInfo="FILE MISSING";item.ValidationStatus="MISSING";item.ValidationDetail="The source file no longer exists at the saved path.";return;}
        try
        {
            var ffprobe=ResolveFfprobePath();
            var info=await _ffprobeService.GetMediaInfoAsync(ffprobe,item.FilePath);
            item.Duration=info.Duration;item.HasVideo=info.HasVideo;item.HasAudio=info.HasAudio;
            item.VideoCodec=info.VideoCodec;item.AudioCodec=info.AudioCodec;
            if(!info.HasVideo&&info.HasAudio){item.MediaInfo=info.AudioCodec.ToUpperInvariant();item.ValidationStatus="OK";item.ValidationDetail="Audio will play with the channel graphics over a plain video background.";return;}
            if(!info.HasVideo){item.MediaInfo="INVALID MEDIA";item.ValidationStatus="INVALID";item.ValidationDetail=info.Error??"Fajl nema upotrebljivu sliku ili zvuk.";return;}
            if(!info.HasAudio){item.MediaInfo=info.VideoCodec.ToUpperInvariant()+" + NO AUDIO";item.ValidationStatus="NO AUDIO";item.ValidationDetail="Video is valid, but no source audio stream was detected. Silent fallback will be used by the existing playout logic.";return;}
            item.MediaInfo=info.VideoCodec.ToUpperInvariant()+" + "+info.AudioCodec.ToUpperInvariant();
            item.ValidationStatus="OK";
            item.ValidationDetail="Video and audio streams were detected.";
        }
        catch(Exception ex){item.HasVideo=false;item.HasAudio=false;item.MediaInfo="PROBE ERROR";item.ValidationStatus="ERROR";item.ValidationDetail=ex.Message;}
    }

    /// <summary>
    /// Tries the configured ffprobe path if the file exists, then ffprobe.exe beside FfmpegPath,
    /// then the bundled path. When FfmpegPath has no directory part, the sibling becomes the
    /// relative "ffprobe.exe", which is checked against the current directory.
    /// </summary>
    private string ResolveFfprobePath()
    {
        if(!string.IsNullOrWhiteSpace(_settings.FfprobePath)&&File.Exists(_settings.FfprobePath))return _settings.FfprobePath;
        var sibling=Path.Combine(Path.GetDirectoryName(_settings.FfmpegPath)??string.Empty,"ffprobe.exe");
        return File.Exists(sibling)?sibling:BundledFfmpegPaths.FfprobePath;
    }

    /// <summary>
    /// Nothing in this version records channels to resume, so only the settings decide what
    /// starts at load.
    /// </summary>
    private static HashSet<int> ConsumeStudioResumePorts() => [];

    /// <summary>
    /// Waits longer after each failed attempt (2 s, 4 s … up to 30 s); a stop, delete or close
    /// cancels the wait through _restartInProgress. TryStart clears the attempt count on success.
    /// </summary>
    private async Task RestartAfterExitAsync(Channel channel, Exception error)
    {
        _channelStartedUtc.TryRemove(channel.Id, out _);
        CloseStreamPreview(channel.Id);
        if (_manualClosing || !channel.AutoRestart || !_viewModel.Channels.Contains(channel)) { UpdateWorkspaceState(); return; }
        var attempt = _restartAttempts.AddOrUpdate(channel.Id, 1, (_, count) => count + 1);
        using var restart = new CancellationTokenSource();
        _restartInProgress[channel.Id] = restart;
        try
        {
            channel.Status = "Restarting";
            UpdateWorkspaceState();
            await _logs.WriteAsync(channel.Name, $"AUTO RESTART {attempt}: {error.Message}");
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt)), restart.Token);
            _restartInProgress.TryRemove(channel.Id, out _);
            if (!await TryStart(channel, false)) channel.Status = "Restart failed";
        }
        catch (OperationCanceledException) { }
        finally { _restartInProgress.TryRemove(channel.Id, out _); UpdateWorkspaceState(); }
    }

    /// <summary>
    /// Starts at most one due program per channel at a time. A program set to play after the
    /// current item waits until the running item has under two seconds left. The program
    /// interrupts the playlist through TryStart, which returns to the playlist when it ends.
    /// </summary>
    private void DispatchProgramSchedule(Channel channel, DateTime now)
    {
        if (_programScheduleDispatch.Contains(channel.Id) || _startingChannels.Contains(channel.Id) || channel.MovieAutomation.Enabled || _scheduleLifetime.IsCancellationRequested) return;
        var due = _scheduler.GetDue(channel, now).FirstOrDefault();
        if (due is null) return;
        var running = _engine.IsRunning(channel.Id);
        if (running && due.Item.Transition == ScheduleTransition.AfterCurrent &&
            !(TimeSpan.TryParse(channel.RemainingTime, out var remaining) && remaining < TimeSpan.FromSeconds(2)))
        { _scheduler.MarkFailed(due); return; }
        _programScheduleDispatch.Add(channel.Id);
        _ = RunProgramAsync();

        async Task RunProgramAsync()
        {
            try
            {
                due.Item.ActiveOccurrence = due.Occurrence;
                await _viewModel.SaveAsync();
                await _logs.WriteAsync(channel.Name, $"SCHEDULED PROGRAM: {due.Item.Title} ({due.Occurrence:dd.MM.yyyy HH:mm})");
                var program = new PlaylistItem { FilePath = due.Item.FilePath, Duration = due.Item.Duration, ProgressText = "ON AIR" };
                if (await TryStart(channel, false, program, running)) { _scheduler.MarkCompleted(due); return; }
                due.Item.ActiveOccurrence = null;
                _scheduler.MarkFailed(due);
                await _viewModel.SaveAsync();
                await _logs.WriteAsync(channel.Name, $"SCHEDULED PROGRAM FAILED: {due.Item.Title}");
            }
            catch (Exception ex) { _scheduler.MarkFailed(due); await SafeApplicationLogAsync($"PROGRAM SCHEDULE ERROR: {ex}"); }
            finally { _programScheduleDispatch.Remove(channel.Id); UpdateWorkspaceState(); }
        }
    }

    private async Task FinishProgramRunAsync(Channel channel, PlaylistItem program)
    {
        var item = channel.Schedule.FirstOrDefault(item => item.ActiveOccurrence is not null && item.FilePath == program.FilePath);
        if (item is null) return;
        item.LastHandledOccurrence = item.ActiveOccurrence;
        item.ActiveOccurrence = null;
        await _viewModel.SaveAsync();
        await _logs.WriteAsync(channel.Name, $"SCHEDULED PROGRAM FINISHED: {item.Title}");
    }

    /// <summary>
    /// A program on air when the channel is stopped or restarted by hand is recorded as handled,
    /// so it does not start again.
    /// </summary>
    private async Task InterruptProgramScheduleAsync(Channel channel, string reason)
    {
        var active = channel.Schedule.Where(item => item.ActiveOccurrence is not null).ToList();
        if (active.Count == 0) return;
        foreach (var item in active)
        {
            item.LastHandledOccurrence = item.ActiveOccurrence;
            item.ActiveOccurrence = null;
            await _logs.WriteAsync(channel.Name, $"SCHEDULED PROGRAM INTERRUPTED: {item.Title} ({reason})");
        }
        await _viewModel.SaveAsync();
    }

    /// <summary>
    /// A program left on air by the last run stays active only while it may still resume;
    /// otherwise it is recorded as handled.
    /// </summary>
    private async Task ClearExpiredProgramRunsAsync()
    {
        var now = DateTime.Now;
        var expired = _viewModel.Channels.SelectMany(channel => channel.Schedule)
            .Where(item => item.ActiveOccurrence is DateTime start && !(item.WhenMissed == MissedScheduleAction.Resume && start + item.Duration > now)).ToList();
        foreach (var item in expired) { item.LastHandledOccurrence = item.ActiveOccurrence; item.ActiveOccurrence = null; }
        if (expired.Count > 0) await _viewModel.SaveAsync();
    }

    /// <summary>
    /// Each channel's port server follows its saved port and the current pull token (TryStart
    /// rebinds only on a change), as the channel editor and the new channel window start it.
    /// </summary>
    private Task SyncChannelPortListenersAsync()
    {
        foreach (var channel in _viewModel.Channels)
        {
            if (!ChannelPortServerService.TryStart(channel.Id, channel.NetworkPort, _settings.IptvPullToken, channel.Name))
                _ = _logs.WriteAsync(channel.Name, "PORT SERVER ERROR: " + ChannelPortServerService.GetLastError(channel.Id));
        }
        return Task.CompletedTask;
    }

    private void CloseStreamPreview(Guid channelId)
    {
        if (!_streamPreviewProcesses.Remove(channelId, out var process)) return;
        try { if (!process.HasExited) process.Kill(true); } catch { }
        process.Dispose();
    }

    private static bool IsConfiguredMovieAutomation(Channel? channel) => channel?.MovieAutomation?.Enabled == true;

    private static bool IsPlayableMovieAutomation(Channel? channel, out string? error)
    {
        error = IsConfiguredMovieAutomation(channel) ? MovieAutomationService.Validate(channel!.MovieAutomation) : "Movie automation is off.";
        return error is null;
    }

    private void OpenChannelAutomation(Channel channel, Window owner)
    {
        channel.EnsureMovieAutomation();
        new MovieLoopWindow(channel, () => _engine.IsRunning(channel.Id), SaveEdited, () => OpenChannelSchedule(channel, owner)) { Owner = owner }.ShowDialog();
        UpdateWorkspaceState();
    }

    private void OpenChannelSchedule(Channel channel, Window owner)
    {
        new ChannelScheduleWindow(channel, SaveEdited, () => OpenChannelAutomation(channel, owner)) { Owner = owner }.ShowDialog();
        UpdateWorkspaceState();
    }

    /// <summary>
    /// Files are added in the order given, probed one at a time and saved once at the end; files
    /// of other types are skipped.
    /// </summary>
    private async Task AddStudioFilesAsync(Channel channel, IEnumerable<string> files)
    {
        var items = new PlaylistService().CreateFromFiles(files.Where(file => PlaylistExtensions.Contains(Path.GetExtension(file))));
        foreach (var item in items)
        {
            item.MediaInfo = "Checking...";
            channel.Playlist.Add(item);
        }
        Renumber(channel);
        foreach (var item in items) await ProbePlaylistItemAsync(item);
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        UpdateWorkspaceState();
        UpdatePlaylistSummary();
    }

    /// <summary>
    /// Decodes the first seconds of the file; a decoder failure marks the item as ERROR.
    /// </summary>
    private async Task CheckMediaSampleAsync(PlaylistItem item)
    {
        using var process = _ffmpegService.Start(_settings.FfmpegPath, $"-hide_banner -v error -t 3 -i \"{item.FilePath}\" -f null -");
        var errors = await process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        if (process.ExitCode == 0) return;
        item.MediaInfo = "DECODE ERROR";
        item.ValidationStatus = "ERROR";
        item.ValidationDetail = errors.Trim().Split('\n').LastOrDefault() ?? "The file could not be decoded.";
    }

    private void UpdateStudioScheduleStatus(Channel? channel)
    {
        if (ReferenceEquals(channel, _viewModel.SelectedChannel)) UpdateWorkspaceState();
    }

    private void RefreshStudioDashboard()
    {
        _viewModel.SystemStatus = $"{_viewModel.ActiveChannels} / {_viewModel.Channels.Count} on air";
        _viewModel.Refresh();
    }

    private void RefreshStudioPlaylistState(Channel channel)
    {
        if (ReferenceEquals(channel, _viewModel.SelectedChannel)) UpdatePlaylistSummary();
    }

    /// <summary>
    /// A channel with movie automation shows its movie and next start where the playlist would be.
    /// </summary>
    private void UpdateMovieAutomationHome(Channel? channel, bool isRunning)
    {
        if (!IsConfiguredMovieAutomation(channel)) return;
        var settings = channel!.MovieAutomation;
        EmptyPlaylistPanel.Visibility = Visibility.Visible;
        EmptyPlaylistTitleText.Text = "Movie automation · " + MovieAutomationService.DisplayTitle(settings);
        EmptyPlaylistMessageText.Text = isRunning ? channel.CurrentVideo
            : MovieAutomationService.Validate(settings) ?? "Next start " + MovieAutomationService.GetNextMovieStart(settings, DateTime.Now).ToString("dd.MM.yyyy HH:mm:ss");
    }

    /// <summary>
    /// Shows a still frame of the selected playlist item, or of the first one; the frame is made
    /// again only when that file changes.
    /// </summary>
    private async void RefreshInlinePreview()
    {
        var item = _viewModel.SelectedPlaylistItem ?? _viewModel.SelectedChannel?.Playlist.FirstOrDefault();
        if (item?.FilePath == _inlinePreviewPath) return;
        StopInlinePreview();
        _inlinePreviewPath = item?.FilePath;
        if (item is null || !File.Exists(item.FilePath)) return;
        var request = new CancellationTokenSource();
        _thumbnailRequests[item.Id] = request;
        var frame = await MovieAutomationService.CreatePreviewFrameAsync(_settings.FfmpegPath, item.FilePath, item.Duration);
        _thumbnailRequests.Remove(item.Id);
        if (!request.IsCancellationRequested && frame is not null) InlinePreviewImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(frame));
    }

    private void StopInlinePreview()
    {
        foreach (var request in _thumbnailRequests.Values) request.Cancel();
        _thumbnailRequests.Clear();
        InlinePreviewImage.Source = null;
        _inlinePreviewPath = null;
    }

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
        var insertAt = channel.Playlist.FirstOrDefault(i => i.ProgressText == "ON AIR") is { } current ? channel.Playlist.IndexOf(current) + 1 : 0;
        // Each selected row above the target moves it up by one once removed. For A B C with C on
        // air and B selected, 3 becomes 2, giving A C B.
        insertAt -= channel.Playlist.Take(insertAt).Count(selected.Contains);
        foreach (var item in selected) channel.Playlist.Remove(item);
        foreach (var item in selected) channel.Playlist.Insert(insertAt++, item);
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

    private async void PlayoutGrid_Drop(object sender, DragEventArgs e)
    {
        var channel = _viewModel.SelectedChannel;
        if (channel == null ||
            e.Data.GetData(typeof(List<PlaylistItem>)) is not List<PlaylistItem> drag ||
            drag.Count == 0)
            return;

        // Walks up the visual tree from the hit element to the enclosing row; with no row,
        // targetItem is null and the block is appended.
        var dropTarget = PlayoutGrid.InputHitTest(e.GetPosition(PlayoutGrid)) as DependencyObject;
        while (dropTarget != null && dropTarget is not DataGridRow)
            dropTarget = VisualTreeHelper.GetParent(dropTarget);
        var row = dropTarget as DataGridRow;
        var targetItem = row?.Item as PlaylistItem;
        var dragged = drag.OrderBy(item => channel.Playlist.IndexOf(item)).ToList();
        if (targetItem != null && dragged.Contains(targetItem))
            return;

        var target = targetItem == null
            ? channel.Playlist.Count
            : channel.Playlist.IndexOf(targetItem);
        // Dragged items above the target shift it up once removed: moving indexes 1 and 2 onto
        // index 5 inserts them at 3.
        var removedBeforeTarget = dragged.Count(item =>
        {
            var index = channel.Playlist.IndexOf(item);
            return index >= 0 && index < target;
        });

        foreach (var item in dragged)
            channel.Playlist.Remove(item);

        target = Math.Max(0, Math.Min(target - removedBeforeTarget, channel.Playlist.Count));
        foreach (var item in dragged)
            channel.Playlist.Insert(target++, item);

        Renumber(channel);
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        RestorePlaylistSelection(dragged);
        UpdatePlaylistSummary();
    }
}
