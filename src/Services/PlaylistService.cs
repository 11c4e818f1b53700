/*
 * Turns file paths into playlist items, dropping missing files first so Order counts up from zero
 * without gaps.
 */
using System.IO;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class PlaylistService
{
    public IReadOnlyList<PlaylistItem> CreateFromFiles(IEnumerable<string> files) =>
        files.Where(File.Exists).Select((file, index) => new PlaylistItem { FilePath = file, Order = index }).ToList();
}
