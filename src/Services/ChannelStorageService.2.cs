using System.IO;
using System.Text.Json;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class ChannelStorageService
{
    private readonly string _dataFile;
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };

    public ChannelStorageService()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVChannelStudio");
        Directory.CreateDirectory(folder);
        _dataFile = Path.Combine(folder, "channels.json");
    }

    public Task<List<Channel>> LoadAsync() => AtomicJsonFile.LoadAsync<List<Channel>>(_dataFile, [], _options);

    public Task SaveAsync(IEnumerable<Channel> channels) => AtomicJsonFile.SaveAsync(_dataFile, channels.ToList(), _options);
}
