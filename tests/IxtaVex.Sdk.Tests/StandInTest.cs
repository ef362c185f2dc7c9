/*
 * Base class for the SDK tests. Each test starts its own in-process copy of the stub API on a
 * loopback port, points IXTAVEX_API_URL at it, wipes the data folder and builds a fresh
 * OnceService, and the stub is torn down afterwards. The data folder and the environment variable
 * are shared by the whole process, so the assembly attribute turns off parallel test runs. Helpers
 * register devices the way the app does, post uplinks to the stub, and record progress reports.
 */
using System.Text;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Auth;
using IxtaVex.Sdk.Entities;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxtaVex.Sdk.Tests;

/// <summary>
/// Each test gets its own stand-in (on a free loopback port, IXTAVEX_API_URL pointed at it) and an
/// empty data folder, so no test sees another's rows.
/// </summary>
public abstract class StandInTest : IAsyncLifetime
{
    protected const string IccidA = "8988228066600000001";
    protected const string IccidB = "8988228066600000002";

    protected static readonly DeviceAuth AuthA = new("stub-client", "stub-secret", IccidA, "SNS-A1", "A1000001",
        "k-7f3a91", "Enable", "1", "0", "0", "1", "1");
    protected static readonly DeviceAuth AuthB = new("stub-client", "stub-secret", IccidB, "SNS-B1", "B1000002",
        "k-2c8e40", "Disable", "1", "1", "0", "1", "0");

    private WebApplication _stub = default!;
    private readonly HttpClient _http = new();
    protected IOnceService Service = default!;

    public async Task InitializeAsync()
    {
        // Pooled SQLite connections can keep database files open, so the pools are cleared before
        // the folder is deleted.
        SqliteConnection.ClearAllPools();
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        if (Directory.Exists(data)) Directory.Delete(data, true);

        // Port 0 lets the operating system pick a free port; the real address is known only after
        // StartAsync, so the variable is set after that and before the service is created.
        _stub = OnceApi.Program.Create(new[] { "--urls", "http://127.0.0.1:0" });
        await _stub.StartAsync();
        Environment.SetEnvironmentVariable("IXTAVEX_API_URL", _stub.Urls.First());
        Service = new OnceService();
    }

    public async Task DisposeAsync()
    {
        _http.Dispose();
        await _stub.DisposeAsync();
    }

    /// <summary>Registers the device as the app does: the device, then its account's credentials.</summary>
    protected DeviceItem Register(DeviceAuth auth)
    {
        Service.AddDevice(auth, "Device " + auth.Serial);
        var conf = Service.Conf;
        conf.ClientId = auth.ClientId;
        conf.ClientSecret = auth.ClientSecret;
        Service.SaveConf(conf);
        return Device(auth.Iccid);
    }

    protected DeviceItem Device(string iccid) => Service.GetDevices().Single(d => d.Device == iccid);

    /// <summary>An uplink from the device to the stand-in.</summary>
    protected async Task Uplink(string iccid, string json, DateTimeOffset? time = null)
    {
        // The time is written in round-trip format and escaped, since the + of a positive offset
        // would otherwise be read as a space in the query string.
        var url = $"{_stub.Urls.First()}/stub/devices/{iccid}/messages"
                  + (time is null ? "" : "?time=" + Uri.EscapeDataString(time.Value.ToString("o")));
        (await _http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    protected class Recorder : IProgress<int>
    {
        public List<int> Values { get; } = new();
        public void Report(int value) => Values.Add(value);
    }
}
