/*
 * Both start buttons close the dialog with DialogResult true and differ only in StartWithPreview.
 * Cancel closes it with false and leaves StartWithPreview at its default of false.
 */
using System.Windows;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class StartChannelWindow : Window
{
    public bool StartWithPreview { get; private set; }

    public StartChannelWindow(string channelName)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        ChannelNameText.Text = channelName;
    }

    private void StartOnly_Click(object sender, RoutedEventArgs e)
    {
        StartWithPreview = false;
        DialogResult = true;
    }

    private void StartWithPreview_Click(object sender, RoutedEventArgs e)
    {
        StartWithPreview = true;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
