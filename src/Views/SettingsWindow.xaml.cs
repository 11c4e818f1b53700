/*
 * Code-behind for the settings dialog. On load it fills the controls from AppSettings. Save_Click
 * validates the inputs, writes them back, applies the Windows startup choice and the language, and
 * closes with DialogResult true. A class-level Loaded handler also rearranges the IPTV section
 * once per window: it hides the pull-token field and rewrites the help texts to describe a TCP
 * port per channel.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Makes ConfigurePortModeUi run only once per window, even if Loaded fires again.
    /// </summary>
    private bool _portModeUiConfigured;

    static SettingsWindow()
    {
        // Registered once per type, so every SettingsWindow instance gets this handler without
        // subscribing in its constructor.
        EventManager.RegisterClassHandler(
            typeof(SettingsWindow),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(PortModeWindow_Loaded));
    }

    private static void PortModeWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is SettingsWindow window && !window._portModeUiConfigured)
        {
            // Queued at ContextIdle priority, so it runs after the dispatcher's pending
            // higher-priority work rather than inside the Loaded event itself.
            window.Dispatcher.BeginInvoke(
                new Action(window.ConfigurePortModeUi),
                System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
    }

    private void ConfigurePortModeUi()
    {
        // Checked again because several Loaded events may have queued calls before the flag was
        // set.
        if (_portModeUiConfigured) return;
        _portModeUiConfigured = true;

        // Works only when the host text box sits directly in a StackPanel; with any other parent
        // the section is left unchanged.
        if (IptvPublicHostText.Parent is not StackPanel panel) return;

        int tokenIndex = panel.Children.IndexOf(IptvPullTokenText);

        if (tokenIndex >= 0)
        {
            IptvPullTokenText.Visibility = Visibility.Collapsed;

            // Expects a label TextBlock just before the token box and a note TextBlock just after
            // it. Each neighbour is hidden only if it is in range and is a TextBlock.
            if (tokenIndex - 1 >= 0 && panel.Children[tokenIndex - 1] is TextBlock labelBeforeToken)
            {
                labelBeforeToken.Visibility = Visibility.Collapsed;
            }

            if (tokenIndex + 1 < panel.Children.Count &&
                panel.Children[tokenIndex + 1] is TextBlock noteAfterToken)
            {
                noteAfterToken.Visibility = Visibility.Collapsed;
            }
        }

        // Hidden blocks are still included here. The first two TextBlocks are treated as the
        // heading and the description purely by their position.
        var textBlocks = panel.Children.OfType<TextBlock>().ToList();

        if (textBlocks.Count > 0)
        {
            textBlocks[0].Text = "NETWORK PORT ACCESS";
        }

        if (textBlocks.Count > 1)
        {
            textBlocks[1].Text =
                "Each channel has its own HTTP MPEG-TS TCP port. " +
                "The stream works with the PC's private/LAN IP and, " +
                "after MikroTik forwarding, with your public IP.";
        }

        // Found by its current wording; if no text contains this phrase, the note keeps its
        // existing text.
        var hostNote = textBlocks.FirstOrDefault(x =>
            x.Text.Contains("Used only to build", StringComparison.OrdinalIgnoreCase));

        if (hostNote != null)
        {
            hostNote.Text =
                "Optional. Used only when you copy the panel/public URL. " +
                "Enter the public IP address or hostname without http:// or a port.";
        }

        var addressNote = textBlocks.FirstOrDefault(x =>
            x.Text.Contains("8080", StringComparison.OrdinalIgnoreCase));

        if (addressNote != null)
        {
            addressNote.Text =
                "TCP ports are configured separately for each channel under Edit → Network output.";
        }
    }

    private readonly AppSettingsService _service = new();
    private Models.AppSettings _settings = new();

    public SettingsWindow()
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        Loaded += LoadedAsync;
    }

    private async void LoadedAsync(object sender, RoutedEventArgs e)
    {
        // Controls are filled once the read finishes. If no settings file can be read, the
        // defaults of a new AppSettings are used.
        _settings = await _service.LoadAsync();
        FfmpegText.Text = BundledFfmpegPaths.FfmpegPath;
        FfprobeText.Text = BundledFfmpegPaths.FfprobePath;
        AutoStartCheck.IsChecked = _settings.AutoStartChannels;
        WindowsStartCheck.IsChecked = _settings.StartWithWindows;
        SelectLanguage(_settings.Language);
        GpuWarningText.Text = _settings.GpuWarningPercent.ToString();
        GpuCriticalText.Text = _settings.GpuCriticalPercent.ToString();
        IptvPublicHostText.Text = _settings.IptvPublicHost ?? string.Empty;
        IptvPullTokenText.Text = _settings.IptvPullToken ?? string.Empty;
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        TestResultText.Text = LocalizationService.T("Testing...");
        var ffmpeg = BundledFfmpegPaths.FfmpegPath;
        FfmpegService.ClearCapabilityCache(ffmpeg);
        var result = await new FfmpegService().CheckAsync(ffmpeg);
        TestResultText.Text = result.Message;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Both values must be integers from 1 to 100, with critical strictly above warning. For
        // example, 80/80 is rejected and 80/90 is accepted.
        if (!int.TryParse(GpuWarningText.Text.Trim(), out int warning) || warning is < 1 or > 100)
        {
            MessageBox.Show("GPU warning must be between 1 and 100.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!int.TryParse(GpuCriticalText.Text.Trim(), out int critical) || critical is < 1 or > 100 || critical <= warning)
        {
            MessageBox.Show("GPU critical must be between 1 and 100 and higher than GPU warning.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        string publicHost = IptvPublicHostText.Text.Trim();

        if (publicHost.Contains('/') || publicHost.Contains(' '))
        {
            MessageBox.Show("Enter only a public IP address or hostname, without http://, port or path.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _settings.FfmpegPath = BundledFfmpegPaths.FfmpegPath;
        _settings.FfprobePath = BundledFfmpegPaths.FfprobePath;
        _settings.AutoStartChannels = AutoStartCheck.IsChecked == true;
        _settings.StartWithWindows = WindowsStartCheck.IsChecked == true;
        _settings.Language = SelectedLanguage();
        _settings.GpuWarningPercent = warning;
        _settings.GpuCriticalPercent = critical;
        _settings.IptvPublicHost = publicHost;

        try
        {
            // If either the startup registration or the save fails, the error is shown and the
            // dialog stays open with the language unchanged.
            WindowsStartupService.Apply(_settings.StartWithWindows);
            await _service.SaveAsync(_settings);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Settings could not be saved.\n\n" + ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Language switches only after a successful save and is then pushed to every open window.
        LocalizationService.SetLanguage(_settings.Language);
        LocalizationService.ApplyAllOpenWindows();

        DialogResult = true;
    }

    private void SelectLanguage(string language)
    {
        // Anything other than Serbian, including null, becomes English. If no item's Tag matches,
        // the first item is selected.
        var normalized = string.Equals(language, "Serbian", StringComparison.OrdinalIgnoreCase) ? "Serbian" : "English";

        foreach (var item in LanguageCombo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), normalized, StringComparison.OrdinalIgnoreCase))
            {
                LanguageCombo.SelectedItem = item;
                return;
            }
        }

        LanguageCombo.SelectedIndex = 0;
    }

    private string SelectedLanguage()
        => LanguageCombo.SelectedItem is ComboBoxItem item && item.Tag?.ToString() == "Serbian" ? "Serbian" : "English";

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
