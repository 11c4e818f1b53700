/*
 * Connects the main window's buttons and dialogs to a shared channel engine, the channel view
 * model and per-channel TCP port servers. Loading sets things up in order, then auto-starts
 * eligible channels. Loading, Start and Restart all go through TryStart, which blocks duplicate
 * starts with the starting set and gives up quietly when a stop request or window close arrives
 * while it awaits. Stop, restart, delete and closing all work on these sets, the
 * restart-cancellation map and the start-time map, so a new action must update them the same way.
 * Backups read and write only channels.json and settings.json.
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
        foreach(var channel in _viewModel.Channels)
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
    private async void NewChannel_Click(object sender, RoutedEventArgs e) { var usedPorts=_viewModel.Channels.Select(channel=>channel.NetworkPort); var nextPort=ChannelPortServerService.GetNextAvailablePort(9000,usedPorts); var window = new NewChannelWindow(nextPort<9000 ? "Novi kanal" : $"Kanal {nextPort-8999}") { Owner = this }; if (window.ShowDialog() != true || window.CreatedChannel == null) return; var channel=window.CreatedChannel;channel.NetworkPort=nextPort; await _viewModel.AddChannelAsync(channel);RecalculateSchedule();RefreshStudioDashboard();RefreshInlinePreview(); }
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
        try{await _viewModel.DeleteSelectedAsync();CloseStreamPreview(channel.Id);if(_previewWindows.TryGetValue(channel.Id,out var playerWindow))playerWindow.Close();}
        catch(Exception exception){MessageBox.Show(this,"Kanal nije mogao da se obriše.\n"+exception.Message,"Brisanje kanala",MessageBoxButton.OK,MessageBoxImage.Error);}
        finally{_deletingChannel=false;UpdateWorkspaceState();}
    }
    private async void AddVideoFiles_Click(object s, RoutedEventArgs e)
    {
        // A channel with configured movie automation opens its automation settings instead of the
        // file picker.
        var c=_viewModel.SelectedChannel;if(c==null){MessageBox.Show("Create or select a channel first.");return;} if(IsConfiguredMovieAutomation(c)){OpenChannelAutomation(c,this);return;} var d=new Microsoft.Win32.OpenFileDialog{Title="Select video files",Multiselect=true,Filter="Media files|*.mp4;*.mkv;*.mov;*.avi;*.ts;*.m2ts;*.webm;*.mp3;*.m4a;*.wav;*.flac;*.aac;*.ogg;*.opus|All files|*.*"};if(d.ShowDialog()!=true)return;await AddStudioFilesAsync(c,d.FileNames);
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
    /// Each channel's port server follows its saved port and the current pull token; a running
    /// channel whose port changed is moved to the new port.
    /// </summary>
    private Task SyncChannelPortListenersAsync()
    {
        foreach (var channel in _viewModel.Channels.Where(channel => _engine.IsRunning(channel.Id)))
        {
            ChannelPortServerService.Stop(channel.Id);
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
}
