/*
 * Activates and checks the program's licence with the licence server whose address is the
 * LicenseServerUrl setting. The key and the last answer are kept in license.json under the
 * program's data folder; only the server's answer makes a licence valid, and any failure to reach
 * the server counts as not valid.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using TVChannelStudio.App.Models;

namespace TVChannelStudio.App.Services;

public sealed class LicenseService
{
    public sealed class LicenseState
    {
        public string LicenseKey { get; set; } = string.Empty;
        public string DeviceId { get; set; } = string.Empty;
        public string? CustomerName { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    private sealed record ServerAnswer(bool Valid, string? Error, string? CustomerName, DateTime? ExpiresAt);

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly JsonSerializerOptions _options = new() { WriteIndented = true };
    private readonly Uri _server;
    private readonly string _stateFile;

    public LicenseService(string serverUrl)
    {
        _server = new Uri(serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVChannelStudio");
        Directory.CreateDirectory(folder);
        _stateFile = Path.Combine(folder, "license.json");
        DeviceId = new DeviceIdService().GetDeviceId();
    }

    public string DeviceId { get; }

    public async Task<LicenseState?> LoadStateAsync()
    {
        var state = await AtomicJsonFile.LoadAsync<LicenseState?>(_stateFile, null, _options);
        return string.IsNullOrWhiteSpace(state?.LicenseKey) ? null : state;
    }

    public async Task<LicenseValidationResult> ActivateAsync(string licenseKey, string machineName)
    {
        var result = await AskServerAsync("api/activate", new { licenseKey, deviceId = DeviceId, machineName });
        if (result.Valid)
        {
            await AtomicJsonFile.SaveAsync(_stateFile, new LicenseState
            {
                LicenseKey = licenseKey,
                DeviceId = DeviceId,
                CustomerName = result.CustomerName,
                ExpiresAt = result.ExpiresAt
            }, _options);
        }
        return result;
    }

    public async Task<LicenseValidationResult> CheckSavedLicenseAsync()
    {
        var state = await LoadStateAsync();
        if (state is null)
        {
            return new LicenseValidationResult { Error = "No license is activated on this device." };
        }

        if (!string.Equals(state.DeviceId, DeviceId, StringComparison.Ordinal))
        {
            return new LicenseValidationResult { Error = "The saved license belongs to another device." };
        }

        return await AskServerAsync("api/validate", new { licenseKey = state.LicenseKey, deviceId = DeviceId });
    }

    private async Task<LicenseValidationResult> AskServerAsync(string path, object request)
    {
        try
        {
            using var response = await Http.PostAsJsonAsync(new Uri(_server, path), request);
            var answer = await response.Content.ReadFromJsonAsync<ServerAnswer>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (answer is null)
            {
                return new LicenseValidationResult { Error = $"The license server answered {(int)response.StatusCode} without a result." };
            }

            var expired = answer.ExpiresAt is DateTime expires && expires.ToUniversalTime() <= DateTime.UtcNow;
            return new LicenseValidationResult
            {
                Valid = response.IsSuccessStatusCode && answer.Valid && !expired,
                Error = expired ? "The license has expired." : answer.Error,
                CustomerName = answer.CustomerName,
                ExpiresAt = answer.ExpiresAt
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return new LicenseValidationResult { Error = "The license server could not be reached: " + ex.Message };
        }
    }
}
