/*
 * Gives the expected paths of ffmpeg.exe and ffprobe.exe in an FFmpeg folder beside the app, ready
 * only when both exist.
 */
using System.IO;

namespace TVChannelStudio.App.Services;

public static class BundledFfmpegPaths
{
    public static string DirectoryPath =>
        Path.Combine(AppContext.BaseDirectory, "FFmpeg");

    public static string FfmpegPath =>
        Path.Combine(DirectoryPath, "ffmpeg.exe");

    public static string FfprobePath =>
        Path.Combine(DirectoryPath, "ffprobe.exe");

    public static bool IsReady =>
        File.Exists(FfmpegPath) && File.Exists(FfprobePath);
}
