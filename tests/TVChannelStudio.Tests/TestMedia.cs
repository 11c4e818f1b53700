using System.Diagnostics;
using System.Runtime.CompilerServices;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.Tests;

/// <summary>
/// Puts ffmpeg and ffprobe where BundledFfmpegPaths looks (FFmpeg beside the tests), the ffmpeg
/// being the NVENC stand-in from stubs/, keeps the program's data folder in a temporary directory
/// and makes short clips from ffmpeg's test sources.
/// </summary>
internal static class TestMedia
{
    public static readonly string Root = Directory.CreateTempSubdirectory("tvcs-tests-").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "data")).FullName);
        Directory.CreateDirectory(BundledFfmpegPaths.DirectoryPath);
        var repository = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repository, "stubs"))) repository = Path.GetDirectoryName(repository)!;
        Link(BundledFfmpegPaths.FfmpegPath, Path.Combine(repository, "stubs", "nvenc-gpu", "ffmpeg"));
        Link(BundledFfmpegPaths.FfprobePath, "/usr/bin/ffprobe");
    }

    private static void Link(string path, string target)
    {
        if (File.Exists(path)) File.Delete(path);
        File.CreateSymbolicLink(path, target);
    }

    /// <summary>
    /// A clip of test pattern and tone, 320x180 at 25 fps, or tone alone without video.
    /// </summary>
    public static string Clip(string name, double seconds, bool audio = true, bool video = true)
    {
        var path = Path.Combine(Root, name);
        var arguments = "-hide_banner -loglevel error -y "
            + (video ? $"-f lavfi -i testsrc=size=320x180:rate=25:duration={seconds} " : string.Empty)
            + (audio ? $"-f lavfi -i sine=frequency=440:duration={seconds} " : string.Empty)
            + (video ? "-c:v libx264 -preset ultrafast -pix_fmt yuv420p " : string.Empty) + $"{(audio ? "-c:a aac" : string.Empty)} \"{path}\"";
        using var process = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", arguments) { RedirectStandardError = true })!;
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
        return path;
    }
}
