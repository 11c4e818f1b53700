/*
 * Stores the application settings as indented JSON in settings.json under the user's local
 * application data folder, with AtomicJsonFile doing the reading and writing. On every load, the
 * FFmpeg and ffprobe paths are replaced with the bundled ones, so saved values for those two
 * fields never take effect.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class AppSettingsService
{
    private readonly string _path;
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public AppSettingsService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVChannelStudio");
        // CreateDirectory does nothing if the folder already exists, so creating this service more
        // than once is harmless.
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "settings.json");
    }

    public async Task<AppSettings> LoadAsync()
    {
        // FFmpeg is always included in the application package.
        // Override any obsolete path saved by an older configuration.
        var settings = await AtomicJsonFile.LoadAsync(_path, new AppSettings(), _options);
        settings.FfmpegPath = BundledFfmpegPaths.FfmpegPath;
        settings.FfprobePath = BundledFfmpegPaths.FfprobePath;
        return settings;
    }
    public Task SaveAsync(AppSettings settings) => AtomicJsonFile.SaveAsync(_path, settings, _options);
}
