/*
 * Runs the self-update flow. CheckAsync fetches and validates the manifest, and IsNewer compares
 * its version with the running assembly. DownloadAndVerifyAsync streams the installer into the
 * temp folder and checks its hash, and LaunchInstaller opens it. DownloadAndVerifyAsync does not
 * re-check the URL or hash format itself; it relies on a manifest that CheckAsync has already
 * validated.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TVChannelStudio.App.Services;

/// <summary>
/// Checks the update server for an HTTPS update manifest and accepts
/// only an installer whose SHA256 exactly matches the manifest.
/// </summary>
public static class AppUpdateService
{
    public const string ManifestUrl = "https://updates.example/downloads/tv-channel-studio-windows.json";
    /// <summary>
    /// One static client serves both the small manifest request and the large installer download,
    /// which is why the timeout is ten minutes.
    /// </summary>
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };

    public static Version CurrentVersion
        => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 1, 0);

    public static async Task<AppUpdateManifest> CheckAsync(CancellationToken cancellationToken = default)
    {
        using var response = await Client.GetAsync(ManifestUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        var manifest = await JsonSerializer.DeserializeAsync<AppUpdateManifest>(
            stream,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            cancellationToken);

        // Rejects the manifest if the version cannot be parsed, if the download link is not an
        // absolute HTTPS URI, or if the hash is not exactly 64 hex characters (a 32-byte SHA256
        // digest).
        if (manifest is null ||
            !Version.TryParse(manifest.Version, out _) ||
            !Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri) ||
            !string.Equals(downloadUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            manifest.Sha256.Length != 64 ||
            !manifest.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidDataException("The update manifest is invalid.");
        }

        return manifest;
    }

    /// <summary>
    /// Version objects compare component by component, so 1.10.0 is newer than 1.9.0. An
    /// unparseable version returns false.
    /// </summary>
    public static bool IsNewer(AppUpdateManifest manifest)
        => Version.TryParse(manifest.Version, out var remote) && remote > CurrentVersion;

    public static async Task<string> DownloadAndVerifyAsync(
        AppUpdateManifest manifest,
        CancellationToken cancellationToken = default)
    {
        var destination = Path.Combine(
            Path.GetTempPath(),
            "TVChannelStudio_Setup_" + manifest.Version + ".exe");

        // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed to
        // disk rather than held in memory.
        using (var response = await Client.GetAsync(
            manifest.DownloadUrl,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken))
        {
            response.EnsureSuccessStatusCode();

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var target = new FileStream(
                destination,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                128 * 1024,
                useAsync: true))
            {
                await source.CopyToAsync(target, cancellationToken);
            }

            await using var verifyStream = File.OpenRead(destination);
            // Convert.ToHexString produces uppercase hex, hence the case-insensitive comparison
            // with the manifest value.
            var actual = Convert.ToHexString(await SHA256.HashDataAsync(verifyStream, cancellationToken));
            var expected = manifest.Sha256.Trim();

            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                // Closed first, so the file can be deleted.
                await verifyStream.DisposeAsync();
                File.Delete(destination);
                throw new InvalidDataException("The downloaded installer failed SHA256 verification.");
            }

            return destination;
        }
    }

    /// <summary>
    /// The shell opens the executable, and the method returns without waiting for the installer.
    /// </summary>
    public static void LaunchInstaller(string path)
        => Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
}
