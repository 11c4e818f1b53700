/*
 * Helpers shared by the playout code: logging that never throws, one JSON checkpoint per channel
 * stored beside its live text file, detection of FFmpeg progress lines, and running actions on the
 * WPF UI thread.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace TVChannelStudio.App.Services;

public sealed partial class ChannelEngineService
{
    /// <summary>
    /// Failures are swallowed because FFmpeg's stderr handler calls this without awaiting it.
    /// </summary>
    private async Task SafeLogAsync(string channelName, string message)
    {
        try
        {
            await _logs.WriteAsync(channelName, message).ConfigureAwait(false);
        }
        catch
        {
        }
    }

    private string CheckpointPath(Guid channelId)
    {
        var directory = Path.GetDirectoryName(_liveTextPath(channelId))!;
        return Path.Combine(directory, $"playout-{channelId:N}.json");
    }

    /// <summary>
    /// A missing, unreadable or malformed checkpoint is read as null.
    /// </summary>
    private PlayoutCheckpoint? ReadCheckpoint(Guid channelId)
    {
        try
        {
            var path = CheckpointPath(channelId);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<PlayoutCheckpoint>(File.ReadAllText(path))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Writes a .tmp file and moves it over the target, so the checkpoint is replaced in one step.
    /// I/O and permission errors are ignored.
    /// </summary>
    private void SaveCheckpoint(Guid channelId, PlayoutCheckpoint checkpoint)
    {
        try
        {
            var path = CheckpointPath(channelId);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(checkpoint));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Matches frame=, time= or out_time anywhere in the line, ignoring case.
    /// </summary>
    private static bool IsProgressLine(string line)
    {
        return line.Contains("frame=", StringComparison.OrdinalIgnoreCase)
            || line.Contains("time=", StringComparison.OrdinalIgnoreCase)
            || line.Contains("out_time", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True once the program runs as a WPF application. The engine's own tests run it without WPF,
    /// where the WPF assemblies cannot even be loaded.
    /// </summary>
    private static bool WpfLoaded =>
        AppDomain.CurrentDomain.GetAssemblies().Any(assembly => assembly.GetName().Name == "PresentationFramework");

    private static Task RunOnUiAsync(Action action)
    {
        if (!WpfLoaded)
        {
            action();
            return Task.CompletedTask;
        }

        return RunOnDispatcherAsync(action);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static Task RunOnDispatcherAsync(Action action)
    {
        // Without a WPF dispatcher the action runs directly on the calling thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }
}
