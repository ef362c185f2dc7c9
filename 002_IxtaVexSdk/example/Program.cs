// Example: registers a device from its auth file and runs the SDK's jobs against the API that
// IXTAVEX_API_URL points at (the stand-in in stubs/ on this machine).
// Usage: dotnet run --project 002_IxtaVexSdk/example -- <auth file> <passphrase>
using System.Security.Cryptography;
using System.Text.Json;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Auth;

// Exit code 2 marks wrong arguments, 1 an unreadable auth file and 0 success.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: <auth file> <passphrase>");
    return 2;
}

DeviceAuth auth;
try
{
    auth = DeviceAuth.Decrypt(File.ReadAllBytes(args[0]), args[1]);
}
catch (Exception e) when (e is CryptographicException or JsonException)
{
    Console.Error.WriteLine($"Cannot read the auth file: wrong passphrase or damaged file ({e.Message})");
    return 1;
}

var service = new OnceService();
// Added only when no stored device has the ICCID as its Device, so running the example again
// reuses the stored one.
if (!service.GetDevices().Any(d => d.Device == auth.Iccid))
{
    service.AddDevice(auth, $"Device {auth.Serial}");
}
// The auth file's client id and secret go into the configuration before any API call below.
var conf = service.Conf;
conf.ClientId = auth.ClientId;
conf.ClientSecret = auth.ClientSecret;
service.SaveConf(conf);
// Read back from storage, so the printed name and the later calls use the stored record.
var device = service.GetDevices().First(d => d.Device == auth.Iccid);
Console.WriteLine($"Registered {device.Name} ({device.Device}, model {auth.Model})");

var check = await service.DeviceAuthAsync(auth, auth.Serial, auth.Key, CancellationToken.None);
Console.WriteLine($"Device check: {(check == 0 ? "OK" : "NG")}");

var info = await service.GetDeviceInfoAsync(device.Device);
Console.WriteLine($"Quota: {info?.Quota?.Volume} of {info?.Quota?.TotalVolume} MB until {info?.Quota?.ExpiryDate}");

// Reports the expected and fetched history counts through the two progress objects.
await service.GetHistoryAsync(device.Device, new ConsoleProgress("expected"), new ConsoleProgress("fetched"));
// The local date at midnight is passed as both the start and the end of the reads below.
var today = DateTimeOffset.Now.Date;
foreach (var ch in new[] { 1, 2, 3 })
{
    var values = service.GetTelemetry(device.Device, ch, today, today).Select(t => $"{t.LocalTime:HH:mm:ss} {t.Value}");
    Console.WriteLine($"CH{ch}: {string.Join(", ", values)}");
}
Console.WriteLine($"Heartbeats today: {service.GetMonitor(device.Device, today, today).Count()}");

// Output index 0 is set to 1; a result of 0 is printed as OK.
var output = await service.DeviceOutputAsync(device, 0, 1);
Console.WriteLine($"Output {device.Conf.Outs[0].Name} on: {(output == 0 ? "OK" : "NG")}");

var setting = await service.GetSettingAsync(device, "SEND_NOW", CancellationToken.None);
Console.WriteLine($"Settings: {setting}");

// Both active and archived requests are fetched before the stored list is printed.
await service.GetRequestAsync("active", device.Device, CancellationToken.None);
await service.GetRequestAsync("archived", device.Device, CancellationToken.None);
Console.WriteLine("Requests:");
foreach (var r in service.GetRequest(device.Device))
{
    Console.WriteLine($"  {r.CreatedTime:HH:mm:ss} {r.Title ?? "-"} {r.RequestMode} {r.Status}");
}
return 0;

/// <summary>
/// Prints each count it is given, prefixed with its label.
/// </summary>
class ConsoleProgress(string label) : IProgress<int>
{
    public void Report(int value) => Console.WriteLine($"History {label}: {value}");
}
