using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

/// <summary>
/// Live Text console. Message and ON/OFF changes apply while the channel is
/// running; style changes take effect after the next channel restart.
/// </summary>
public partial class LiveTextWindow : Window
{
    private readonly Channel _channel;
    private readonly bool _isRunning;
    private readonly Func<System.Threading.Tasks.Task> _saveAsync;

    public LiveTextWindow(Channel channel, bool isRunning, Func<System.Threading.Tasks.Task> saveAsync)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        _channel.NormalizeLegacyData();
        _isRunning = isRunning;
        _saveAsync = saveAsync ?? throw new ArgumentNullException(nameof(saveAsync));
        InitializeComponent();
        LocalizationService.Apply(this);
        Loaded += LiveTextWindow_Loaded;
    }

    private void LiveTextWindow_Loaded(object sender, RoutedEventArgs e)
    {
        ChannelNameText.Text = _channel.Name;
        RuntimeStateText.Text = _isRunning ? "CHANNEL ON AIR" : "CHANNEL STOPPED";
        TickerCheck.IsChecked = _channel.Overlay.TickerEnabled;
        TickerText.Text = _channel.Overlay.TickerText;
        TickerFontSizeSlider.Value = Math.Clamp(_channel.Overlay.TickerFontSize, 20, 64);
        TickerSpeedSlider.Value = Math.Clamp(_channel.Overlay.TickerSpeed, 30, 300);
        SelectCombo(TickerFontCombo, FriendlyTickerFont(_channel.Overlay.TickerFontFamily));
        SelectCombo(TickerColorCombo, FriendlyTickerColor(_channel.Overlay.TickerFontColor));
        StatusText.Text = _isRunning
            ? "Live message editing is ready. Apply changes without stopping the channel."
            : "Changes will be saved and used when the channel starts.";
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _channel.Overlay.TickerEnabled = TickerCheck.IsChecked == true;
            _channel.Overlay.TickerText = TickerText.Text;
            _channel.Overlay.TickerFontSize = (int)TickerFontSizeSlider.Value;
            _channel.Overlay.TickerSpeed = (int)TickerSpeedSlider.Value;
            _channel.Overlay.TickerFontFamily = ComboValue(TickerFontCombo, "Arial");
            _channel.Overlay.TickerFontColor = ComboValue(TickerColorCombo, "White");

            ChannelEngineService.UpdateLiveTextFile(_channel);
            await _saveAsync();
            StatusText.Text = _isRunning
                ? "Applied. Message and ON/OFF are live now; style changes will use the saved values after the next channel restart."
                : "Saved. Live Text will use these settings when the channel starts.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unable to apply Live Text: " + ex.Message;
            MessageBox.Show(ex.Message, "Live Text", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private static string ComboValue(ComboBox combo, string fallback)
    {
        if (combo.SelectedItem is ComboBoxItem item && item.Content != null)
            return item.Content.ToString() ?? fallback;
        return string.IsNullOrWhiteSpace(combo.Text) ? fallback : combo.Text.Trim();
    }

    private static void SelectCombo(ComboBox combo, string value)
    {
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        combo.SelectedIndex = 0;
    }

    private static string FriendlyTickerFont(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "Arial";
        return value.Trim().ToLowerInvariant() switch
        {
            "segoe ui" => "Segoe UI",
            "verdana" => "Verdana",
            "georgia" => "Georgia",
            "times new roman" => "Times New Roman",
            "consolas" => "Consolas",
            "trebuchet ms" => "Trebuchet MS",
            _ => "Arial"
        };
    }

    private static string FriendlyTickerColor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "White";
        return value.Trim().ToLowerInvariant() switch
        {
            "yellow" => "Yellow",
            "cyan" => "Cyan",
            "lime" => "Lime",
            "orange" => "Orange",
            "magenta" => "Magenta",
            "red" => "Red",
            _ => "White"
        };
    }
}
