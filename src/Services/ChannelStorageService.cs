/*
 * Loads and saves the channel list as indented JSON in channels.json, in a TVChannelStudio folder
 * under the user's local application data folder. The file reads and writes are handed to
 * AtomicJsonFile.
 */
using System.IO; using System.Text.Json; using TVChannelStudio.App.Models;
namespace TVChannelStudio.App.Services;
public sealed class ChannelStorageService
{
 private readonly string _dataFile;
 private readonly JsonSerializerOptions _options=new(){WriteIndented=true};
 /// <summary>
 /// The folder is created here, once per instance, before any load or save uses the path.
 /// </summary>
 public ChannelStorageService(){var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TVChannelStudio");Directory.CreateDirectory(root);_dataFile=Path.Combine(root,"channels.json");}
    public Task<List<Channel>> LoadAsync()=>AtomicJsonFile.LoadAsync(_dataFile,new List<Channel>(),_options);
 /// <summary>
 /// ToList walks the caller's sequence exactly once and passes a fixed list to the serializer.
 /// </summary>
 public Task SaveAsync(IEnumerable<Channel>channels)=>AtomicJsonFile.SaveAsync(_dataFile,channels.ToList(),_options);
}
