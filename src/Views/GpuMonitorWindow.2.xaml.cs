using System;
using System.Windows;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class GpuMonitorWindow : Window
{
    private readonly NvidiaGpuService _service = new();
    private readonly System.Windows.Threading.DispatcherTimer _timer = new()
    {
        Interval = TimeSpan.FromSeconds(2)
    };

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

    private async System.Threading.Tasks.Task Refresh()
    {
        var gpus = await _service.DetectAsync();
        GpuGrid.ItemsSource = gpus;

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

        GpuStatus gpu = gpus[0];
        GpuNameText.Text = gpu.Name;
        DriverText.Text = $"Driver {gpu.DriverVersion}";
        GpuUsageText.Text = $"{gpu.GpuUsagePercent:F0}%";
        NvencUsageText.Text = $"{gpu.EncoderUsagePercent:F0}%";
        VramUsageText.Text = $"{gpu.MemoryUsagePercent:F1}%";
        TemperatureText.Text = $"{gpu.TemperatureCelsius:F0} °C";
        TemperatureStateText.Text = gpu.TemperatureCelsius >= 88 ? "Critical" : gpu.TemperatureCelsius >= 78 ? "Warm" : "Normal";
        GpuUsageBar.Value = Math.Clamp(gpu.GpuUsagePercent, 0, 100);
        NvencUsageBar.Value = Math.Clamp(gpu.EncoderUsagePercent, 0, 100);
        VramUsageBar.Value = Math.Clamp(gpu.MemoryUsagePercent, 0, 100);
        LiveStatusText.Text = "LIVE MONITORING";
        StatusText.Text = $"Detected {gpus.Count} NVIDIA GPU(s)  •  Updated {DateTime.Now:HH:mm:ss}";
    }
}
