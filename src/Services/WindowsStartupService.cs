/*
 * Starts the program with Windows through the current user's Run key.
 */
using Microsoft.Win32;

namespace TVChannelStudio.App.Services;

public static class WindowsStartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TVChannelStudio";

    public static void Apply(bool startWithWindows)
    {
        if (!OperatingSystem.IsWindows()) return;
        // CreateSubKey opens the Run key, creating it if it is absent.
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // The path is quoted so that a path with spaces stays one command; removal passes false so
        // that a missing value does not throw.
        if (startWithWindows) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else key.DeleteValue(ValueName, false);
    }
}
