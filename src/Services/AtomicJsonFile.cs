using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TVChannelStudio.App.Services;

/// <summary>
/// Shared crash-safe JSON persistence. Writes a complete .tmp file, validates it,
/// keeps the previous file as .bak and then performs one atomic replacement.
/// Loading falls back to .bak if the primary file is damaged.
/// </summary>
internal static class AtomicJsonFile
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<T> LoadAsync<T>(string path, T fallback, JsonSerializerOptions options)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var candidate in new[] { path, path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try
                {
                    var json = await File.ReadAllTextAsync(candidate).ConfigureAwait(false);
                    var value = JsonSerializer.Deserialize<T>(json, options);
                    if (value is not null) return value;
                }
                catch (Exception ex) when (ex is JsonException or IOException)
                {
                    // Try next candidate; bad files are never accepted.
                }
            }
            return fallback;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task SaveAsync<T>(string path, T value, JsonSerializerOptions options)
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        var temporaryPath = path + ".tmp";
        var backupPath = path + ".bak";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var json = JsonSerializer.Serialize(value, options);
            await File.WriteAllTextAsync(temporaryPath, json).ConfigureAwait(false);
            using (JsonDocument.Parse(await File.ReadAllTextAsync(temporaryPath).ConfigureAwait(false))) { }
            if (File.Exists(path)) File.Copy(path, backupPath, overwrite: true);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
            Gate.Release();
        }
    }
}
