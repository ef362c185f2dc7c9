/*
 * Runs each user-facing job of OnceService end to end against the in-process stub API: saving and
 * loading configuration, registering and removing devices, auth-file encryption, device info,
 * history sync and range fetch, stored queries, device commands, and action-request handling.
 * Every test starts from StandInTest's fresh stub and empty data folder. It registers devices
 * through Register and feeds device traffic in with Uplink. It then calls the service and checks
 * what the service returned or wrote to its local store. Progress callbacks are captured with
 * Recorder, so the counts the service reports can be compared as lists.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Auth;
using IxtaVex.Sdk.Entities;

namespace IxtaVex.Sdk.Tests;

/// <summary>One test a job, through OnceService as the app joins it, against the stand-in.</summary>
public class OnceServiceTests : StandInTest
{
    /// <summary>
    /// Local midnight of the day the tests run, converted to a DateTimeOffset at the local offset;
    /// uplinks sent without a time carry the current time, so a Today-to-Today range is expected to
    /// cover them.
    /// </summary>
    private static readonly DateTimeOffset Today = DateTimeOffset.Now.Date;

    [Fact]
    public void Configuration_is_saved_and_loaded()
    {
        // Conf is changed in place and handed back to SaveConf.
        var conf = Service.Conf;
        conf.ApplicationTheme = "Dark";
        conf.AcquisitionPeriod = 1800;
        conf.LastSerial = "A1000001";
        Service.SaveConf(conf);

        // A second instance is used so the checked values must have been persisted, not merely
        // kept in this service's memory.
        var loaded = new OnceService();
        loaded.LoadConf();

        Assert.Equal("Dark", loaded.Conf.ApplicationTheme);
        Assert.Equal(1800, loaded.Conf.AcquisitionPeriod);
        Assert.Equal("A1000001", loaded.Conf.LastSerial);
    }

    [Fact]
    public void Devices_are_added_with_a_default_configuration_updated_and_deleted()
    {
        var device = Register(AuthA);

        Assert.Equal("Device A1000001", device.Name);
        Assert.Equal(AuthA, device.Auth);
        // Default configuration: the first of the four channels starts disabled, there are three
        // outputs named OUT1 to OUT3, and there are 32 schedule slots.
        Assert.Equal(new[] { false, true, true, true }, device.Conf.Chs.Select(c => c.IsEnabled));
        Assert.Equal(new[] { "OUT1", "OUT2", "OUT3" }, device.Conf.Outs.Select(o => o.Name));
        Assert.Equal(32, device.Conf.Schedules.Count);

        device.Name = "Tank";
        device.Conf.Chs[1].Mode = 4;
        // PutDevice must persist both the new name and the edited channel mode; Device reads the
        // device back through GetDevices.
        Service.PutDevice(device);
        var stored = Device(IccidA);
        Assert.Equal("Tank", stored.Name);
        Assert.Equal(4, stored.Conf.Chs[1].Mode);

        Register(AuthB);
        // While another device is still registered, deleting one keeps the saved client id, which
        // a newly built service still reports.
        Service.DeleteDevice(IccidA);
        Assert.Equal(new[] { IccidB }, Service.GetDevices().Select(d => d.Device));
        Assert.Equal("stub-client", new OnceService().Conf.ClientId);

        // Deleting the last device clears the stored credentials.
        Service.DeleteDevice(IccidB);
        Assert.Empty(Service.GetDevices());
        Assert.Equal("", new OnceService().Conf.ClientId);
    }

    [Fact]
    public void Auth_file_decrypts_with_its_passphrase_only()
    {
        // The encrypted bytes must decrypt to an equal DeviceAuth with the same passphrase, while
        // a passphrase with one extra trailing character must make Decrypt throw.
        var bytes = AuthA.Encrypt("stand-in-passphrase");

        Assert.Equal(AuthA, DeviceAuth.Decrypt(bytes, "stand-in-passphrase"));
        Assert.ThrowsAny<Exception>(() => DeviceAuth.Decrypt(bytes, "stand-in-passphrase!"));
    }

    [Fact]
    public async Task Device_info_has_quota_and_position()
    {
        Register(AuthA);
        // One uplink gives the device traffic before its info is read.
        await Uplink(IccidA, """{"messageCode":0,"status":1}""");

        var info = await Service.GetDeviceInfoAsync(IccidA);

        // Total volume and expiry come from the stub's account data; the remaining volume only has
        // to fall just below the total of 500.
        Assert.Equal(500, info!.Quota!.TotalVolume);
        Assert.InRange(info.Quota.Volume, 499.9, 499.99999);
        Assert.Equal(new DateTime(2027, 12, 31, 23, 59, 59), info.Quota.ExpiryTime);
        // th-TH uses the Thai Buddhist calendar by default, so expecting the same DateTime under
        // it checks that ExpiryTime does not depend on the current culture.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        Assert.Equal(new DateTime(2027, 12, 31, 23, 59, 59), info.Quota.ExpiryTime);
        // CreatedAt is expected within the last day, that is, set when Register added the device.
        Assert.InRange(Device(IccidA).CreatedAt!.Value, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now);
        // Exactly one coordinate pair is expected, compared as latitude then longitude.
        var position = Assert.Single(info.Position!.Coordinates!);
        Assert.Equal((35.6812, 139.7671), (position.Latitude, position.Longitude));
    }

    [Fact]
    public async Task History_sync_stores_history_telemetry_and_monitor_and_reports_progress()
    {
        Register(AuthA);
        // Three uplinks of different kinds: messageCode 1 carries channel readings, 0 a status,
        // and 5 firmware and signal fields.
        await Uplink(IccidA, """{"messageCode":1,"ch1":21.5,"ch2":0.4,"ch3":1,"powerSupply":12.1}""");
        await Uplink(IccidA, """{"messageCode":0,"status":1}""");
        await Uplink(IccidA, """{"messageCode":5,"fw":"1.2.0","mdm":"BG95","rssi":-6300}""");
        var planned = new Recorder();
        var fetched = new Recorder();

        await Service.GetHistoryAsync(IccidA, planned, fetched);

        // Planned and fetched each receive a single report carrying the total of 3, not one report
        // per record.
        Assert.Equal(new[] { 3 }, planned.Values);
        Assert.Equal(new[] { 3 }, fetched.Values);
        // All three records land in the history, but only the messageCode 1 record yields channel
        // 1 telemetry and only the messageCode 0 record yields a monitor row.
        Assert.Equal(3, Service.GetHistory(IccidA, null, null, null).Count());
        Assert.Equal(21.5, Assert.Single(Service.GetTelemetry(IccidA, 1, null, null)).Value);
        Assert.Equal(1, Assert.Single(Service.GetMonitor(IccidA, null, null)).Status);
    }

    [Fact]
    public async Task Range_fetch_adds_only_records_not_yet_stored()
    {
        Register(AuthA);
        await Uplink(IccidA, """{"messageCode":1,"ch1":1,"ch2":2,"ch3":3}""");
        await Uplink(IccidA, """{"messageCode":1,"ch1":4,"ch2":5,"ch3":6}""");
        await Service.GetHistoryAsync(IccidA, new Recorder(), new Recorder());
        // This third record arrives after the full sync, so it is the only one not yet stored.
        await Uplink(IccidA, """{"messageCode":1,"ch1":7,"ch2":8,"ch3":9}""");
        var planned = new Recorder();

        // A range fetch over today plans all three records in range, yet channel 1 ends up as 1,
        // 4, 7 with each value once, because records already stored are not added again.
        await Service.GetAddHistoryAsync(IccidA, Today, Today, planned, new Recorder());

        Assert.Equal(new[] { 3 }, planned.Values);
        Assert.Equal(new[] { 1.0, 4, 7 }, Service.GetTelemetry(IccidA, 1, null, null).Select(t => t.Value));
    }

    [Fact]
    public async Task Stored_queries_read_what_the_sync_stored_up_to_the_end_of_the_end_day()
    {
        Register(AuthA);
        // Two boot records, two readings and two statuses, interleaved in this order.
        await Uplink(IccidA, """{"messageCode":5,"fw":"1.1.0","mdm":"BG95","rssi":-7000}""");
        await Uplink(IccidA, """{"messageCode":1,"ch1":1.5,"ch2":2.5,"ch3":3.5,"powerSupply":12}""");
        await Uplink(IccidA, """{"messageCode":0,"status":1}""");
        await Uplink(IccidA, """{"messageCode":0,"status":0}""");
        await Uplink(IccidA, """{"messageCode":5,"fw":"1.2.0","mdm":"BG95","rssi":-6300}""");
        await Uplink(IccidA, """{"messageCode":1,"ch1":1.6,"ch2":2.6,"ch3":3.6,"powerSupply":11.9}""");
        await Service.GetHistoryAsync(IccidA, new Recorder(), new Recorder());

        // Both of today's channel 2 readings come back for a Today-to-Today range, so the end date
        // counts its whole day; a range ending yesterday returns nothing.
        Assert.Equal(new[] { 2.5, 2.6 }, Service.GetTelemetry(IccidA, 2, Today, Today).Select(t => t.Value));
        Assert.Empty(Service.GetTelemetry(IccidA, 2, Today.AddDays(-2), Today.AddDays(-1)));
        Assert.Equal(new[] { 1, 0 }, Service.GetMonitor(IccidA, Today, Today).Select(m => m.Status));
        // Only one boot record is expected, the later one: firmware 1.2.0, with rssi -6300 read
        // back as -63.0 through GetRssi.
        var boot = JsonSerializer.Deserialize<Boot>(Assert.Single(Service.GetBoot(IccidA)).Payload, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Equal(("1.2.0", -63.0), (boot!.FWVersion, boot.GetRssi));
        // The latest device message is the last reading uplinked, with ch1 1.6 and powerSupply
        // 11.9.
        var latest = Service.GetLatestDeviceMessage(IccidA);
        Assert.Equal((1.6, 11.9), (latest!.Ch1, latest.PowerSupply));
    }

    [Fact]
    public async Task Device_commands_get_the_devices_reply()
    {
        var device = Register(AuthA);
        device.Conf.Schedules = device.Conf.Schedules.Take(3).ToList();

        // The stub device answers result 0 when serial and key match its own and 1 when either
        // differs, and DeviceAuthAsync returns that result.
        Assert.Equal(0, await Service.DeviceAuthAsync(AuthA, AuthA.Serial, AuthA.Key, CancellationToken.None));
        Assert.Equal(1, await Service.DeviceAuthAsync(AuthA, AuthA.Serial, "wrong-key", CancellationToken.None));
        Assert.Equal(0, await Service.DeviceOutputAsync(device, 1, 1));
        Assert.Equal(0, await Service.DeviceConfigureAsync(device));
        Assert.Equal(0, await Service.DeviceScheduleConfigureAsync(device));
        Assert.Equal(0, await Service.RequestDesiredAsync(IccidA, """{"notify":5}""", 1));
        // The message's first property holds an object with a msgid, which the stub device needs
        // before it acknowledges with result 0.
        Assert.Equal(0, await Service.FreeMessageSendAsync(device, """{"free": {"msgid": 4242, "text": "hello"}}"""));
    }

    [Fact]
    public async Task Get_setting_returns_the_device_settings_and_records_the_request()
    {
        var device = Register(AuthA);

        // Reading settings sends a maint request; the device's reply carries its model, its
        // serial, the request's number and its stored settings.
        var payload = await Service.GetSettingAsync(device, "SEND_NOW", CancellationToken.None);

        var setting = JsonSerializer.Deserialize<ActionSetting>(payload)!;
        Assert.Equal(("SNS-A1", "A1000001", 2), (setting.Model, setting.Serial, setting.No));
        Assert.Equal(3, setting.doutChs!.Count);
        // The device record keeps the last settings request under the same message id, and
        // GetRequest by that id finds exactly one request with the expected title.
        var recorded = Device(IccidA).Info!.DeviceSettingRequest!;
        Assert.Equal(setting.Msgid, recorded.MsgId);
        Assert.Equal("設定取得", Assert.Single(Service.GetRequest(setting.Msgid)).Title);
        // ActionRead must serialize and deserialize to an equal value.
        var read = new ActionRead(new ActionMaint { Msgid = setting.Msgid, No = 2 });
        Assert.Equal(read, ActionRead.Deserialize(read.Serialize()));
    }

    [Fact]
    public async Task Action_requests_are_listed_fetched_and_cancelled()
    {
        // Model SNS-B1: its fifth letter B sends requests when the device is next active.
        var device = Register(AuthB);
        // With timeout 0 the call does not wait for a reply, so the request stays scheduled,
        // because no uplink ever reaches device B.
        await Service.DeviceConfigureAsync(device, timeout: 0);

        // Both lists are fetched into local storage, and the request is expected only once, as
        // active.
        await Service.GetRequestAsync("active", IccidB, CancellationToken.None);
        await Service.GetRequestAsync("archived", IccidB, CancellationToken.None);

        var request = Assert.Single(Service.GetRequest(IccidB));
        Assert.Equal(("SEND_WHEN_ACTIVE", "SCHEDULED", "active", "設定送信"),
            (request.RequestMode, request.Status, request.RequestStatus, request.Title));
        Assert.Equal(request.RequestId, Assert.Single(Service.GetActiveRequest()).RequestId);

        // Cancelling and then refetching that one request updates the stored copy to CANCELLED and
        // archive, which leaves no active requests.
        await Service.CancelRequestAsync(request);
        await Service.GetSingleRequestAsync(request);

        var cancelled = Assert.Single(Service.GetRequest(request.MsgId));
        Assert.Equal(("CANCELLED", "archive"), (cancelled.Status, cancelled.RequestStatus));
        Assert.Empty(Service.GetActiveRequest());
    }
}
