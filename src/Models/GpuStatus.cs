namespace TVChannelStudio.App.Models;

public sealed class GpuStatus
{
    public int Index { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DriverVersion { get; set; } = string.Empty;
    public double GpuUsagePercent { get; set; }
    public double EncoderUsagePercent { get; set; }
    public double MemoryUsedMb { get; set; }
    public double MemoryTotalMb { get; set; }
    public double TemperatureCelsius { get; set; }
    public double MemoryUsagePercent => MemoryTotalMb > 0 ? MemoryUsedMb * 100 / MemoryTotalMb : 0;
}
