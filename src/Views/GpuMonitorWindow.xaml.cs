/*
 * Polls the GPU service every two seconds, lists every returned GPU in the grid and shows the
 * first one in the header and the four tiles. The first refresh runs on Loaded, and the timer's
 * tick handler is attached and started only after that refresh completes. Closing the window stops
 * the timer.
 */
using System.Windows;
using System.Windows.Threading;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class GpuMonitorWindow : Window
{
    private readonly NvidiaGpuService _service = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so Refresh can set control properties
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };

    public GpuMonitorWindow()
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        Loaded += async (_, _) =>
        {
            await Refresh();
            _timer.Tick += async (_, _) => await Refresh();
            _timer.Start();
        };
        Closed += (_, _) => _timer.Stop();
    }

    private async Task Refresh()
    {
        var gpus = await _service.DetectAsync();
        GpuGrid.ItemsSource = gpus;

        // An empty result resets every tile and bar to placeholders, so readings from an earlier
        // successful poll do not stay on screen.
        if (gpus.Count == 0)
        {
            GpuNameText.Text = "No NVIDIA GPU detected";
            DriverText.Text = "Driver --";
            GpuUsageText.Text = "--%";
            NvencUsageText.Text = "--%";
            VramUsageText.Text = "--%";
            TemperatureText.Text = "-- °C";
            TemperatureStateText.Text = "No data";
            GpuUsageBar.Value = 0;
            NvencUsageBar.Value = 0;
            VramUsageBar.Value = 0;
            LiveStatusText.Text = "NO GPU DATA";
            StatusText.Text = "No NVIDIA GPU data returned. Make sure NVIDIA drivers and nvidia-smi are installed.";
            return;
        }

        var gpu = gpus[0];
        GpuNameText.Text = gpu.Name;
        DriverText.Text = $"Driver {gpu.DriverVersion}";
        GpuUsageText.Text = $"{gpu.GpuUsagePercent:F0}%";
        NvencUsageText.Text = $"{gpu.EncoderUsagePercent:F0}%";
        VramUsageText.Text = $"{gpu.MemoryUsagePercent:F1}%";
        TemperatureText.Text = $"{gpu.TemperatureCelsius:F0} °C";
        // The thresholds are checked from high to low: 88 °C or more gives Critical, 78 to 87
        // gives Warm, and 77 gives Normal.
        TemperatureStateText.Text = gpu.TemperatureCelsius >= 88 ? "Critical" : gpu.TemperatureCelsius >= 78 ? "Warm" : "Normal";
        // The bars are limited to 0–100, so a reading outside that range fills a bar to an end
        // instead of overflowing it.
        GpuUsageBar.Value = Math.Clamp(gpu.GpuUsagePercent, 0, 100);
        NvencUsageBar.Value = Math.Clamp(gpu.EncoderUsagePercent, 0, 100);
        VramUsageBar.Value = Math.Clamp(gpu.MemoryUsagePercent, 0, 100);
        LiveStatusText.Text = "LIVE MONITORING";
        StatusText.Text = $"Detected {gpus.Count} NVIDIA GPU(s)  •  Updated {DateTime.Now:HH:mm:ss}";
    }
}
