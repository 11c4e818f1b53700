using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using TVChannelStudio.App.Models;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.App.Views;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenseService;
    private bool _busy;

    public bool LicenseAccepted { get; private set; }

    public LicenseWindow(LicenseService licenseService, string? initialMessage = null)
    {
        InitializeComponent();
        LocalizationService.Apply(this);
        _licenseService = licenseService;
        DeviceIdTextBlock.Text = _licenseService.DeviceId;

        if (!string.IsNullOrWhiteSpace(initialMessage))
            ShowStatus(initialMessage, false);

        Loaded += async (_, _) =>
        {
            var saved = await _licenseService.LoadStateAsync();
            if (saved != null)
                LicenseKeyTextBox.Text = saved.LicenseKey;

            LicenseKeyTextBox.Focus();
            LicenseKeyTextBox.SelectAll();
        };
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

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

        var expires = result.ExpiresAt?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "Lifetime";
        ShowStatus($"License activated successfully.\nCustomer: {result.CustomerName ?? "-"}\nExpires: {expires}", true);
        LicenseAccepted = true;
        DialogResult = true;
    }

    private async void Retry_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        await SetBusyAsync(true, "Checking license...");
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
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://t.me/studio_support",
                UseShellExecute = true
            });
        }
        catch
        {
            // Fall back to copying the username so the user can continue.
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

    private Task SetBusyAsync(bool busy, string? message = null)
    {
        _busy = busy;
        ActivateButton.IsEnabled = !busy;
        RetryButton.IsEnabled = !busy;
        LicenseKeyTextBox.IsEnabled = !busy;

        if (!string.IsNullOrWhiteSpace(message))
            ShowStatus(message, true);

        return Task.CompletedTask;
    }

    private void ShowStatus(string message, bool success)
    {
        StatusBorder.Visibility = Visibility.Visible;
        StatusBorder.Background = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(success ? "#183D2A" : "#48212A"));
        StatusBorder.BorderBrush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(success ? "#2E8B57" : "#A64B5B"));
        StatusTextBlock.Text = message;
    }
}
