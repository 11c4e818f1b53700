using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace TVChannelStudio.App.Services;

public sealed class LoggingService
{
    private const long MaxLogBytes = 10L * 1024L * 1024L;
    private const int RetentionDays = 14;
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks = new(StringComparer.OrdinalIgnoreCase);
    public string LogDirectory { get; }

    public LoggingService()
    {
        LogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TVChannelStudio",
            "Logs");

        Directory.CreateDirectory(LogDirectory);
        CleanupOldLogs();
    }

    public async Task WriteAsync(string channel, string message)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            string safeChannel = SafeChannelName(channel);
            string file = Path.Combine(LogDirectory, $"{safeChannel}-{DateTime.Today:yyyyMMdd}.log");
            var gate = FileLocks.GetOrAdd(file, _ => new SemaphoreSlim(1, 1));
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}";
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                RotateIfNeeded(file);
                for (int attempt = 1; attempt <= 5; attempt++)
                {
                    try
                    {
                        await File.AppendAllTextAsync(file, line, Encoding.UTF8).ConfigureAwait(false);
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
            // Logging must never take down the encoder or control UI.
        }
    }

    public string ReadRecent(int maxChars = 30000)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);

            var files = Directory.GetFiles(LogDirectory, "*.log*");

            var latest = files
                .OrderByDescending(File.GetLastWriteTime)
                .Take(10);

            return ReadFiles(latest, maxChars);
        }
        catch
        {
            return string.Empty;
        }
    }

    public string ReadChannelRecent(string channel, int maxChars = 30000)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);

            string safeChannel = SafeChannelName(channel);

            var files = Directory
                .GetFiles(LogDirectory, safeChannel + "-*.log*")
                .OrderByDescending(File.GetLastWriteTime)
                .Take(10);

            return ReadFiles(files, maxChars);
        }
        catch
        {
            return string.Empty;
        }
    }

    private static void RotateIfNeeded(string file)
    {
        if (!File.Exists(file) || new FileInfo(file).Length < MaxLogBytes)
        {
            return;
        }

        for (int i = 4; i >= 1; i--)
        {
            string source = i == 1 ? file : file + "." + (i - 1);
            string destination = file + "." + i;
            if (File.Exists(source))
            {
                File.Move(source, destination, overwrite: true);
            }
        }
    }

    private void CleanupOldLogs()
    {
        DateTime cutoff = DateTime.Now.AddDays(-RetentionDays);
        foreach (string file in Directory.GetFiles(LogDirectory, "*.log*"))
        {
            try
            {
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
            catch
            {
                // Log cleanup must never interrupt the control application.
            }
        }
    }

    private static string ReadFiles(IEnumerable<string> files, int maxChars)
    {
        if (maxChars <= 0)
        {
            return string.Empty;
        }

        string separator = Environment.NewLine + Environment.NewLine;

        var ordered = files
            .Where(File.Exists)
            .OrderByDescending(File.GetLastWriteTimeUtc)
            .ToList();

        var chunks = new List<string>();
        int remaining = maxChars;

        foreach (string file in ordered)
        {
            if (remaining <= 0)
            {
                break;
            }

            try
            {
                string title = "--- " + Path.GetFileName(file) + " ---" + Environment.NewLine;
                int contentBudget = Math.Max(0, remaining - title.Length);
                string content = ReadTail(file, contentBudget);
                string chunk = title + content;
                if (chunk.Length > remaining)
                {
                    chunk = chunk[^remaining..];
                }
                chunks.Add(chunk);
                remaining -= chunk.Length;
                if (remaining > separator.Length)
                {
                    remaining -= separator.Length;
                }
                else
                {
                    remaining = 0;
                }
            }
            catch (IOException ex)
            {
                string chunk = $"--- {Path.GetFileName(file)} ---{Environment.NewLine}[Log temporarily unavailable: {ex.Message}]";
                if (chunk.Length > remaining)
                {
                    chunk = chunk[^remaining..];
                }
                chunks.Add(chunk);
                remaining -= chunk.Length;
            }
            catch (UnauthorizedAccessException ex)
            {
                string chunk = $"--- {Path.GetFileName(file)} ---{Environment.NewLine}[Log access unavailable: {ex.Message}]";
                if (chunk.Length > remaining)
                {
                    chunk = chunk[^remaining..];
                }
                chunks.Add(chunk);
                remaining -= chunk.Length;
            }
        }

        string combined = string.Join(separator, chunks.AsEnumerable().Reverse());

        return combined.Length <= maxChars
            ? combined
            : combined[^maxChars..];
    }

    private static string ReadTail(string path, int maxChars)
    {
        if (maxChars <= 0)
        {
            return string.Empty;
        }
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long bytesToRead = Math.Min(stream.Length, Math.Max(4096L, (long)maxChars * 4L));
        bool readWasPartial = bytesToRead < stream.Length;
        if (readWasPartial)
        {
            stream.Seek(-bytesToRead, SeekOrigin.End);
        }
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string content = reader.ReadToEnd();
        if (readWasPartial)
        {
            int firstLine = content.IndexOf('\n');
            if (firstLine >= 0 && firstLine + 1 < content.Length)
            {
                content = content[(firstLine + 1)..];
            }
        }
        return content.Length <= maxChars ? content : content[^maxChars..];
    }

    private static string SafeChannelName(string channel)
    {
        string safe = string.Join("_", channel.Split(Path.GetInvalidFileNameChars()));
        return string.IsNullOrWhiteSpace(safe) ? "Application" : safe;
    }
}
