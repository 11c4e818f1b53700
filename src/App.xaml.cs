/*
 * The start: settings are loaded and the saved licence is checked first. Without a valid licence
 * the licence window is shown, and only an accepted licence lets the program go on; otherwise it
 * shuts down. Then the main window is created and shown.
 */
using System.Windows;
using TVChannelStudio.App.Services;
using TVChannelStudio.App.Views;

namespace TVChannelStudio.App;

public partial class App : Application
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        var settingsService = new AppSettingsService();
        var settings = await settingsService.LoadAsync();
        LocalizationService.SetLanguage(settings.Language);
        var licenseService = new LicenseService(settings.LicenseServerUrl);
        var license = await licenseService.CheckSavedLicenseAsync();
        if (!license.Valid)
        {
            var licenseWindow = new LicenseWindow(licenseService, license.Error);
            licenseWindow.ShowDialog();
            if (!licenseWindow.LicenseAccepted)
            {
                Shutdown();
                return;
            }
        }

        MainWindow = new MainWindow(licenseService, settingsService);
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
