/*
 * Plays an off-air channel's playlist locally with a MediaElement, starting at the given item (or
 * the first one when it is null or no longer in the playlist). When an item ends the next one
 * starts; after the last item playback wraps to the first only if the channel loops its playlist.
 * Play starts the current item from its beginning, or the first item once the end was reached;
 * Stop rewinds the current item. A file that cannot be played is reported in the status text.
 * Closing the window releases the media.
 */
using System.Windows;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class PreviewPlayerWindow : Window
{
    private readonly Channel _channel;
    private int _index;

    public PreviewPlayerWindow(Channel channel, PlaylistItem? startItem)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        _channel = channel;
        _index = startItem is null ? 0 : Math.Max(0, channel.Playlist.IndexOf(startItem));
        Title = $"Preview — {channel.Name}";
        Loaded += (_, _) => PlayCurrent();
        Closed += (_, _) => Player.Close();
    }

    private void PlayCurrent()
    {
        if (_index >= _channel.Playlist.Count)
        {
            Player.Stop();
            NowPlayingText.Text = "End of playlist";
            return;
        }

        var item = _channel.Playlist[_index];
        NowPlayingText.Text = item.FileName;
        Player.Source = new Uri(item.FilePath, UriKind.RelativeOrAbsolute);
        // An unchanged Source does not reload, so a repeated item is rewound explicitly.
        Player.Position = TimeSpan.Zero;
        Player.Play();
    }

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        if (_index >= _channel.Playlist.Count)
        {
            _index = 0;
        }

        PlayCurrent();
    }

    private void Stop_Click(object sender, RoutedEventArgs e) => Player.Stop();

    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        _index++;
        if (_index >= _channel.Playlist.Count && _channel.LoopPlaylist)
        {
            _index = 0;
        }

        PlayCurrent();
    }

    private void Player_MediaFailed(object sender, ExceptionRoutedEventArgs e) =>
        NowPlayingText.Text = "Cannot play: " + e.ErrorException.Message;
}
