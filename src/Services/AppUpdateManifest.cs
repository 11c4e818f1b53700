/*
 * Shape of the update JSON that AppUpdateService.CheckAsync reads case-insensitively and then
 * validates.
 */
namespace TVChannelStudio.App.Services;

public sealed class AppUpdateManifest
{
    public bool IsBeta { get; set; }
    public string Version { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
    public string ReleaseNotes { get; set; } = string.Empty;
}
