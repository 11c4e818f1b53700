/*
 * Writes timestamped lines to per-channel daily log files under the user's local application data
 * folder, and reads recent log text back for display. Construction creates the folder and deletes
 * logs not written for 14 days. WriteAsync serializes writers to each file through a shared
 * semaphore and rotates a file past 10 MiB into numbered backups. It also retries failed appends
 * and swallows every error. ReadRecent and ReadChannelRecent take the ten most recently written
 * files, and ReadFiles fits their tails into a character budget with the newest text last.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace TVChannelStudio.App.Services;

public sealed class LoggingService
{
    private const long MaxLogBytes = 10L * 1024 * 1024;
    private const int RetentionDays = 14;
    /// <summary>
    /// Static, so every instance shares one gate per path; keys compare case-insensitively.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new(StringComparer.OrdinalIgnoreCase);

    public string LogDirectory { get; }

    public LoggingService()
    {
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TVChannelStudio", "Logs");
        Directory.CreateDirectory(LogDirectory);
        CleanupOldLogs();
    }

    public async Task WriteAsync(string channel, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var safeChannel = SafeChannelName(channel);
            // A new file starts each day, for example News-yyyyMMdd.log for channel News.
            var logFile = Path.Combine(LogDirectory, $"{safeChannel}-{DateTime.Today:yyyyMMdd}.log");
            var gate = FileLocks.GetOrAdd(logFile, _ => new SemaphoreSlim(1, 1));
            var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            // The gate covers both rotation and append, so no writer in this process appends to a
            // file while it is being moved.
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                RotateIfNeeded(logFile);
                // Up to five attempts, waiting 40, 80, 120 and 160 ms between them; a fifth
                // IOException or any access denial drops the line silently.
                for (var attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        await File.AppendAllTextAsync(logFile, line, Encoding.UTF8).ConfigureAwait(false);
                        return;
                    }
                    catch (IOException) when (attempt < 5)
                    {
                        await Task.Delay(attempt * 40).ConfigureAwait(false);
                    }
                    catch (IOException)
                    {
                        return;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return;
                    }
                }
            }
            finally
            {
                gate.Release();
            }
        }
        catch
        {
            // Logging must never take down the application.
        }
    }

    public string ReadRecent(int maxChars = 30_000)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // The pattern "*.log*" also matches rotated backups such as News-yyyyMMdd.log.3.
            var files = Directory.GetFiles(LogDirectory, "*.log*")
                .OrderByDescending(File.GetLastWriteTime)
                .Take(10);
            return ReadFiles(files, maxChars);
        }
        catch
        {
            return string.Empty;
        }
    }

    public string ReadChannelRecent(string channel, int maxChars = 30_000)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            var safeChannel = SafeChannelName(channel);
            // Exactly eight characters of date, so channel News does not read News-Extra's files.
            var files = Directory.GetFiles(LogDirectory, safeChannel + "-????????.log*")
                .OrderByDescending(File.GetLastWriteTime)
                .Take(10);
            return ReadFiles(files, maxChars);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void RotateIfNeeded(string path)
    {
        // A missing file or one under 10 MiB is left alone. Rotation runs before the append, so
        // the line that triggered it begins a fresh file.
        if (!File.Exists(path) || new FileInfo(path).Length < MaxLogBytes) return;

        // Moves the oldest first: .3 overwrites .4, then .2 becomes .3, .1 becomes .2, and the
        // live file becomes .1, so at most four backups remain per file.
        for (var index = 4; index >= 1; index--)
        {
            var source = index == 1 ? path : $"{path}.{index - 1}";
            var target = $"{path}.{index}";
            if (File.Exists(source)) File.Move(source, target, true);
        }
    }

    private void CleanupOldLogs()
    {
        // The check uses last write time, so a file still being appended to survives however old
        // its name is.
        var cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (var file in Directory.GetFiles(LogDirectory, "*.log*"))
        {
            try
            {
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
            }
            catch
            {
                // Old log cleanup is opportunistic.
            }
        }
    }

    private static string ReadFiles(IEnumerable<string> files, int maxChars)
    {
        if (maxChars <= 0) return string.Empty;

        var separator = Environment.NewLine + Environment.NewLine;
        // Files removed since they were listed are skipped. Newest comes first, so recent text
        // claims the budget before older text.
        var ordered = files
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();
        var chunks = new List<string>();
        var remaining = maxChars;

        foreach (var file in ordered)
        {
            if (remaining <= 0) break;

            try
            {
                var header = $"--- {Path.GetFileName(file)} ---{Environment.NewLine}";
                // The header is charged first: with 30000 remaining and a 30-character header, the
                // tail may use 29970.
                var contentBudget = Math.Max(0, remaining - header.Length);
                var content = ReadTail(file, contentBudget);
                var chunk = header + content;
                // Trimming keeps the end of the chunk, because the newest lines are there.
                if (chunk.Length > remaining) chunk = chunk[^remaining..];

                chunks.Add(chunk);
                remaining -= chunk.Length;
                // Room is kept for the separator that Join will insert before the next chunk; if
                // it does not fit, reading stops.
                if (remaining > separator.Length) remaining -= separator.Length;
                else remaining = 0;
            }
            catch (IOException ex)
            {
                // A file that cannot be read shows a placeholder under its header, so the gap
                // stays visible.
                var message = $"--- {Path.GetFileName(file)} ---{Environment.NewLine}[Log temporarily unavailable: {ex.Message}]";
                if (message.Length > remaining) message = message[^remaining..];
                chunks.Add(message);
                remaining -= message.Length;
            }
            catch (UnauthorizedAccessException ex)
            {
                var message = $"--- {Path.GetFileName(file)} ---{Environment.NewLine}[Log access unavailable: {ex.Message}]";
                if (message.Length > remaining) message = message[^remaining..];
                chunks.Add(message);
                remaining -= message.Length;
            }
        }

        // Reversing puts the oldest chunk first and the newest at the end. The final trim keeps
        // only the last maxChars characters.
        var combined = string.Join(separator, chunks.AsEnumerable().Reverse());
        return combined.Length <= maxChars ? combined : combined[^maxChars..];
    }

    private static string ReadTail(string path, int maxChars)
    {
        if (maxChars <= 0) return string.Empty;
        // Sharing ReadWrite and Delete lets the tail be read while a writer appends or rotation
        // moves the file.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // Reads at least 4 KiB and otherwise 4 bytes per wanted character, the UTF-8 maximum. For
        // example, 30000 characters reads the last 120000 bytes.
        var readCount = Math.Min(stream.Length, Math.Max(4096L, maxChars * 4L));
        var truncated = readCount < stream.Length;
        if (truncated) stream.Seek(-readCount, SeekOrigin.End);
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var content = reader.ReadToEnd();
        if (truncated)
        {
            // A seek into the middle may land mid-line or mid-character, so everything up to the
            // first newline is dropped.
            var firstLine = content.IndexOf('\n');
            if (firstLine >= 0 && firstLine + 1 < content.Length) content = content[(firstLine + 1)..];
        }
        return content.Length <= maxChars ? content : content[^maxChars..];
    }

    private static string SafeChannelName(string channel)
    {
        // Each invalid file-name character becomes an underscore, so "a/b" gives "a_b". An empty
        // or whitespace-only result falls back to "Application".
        var safe = string.Join("_", channel.Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(safe) ? "Application" : safe;
    }
}
