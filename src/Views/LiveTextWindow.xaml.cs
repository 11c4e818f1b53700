/*
 * Edits a channel's overlay ticker settings and shows a scaled, scrolling preview of the banner.
 * Loaded copies the overlay values into the controls, clamped to the slider ranges, with font and
 * colour names matched to the combo items. After that, every control change and every canvas
 * resize rebuilds the preview. Apply writes the control values back into the shared Channel,
 * updates the live text file and then awaits the caller's save delegate. A failure in either step
 * is shown in the status line and in a message box. _isRunning changes only the wording.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;
using Controls = System.Windows.Controls;
using Shapes = System.Windows.Shapes;

namespace TVChannelStudio.App.Views;

public partial class LiveTextWindow : Window
{
    private readonly Channel _channel;
    private readonly bool _isRunning;
    private readonly Func<Task> _saveAsync;

    public LiveTextWindow(Channel channel, bool isRunning, Func<Task> saveAsync)
    {
        _channel = channel ?? throw new ArgumentNullException(nameof(channel));
        // Normalization runs before any overlay field is read, here or in Loaded.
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
        RuntimeStateText.Text = _isRunning ? "KANAL UŽIVO" : "KANAL ZAUSTAVLJEN";
        TickerCheck.IsChecked = _channel.Overlay.TickerEnabled;
        TickerText.Text = _channel.Overlay.TickerText;
        // Stored values outside the slider ranges are clamped here, so a stored size of 80 shows
        // as 64, and Apply would then save 64.
        TickerFontSizeSlider.Value = Math.Clamp(_channel.Overlay.TickerFontSize, 20, 64);
        TickerSpeedSlider.Value = Math.Clamp(_channel.Overlay.TickerSpeed, 30, 300);
        SelectCombo(TickerFontCombo, FriendlyTickerFont(_channel.Overlay.TickerFontFamily));
        SelectCombo(TickerColorCombo, FriendlyTickerColor(_channel.Overlay.TickerFontColor));
        StatusText.Text = _isRunning
            ? "Tekst možeš da izmeniš dok kanal radi. Font, boja, veličina i brzina primenjuju se od sledećeg klipa."
            : "Sačuvana poruka će se prikazati kada pokreneš kanal.";
        RefreshTickerPreview();
    }

    private void PreviewInputChanged(object sender, RoutedEventArgs e)
    {
        // Changes raised before the window has loaded, such as those from InitializeComponent, are
        // skipped; Loaded ends with one explicit refresh.
        if (IsLoaded)
        {
            RefreshTickerPreview();
        }
    }

    private void RefreshTickerPreview()
    {
        // Passing null removes the running animation, so the old scroll stops even when the banner
        // is about to be hidden.
        TickerPreviewBanner.BeginAnimation(Controls.Canvas.LeftProperty, null);
        // Line breaks become spaces, and text that is empty after trimming counts as no message.
        var text = TickerText.Text.ReplaceLineEndings(" ").Trim();
        var hasText = TickerCheck.IsChecked == true && text.Length > 0;
        TickerPreviewBanner.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;
        TickerPreviewHint.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        TickerPreviewHint.Text = TickerCheck.IsChecked == true ? "Unesi tekst poruke" : "Poruka je isključena";

        var previewWidth = TickerPreviewCanvas.ActualWidth;
        // ActualWidth is 0 before layout; the canvas SizeChanged handler calls this method again
        // once the canvas has a width.
        if (!hasText || previewWidth <= 0)
        {
            return;
        }

        // The preview is scaled from encoder pixels to canvas pixels, with a width of at least
        // 320. Example: a 688-pixel canvas and a 1920 encoder give a scale of about 0.358, so a
        // size of 40 becomes a 14.3 font, which the clamp below keeps within 10 to 30.
        var scale = previewWidth / Math.Max(320, _channel.Encoder.Width);
        TickerPreviewText.Text = text;
        TickerPreviewText.FontFamily = new FontFamily(ComboValue(TickerFontCombo, "Arial"));
        TickerPreviewText.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ComboValue(TickerColorCombo, "White")));
        TickerPreviewText.FontSize = Math.Clamp(TickerFontSizeSlider.Value * scale, 10, 30);
        // Measuring with unlimited space gives the banner's natural single-line width before
        // layout has run.
        TickerPreviewBanner.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var bannerWidth = TickerPreviewBanner.DesiredSize.Width;
        // Speed 120 at scale 0.358 gives about 43 px/s; the floor of 10 stops a tiny scale from
        // making the duration enormous.
        var speedPixelsPerSecond = Math.Max(10, TickerSpeedSlider.Value * scale);
        // The banner travels from the right edge (previewWidth) until it is fully off the left
        // edge (-bannerWidth). For example, 688 + 200 = 888 px at 43 px/s takes about 20.7 s.
        var duration = TimeSpan.FromSeconds((previewWidth + bannerWidth) / speedPixelsPerSecond);
        var animation = new DoubleAnimation(previewWidth, -bannerWidth, duration)
        {
            RepeatBehavior = RepeatBehavior.Forever
        };
        TickerPreviewBanner.BeginAnimation(Controls.Canvas.LeftProperty, animation);
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _channel.Overlay.TickerEnabled = TickerCheck.IsChecked == true;
            // The raw text is stored with its line breaks, unlike the flattened preview text.
            _channel.Overlay.TickerText = TickerText.Text;
            // The sliders snap to whole-number ticks, so the cast drops nothing.
            _channel.Overlay.TickerFontSize = (int)TickerFontSizeSlider.Value;
            _channel.Overlay.TickerSpeed = (int)TickerSpeedSlider.Value;
            _channel.Overlay.TickerFontFamily = ComboValue(TickerFontCombo, "Arial");
            _channel.Overlay.TickerFontColor = ComboValue(TickerColorCombo, "White");

            // The file is written and the Channel is modified before the save runs, so a failing
            // save leaves both changes in place.
            ChannelEngineService.UpdateLiveTextFile(_channel);
            await _saveAsync();
            StatusText.Text = _isRunning
                ? "Sačuvano. Promena teksta stiže posle bafera. Ako sloj teksta još nije učitan, poruka počinje od sledećeg klipa."
                : "Sačuvano. Poruka će se prikazati kada pokreneš kanal.";
        }
        catch (Exception ex)
        {
            StatusText.Text = "Unable to apply Live Text: " + ex.Message;
            System.Windows.MessageBox.Show(ex.Message, "Live Text", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static string ComboValue(Controls.ComboBox combo, string fallback)
    {
        // Returns the selected item's content, or else the combo's non-blank Text trimmed, or else
        // the fallback.
        return (combo.SelectedItem as Controls.ComboBoxItem)?.Content?.ToString() switch
        {
            null when !string.IsNullOrWhiteSpace(combo.Text) => combo.Text.Trim(),
            null => fallback,
            var value => value
        };
    }

    private static void SelectCombo(Controls.ComboBox combo, string value)
    {
        foreach (var item in combo.Items.OfType<Controls.ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        // When no item matches, the first item is selected: Arial or White.
        combo.SelectedIndex = 0;
    }

    private static string FriendlyTickerFont(string? value)
    {
        // Names are matched case-insensitively after trimming, so "  VERDANA " gives "Verdana",
        // and any unlisted or blank name gives "Arial".
        return string.IsNullOrWhiteSpace(value) ? "Arial" : value.Trim().ToLowerInvariant() switch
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
        // Colours follow the same rule: "CYAN" gives "Cyan", and any unlisted or blank value gives
        // "White".
        return string.IsNullOrWhiteSpace(value) ? "White" : value.Trim().ToLowerInvariant() switch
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
