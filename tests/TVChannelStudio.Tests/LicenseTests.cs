/*
 * Runs LicenseService against a local licence server process. The constructor deletes license.json
 * and starts the server, and Dispose kills it, so each test begins with no saved state and its own
 * server. Tests either activate a key or write a saved state straight into license.json, then
 * check the result and its error text.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TVChannelStudio.App.Services;

namespace TVChannelStudio.Tests;

/// <summary>
/// LicenseService against the refusing licence server stand-in (stubs/license-server), started on
/// a free local port for each test. The tests share license.json, so they sit in one class.
/// </summary>
public sealed class LicenseTests : IDisposable
{
    /// <summary>
    /// The saved licence state that the tests delete and write; it lives under the user's local
    /// application data.
    /// </summary>
    private static readonly string StateFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVChannelStudio", "license.json");
    private readonly Process _server;
    private readonly string _url;

    public LicenseTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        File.Delete(StateFile);
        // Starting from the test binaries' folder, the loop below walks up until it finds a folder
        // holding stubs.
        var repository = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repository, "stubs"))) repository = Path.GetDirectoryName(repository)!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(repository, "stubs", "license-server", "license-server.py"));
        start.ArgumentList.Add("0");
        _server = Process.Start(start)!;
        // The server prints its URL as its first output line, and ReadLine waits for that line.
        _url = _server.StandardOutput.ReadLine()!;
    }

    public void Dispose()
    {
        _server.Kill();
        _server.Dispose();
    }

    [Fact(Timeout = 20000)]
    public async Task RefusedKeyIsNotActivatedNorSaved()
    {
        var licenses = new LicenseService(_url);
        var activation = await licenses.ActivateAsync("TEST-REFUSED-KEY", Environment.MachineName);
        Assert.False(activation.Valid);
        Assert.Contains("refuses", activation.Error);
        // A refused activation must leave nothing to load, so the saved-licence check fails too.
        Assert.Null(await licenses.LoadStateAsync());
        Assert.False((await licenses.CheckSavedLicenseAsync()).Valid);
    }

    [Fact(Timeout = 20000)]
    public async Task SavedLicenseIsCheckedWithTheServer()
    {
        var licenses = new LicenseService(_url);
        // DeviceId is this service's own, so the device matches and the refusal comes back from
        // the server.
        SaveState(new LicenseService.LicenseState { LicenseKey = "TEST-REFUSED-KEY", DeviceId = licenses.DeviceId });
        var check = await licenses.CheckSavedLicenseAsync();
        Assert.False(check.Valid);
        Assert.Contains("refuses", check.Error);
    }

    [Fact(Timeout = 20000)]
    public async Task SavedLicenseOfAnotherDeviceIsNotValid()
    {
        SaveState(new LicenseService.LicenseState { LicenseKey = "TEST-REFUSED-KEY", DeviceId = "TVCS-OTHER" });
        var check = await new LicenseService(_url).CheckSavedLicenseAsync();
        Assert.False(check.Valid);
        Assert.Contains("another device", check.Error);
    }

    [Fact(Timeout = 20000)]
    public async Task UnreachableServerIsNotValid()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener is stopped after its assigned port is read, so nothing listens there when
        // the service connects.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var activation = await new LicenseService($"http://127.0.0.1:{port}").ActivateAsync("TEST-REFUSED-KEY", Environment.MachineName);
        Assert.False(activation.Valid);
        Assert.Contains("could not be reached", activation.Error);
    }

    private static void SaveState(LicenseService.LicenseState state) => File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
}
