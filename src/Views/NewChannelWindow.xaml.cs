/*
 * Collects a channel name, output and encoder settings, and hands back a new Channel through
 * CreatedChannel with DialogResult true. A class-wide Loaded handler defers a one-time setup that
 * turns the output field into a TCP port field: it relabels the text beside it, prefills a free
 * port found from 9000 upward, and routes the "Create Channel" button to PortModeCreate_Click.
 * That handler checks the port, runs the normal Create_Click with the output field blanked, and on
 * success stores the port on the channel and starts its listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class NewChannelWindow : Window
{
    /// <summary>
    /// Set at the start of setup so the relabelling and handler swap happen once even if Loaded
    /// fires again.
    /// </summary>
    private bool _portModeConfigured;
    private Button? _portModeCreateButton;

    static NewChannelWindow()
    {
        // Applies to every instance of this window, so no constructor call is needed for the port
        // setup.
        EventManager.RegisterClassHandler(typeof(NewChannelWindow), FrameworkElement.LoadedEvent, new RoutedEventHandler(PortModeWindow_Loaded));
    }

    private static void PortModeWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is NewChannelWindow window && !window._portModeConfigured)
        {
            // ContextIdle runs the setup after higher-priority pending work such as layout, once
            // the window's content is in place.
            window.Dispatcher.BeginInvoke(new Action(window.ConfigurePortMode), DispatcherPriority.ContextIdle);
        }
    }

    private void ConfigurePortMode()
    {
        if (_portModeConfigured)
        {
            return;
        }

        _portModeConfigured = true;
        if (OutputUrlTextBox.Parent is StackPanel stack)
        {
            // Depends on panel order: the first TextBlock is treated as the caption and the second
            // as the hint; missing ones are simply skipped.
            var labels = stack.Children.OfType<TextBlock>().ToList();
            if (labels.Count > 0)
            {
                labels[0].Text = "Network TCP port";
            }

            if (labels.Count > 1)
            {
                labels[1].Text = "HTTP MPEG-TS listener. The first channel normally uses 9000, the next 9001, and so on. Forward the same TCP port on MikroTik when the panel connects through your public IP.";
            }
        }

        var autoPort = ChannelPortServerService.GetNextAvailablePort(9000, null);
        // A non-positive result falls back to 9000.
        if (autoPort <= 0)
        {
            autoPort = 9000;
        }

        OutputUrlTextBox.Text = autoPort.ToString();
        // The button is matched by its caption, ignoring case; if none matches, Create_Click stays
        // wired and the port text would be saved as the output URL.
        _portModeCreateButton = FindLogicalDescendants<Button>(this)
            .FirstOrDefault(button => string.Equals(button.Content?.ToString(), "Create Channel", StringComparison.OrdinalIgnoreCase));
        if (_portModeCreateButton != null)
        {
            // Removing first means one click never runs both handlers.
            _portModeCreateButton.Click -= Create_Click;
            _portModeCreateButton.Click += PortModeCreate_Click;
        }
    }

    private void PortModeCreate_Click(object sender, RoutedEventArgs e)
    {
        // Input is trimmed, so " 9001 " passes while "70000" or "0" is rejected.
        if (!int.TryParse(OutputUrlTextBox.Text.Trim(), out var port) || port <= 0 || port > 65535)
        {
            MessageBox.Show("Enter a TCP port between 1 and 65535.", "TV Channel Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Guid.Empty is passed because the channel does not exist yet.
        if (!ChannelPortServerService.IsPortAvailable(Guid.Empty, port))
        {
            MessageBox.Show($"TCP port {port} is already in use. Choose another port.", "TV Channel Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var originalPortText = OutputUrlTextBox.Text;
        // Blanked so Create_Click stores an empty OutputUrl rather than the port number.
        OutputUrlTextBox.Text = string.Empty;
        Create_Click(sender, e);
        // Create_Click returns early without a channel or DialogResult when its own checks fail.
        if (CreatedChannel != null && DialogResult == true)
        {
            CreatedChannel.NetworkPort = port;
            CreatedChannel.OutputUrl = string.Empty;
            // The returned value is ignored; the channel is handed back either way.
            ChannelPortServerService.TryStart(CreatedChannel.Id, port, null, CreatedChannel.Name);
        }
        else
        {
            // Restores the user's port so a failed attempt can be retried.
            OutputUrlTextBox.Text = originalPortText;
        }
    }

    /// <summary>
    /// Lazy depth-first walk that yields each match before searching its children.
    /// </summary>
    private static IEnumerable<T> FindLogicalDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var descendant in FindLogicalDescendants<T>(child))
            {
                yield return descendant;
            }
        }
    }

    public Channel? CreatedChannel { get; private set; }

    public NewChannelWindow()
    {
        InitializeComponent();
        LocalizationService.Apply(this);
    }

    public NewChannelWindow(string suggestedName) : this() => ChannelNameTextBox.Text = suggestedName;

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Create_Click(object sender, RoutedEventArgs e)
    {
        var name = ChannelNameTextBox.Text.Trim();
        var output = OutputUrlTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            MessageBox.Show("Enter a channel name.", "TV Channel Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Bitrates below 500 are rejected as well as non-numbers.
        if (!int.TryParse(BitrateTextBox.Text.Trim(), out var bitrate) || bitrate < 500)
        {
            MessageBox.Show("Enter a valid video bitrate.", "TV Channel Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var resolution = (ResolutionComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "1920 x 1080";
        // "1920 x 1080" yields "1920" and "1080"; content without that shape makes int.Parse
        // throw.
        var split = resolution.Split('x', StringSplitOptions.TrimEntries);
        // Takes the first word, so an item like "30 fps" gives 30.
        var fps = int.Parse((FpsComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString()?.Split(' ')[0] ?? "25");
        var codec = (CodecComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "h264";
        var encoderMode = (EncoderModeComboBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag?.ToString() ?? "Auto";

        CreatedChannel = new Channel
        {
            Name = name,
            OutputUrl = output,
            Encoder = new EncoderSettings
            {
                Width = int.Parse(split[0]),
                Height = int.Parse(split[1]),
                FramesPerSecond = fps,
                VideoBitrateKbps = bitrate,
                VideoCodec = string.Equals(codec, "hevc", StringComparison.OrdinalIgnoreCase) ? "hevc_nvenc" : "h264_nvenc",
                Preset = "p4",
                GpuIndex = 0,
                EncoderMode = encoderMode
            }
        };

        DialogResult = true;
    }
}
