/*
 * Moves the dragged playlist rows of the selected channel onto the row they are dropped on, or to
 * the end when dropped on empty space, keeping their current relative order. It then renumbers,
 * recalculates the schedule, saves, and restores the selection and summary.
 */
using System.Runtime;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TVChannelStudio.App.ViewModels;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class MainWindow : Window
{
    private async void PlayoutGrid_Drop(object sender, DragEventArgs e)
    {
        var channel = _viewModel.SelectedChannel;
        if (channel == null ||
            e.Data.GetData(typeof(List<PlaylistItem>)) is not List<PlaylistItem> drag ||
            drag.Count == 0)
            return;

        // Walks up the visual tree from the hit element to the enclosing row; with no row,
        // targetItem is null and the block is appended.
        var dropTarget = PlayoutGrid.InputHitTest(e.GetPosition(PlayoutGrid)) as DependencyObject;
        while (dropTarget != null && dropTarget is not DataGridRow)
            dropTarget = VisualTreeHelper.GetParent(dropTarget);
        var row = dropTarget as DataGridRow;
        var targetItem = row?.Item as PlaylistItem;
        var dragged = drag.OrderBy(item => channel.Playlist.IndexOf(item)).ToList();
        if (targetItem != null && dragged.Contains(targetItem))
            return;

        var target = targetItem == null
            ? channel.Playlist.Count
            : channel.Playlist.IndexOf(targetItem);
        // Dragged items above the target shift it up once removed: moving indexes 1 and 2 onto
        // index 5 inserts them at 3.
        var removedBeforeTarget = dragged.Count(item =>
        {
            var index = channel.Playlist.IndexOf(item);
            return index >= 0 && index < target;
        });

        foreach (var item in dragged)
            channel.Playlist.Remove(item);

        target = Math.Max(0, Math.Min(target - removedBeforeTarget, channel.Playlist.Count));
        foreach (var item in dragged)
            channel.Playlist.Insert(target++, item);

        Renumber(channel);
        RecalculateSchedule();
        await _viewModel.SaveAsync();
        RestorePlaylistSelection(dragged);
        UpdatePlaylistSummary();
    }
}
