/*
 * Records passed between the start and fallback code: one encoder attempt's flags, one start
 * attempt's outcome, and the winning process with its mode and transport segment.
 */
using System.Diagnostics;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    private sealed record PlayoutCheckpoint(Guid ItemId, string FilePath, TimeSpan Position);
    private sealed record EncoderAttempt(
        string Name,
        string Options,
        string DisplayMode,
        string InputOptions = "",
        bool UseCudaFrames = false,
        bool UseCudaDecodeOnly = false,
        bool UseQsvFrames = false,
        bool KeepFramesOnGpu = false,
        string? OutputPixelFormat = null);

    private sealed record StartAttemptResult(Process? Process, string ErrorText);

    private sealed record ItemStartResult(Process? Process, string DisplayMode, string ErrorText, BufferedTransport.Segment? Segment = null);
}
