namespace TVChannelStudio.App.Services;

public sealed record FfmpegCapabilities(
    bool CpuH264,
    bool NvidiaNvenc,
    bool IntelQsv,
    bool AmdAmf,
    string NvidiaDetails,
    string IntelDetails,
    string AmdDetails);
