/*
 * Lets the user activate a typed license key, or re-check the saved license, through
 * LicenseService, and reports each outcome in a status box coloured by success. On Loaded the key
 * box is filled from the saved state. Activate and Retry both ignore clicks while _busy is set,
 * and they lock the inputs while awaiting the service. A valid result sets LicenseAccepted and
 * then DialogResult, which closes the dialog. The copy and contact buttons catch their own
 * failures and report them in the status box.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenseService;
    /// <summary>
    /// Set only by SetBusyAsync; Activate and Retry check it so that a click made during an await
    /// is ignored.
    /// </summary>
    private bool _busy;

    public bool LicenseAccepted { get; private set; }

    public LicenseWindow(LicenseService licenseService, string? initialMessage = null)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        _licenseService = licenseService;
        DeviceIdTextBlock.Text = _licenseService.DeviceId;
        if (!string.IsNullOrWhiteSpace(initialMessage))
        {
            // A caller-supplied message is shown in the failure colours.
            ShowStatus(initialMessage, false);
        }

        Loaded += async (_, _) =>
        {
            // A saved key replaces anything in the box, and the text is selected so that typing
            // overwrites it.
            var saved = await _licenseService.LoadStateAsync();
            if (saved is not null)
            {
                LicenseKeyTextBox.Text = saved.LicenseKey;
            }
            LicenseKeyTextBox.Focus();
            LicenseKeyTextBox.SelectAll();
        };
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // The key is trimmed, and an empty or whitespace-only key is rejected without calling the
        // service.
        var key = LicenseKeyTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            ShowStatus("Enter your TV Channel Studio license key.", false);
            return;
        }

        await SetBusyAsync(true, "Activating license...");
        var result = await _licenseService.ActivateAsync(key, Environment.MachineName);
        await SetBusyAsync(false);

        if (!result.Valid)
        {
            ShowStatus(result.Error ?? "License activation failed.", false);
            return;
        }

        // A missing expiry is shown as "Lifetime"; otherwise the value is converted to local time
        // before formatting.
        var expires = result.ExpiresAt.HasValue
            ? result.ExpiresAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm")
            : "Lifetime";
        ShowStatus($"License activated successfully.\nCustomer: {result.CustomerName ?? "-"}\nExpires: {expires}", true);
        LicenseAccepted = true;
        // Setting DialogResult closes the window; this works only when the window was opened with
        // ShowDialog.
        DialogResult = true;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        await SetBusyAsync(true, "Checking license...");
        // Retry checks the stored license and does not read the key box.
        var result = await _licenseService.CheckSavedLicenseAsync();
        await SetBusyAsync(false);

        if (result.Valid)
        {
            LicenseAccepted = true;
            DialogResult = true;
            return;
        }

        ShowStatus(result.Error ?? "License is not valid.", false);
    }

    private void CopyDeviceId_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(DeviceIdTextBlock.Text);
            ShowStatus("Device ID copied to clipboard.", true);
        }
        catch
        {
            ShowStatus("Could not copy the Device ID.", false);
        }
    }

    private void OpenTelegram_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed for a URL to open in the default handler, because in .NET
            // it defaults to false.
            Process.Start(new ProcessStartInfo("https://t.me/studio_support") { UseShellExecute = true });
        }
        catch
        {
            // If the link cannot be opened, the contact handle is copied instead; if the clipboard
            // also fails, only a message is shown.
            try
            {
                Clipboard.SetText("@studio_support");
                ShowStatus("Telegram could not be opened. @studio_support was copied to the clipboard.", false);
            }
            catch
            {
                ShowStatus("Telegram could not be opened. Contact @studio_support manually.", false);
            }
        }
    }

    /// <summary>
    /// Runs synchronously and returns a completed task, so awaiting it does not yield. The busy
    /// message uses the success colours.
    /// </summary>
    private Task SetBusyAsync(bool busy, string? message = null)
    {
        _busy = busy;
        ActivateButton.IsEnabled = !busy;
        RetryButton.IsEnabled = !busy;
        LicenseKeyTextBox.IsEnabled = !busy;
        if (!string.IsNullOrWhiteSpace(message))
        {
            ShowStatus(message, true);
        }
        return Task.CompletedTask;
    }

    private void ShowStatus(string message, bool success)
    {
        StatusBorder.Visibility = Visibility.Visible;
        // Fresh brushes are created on each call, and the background and border pair is chosen by
        // the success flag.
        StatusBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(success ? "#183D2A" : "#48212A"));
        StatusBorder.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(success ? "#2E8B57" : "#A64B5B"));
        StatusTextBlock.Text = message;
    }
}
