/*
 * Pins down the rules the sync and command jobs depend on, each on a fresh stub and data folder
 * from StandInTest. It covers how far back a full history sync reaches and where a later sync
 * resumes, as well as paging and unparsable payloads in the raw history call. It also covers
 * refusing a start after the end, command timeouts, cancellation and the free-message length
 * limit. Further tests check the desired messages built from channel and schedule settings, read
 * back from stored requests through Sent, and the refusal of a database with an older layout.
 */
using System.Text.Json.Nodes;
using IxtaVex.Sdk.Api;
using IxtaVex.Sdk.Entities;
using IxtaVex.Sdk.Storage;
using Microsoft.Data.Sqlite;

namespace IxtaVex.Sdk.Tests;

/// <summary>The rules the jobs rest on: sync window, paging, refusals, what reaches the device.</summary>
public class RuleTests : StandInTest
{
    [Fact]
    public async Task Sync_reaches_back_at_most_eight_days_and_resumes_after_the_newest_record()
    {
        Register(AuthA);
        var today = DateTimeOffset.Now.Date;
        // Records at 12, 9 and 7 days back plus one now, with statuses 1 to 4.
        await Uplink(IccidA, """{"messageCode":0,"status":1}""", today.AddDays(-12));
        await Uplink(IccidA, """{"messageCode":0,"status":2}""", today.AddDays(-9));
        await Uplink(IccidA, """{"messageCode":0,"status":3}""", today.AddDays(-7));
        await Uplink(IccidA, """{"messageCode":0,"status":4}""");
        // A range fetch of the single day 12 days back stores only status 1.
        await Service.GetAddHistoryAsync(IccidA, today.AddDays(-12), today.AddDays(-12), new Recorder(), new Recorder());
        // The full sync then stores statuses 3 and 4 but not 2: even though the newest stored
        // record is 12 days old, the sync reaches back no more than eight days, so the record from
        // 9 days back is never fetched.
        await Service.GetHistoryAsync(IccidA, new Recorder(), new Recorder());
        await Uplink(IccidA, """{"messageCode":0,"status":5}""");
        var fetched = new Recorder();

        // After status 5 arrives, the second sync fetches exactly one record, resuming after the
        // newest stored record (status 4).
        await Service.GetHistoryAsync(IccidA, new Recorder(), fetched);

        Assert.Equal(new[] { 1 }, fetched.Values);
        Assert.Equal(new[] { 1, 3, 4, 5 }, Service.GetMonitor(IccidA, null, null).Select(m => m.Status));
    }

    [Fact]
    public async Task History_fetch_pages_keeps_unparsable_payloads_and_rejects_a_start_after_the_end()
    {
        // Twenty-four readings with ch1 from 0 to 23, then a payload that is not JSON; no device
        // is registered because OnceClient is called directly with the account credentials.
        for (var i = 0; i < 24; i++) await Uplink(IccidA, $$"""{"messageCode":1,"ch1":{{i}},"ch2":0,"ch3":0}""");
        await Uplink(IccidA, "not json");
        using var client = new OnceClient("stub-client", "stub-secret");

        var items = (await client.GetDeviceHistoryAsync(IccidA, null, null))!.ToList();

        // Null start and end return all 25 records in one list, in upload order.
        Assert.Equal(25, items.Count);
        Assert.Equal(23, items[23].Message.Ch1);
        // The unparsable payload is kept as an item with a null Message instead of failing the
        // fetch.
        Assert.Null(items[24].Message);
        await Assert.ThrowsAnyAsync<Exception>(() =>
            client.GetDeviceHistoryAsync(IccidA, DateTimeOffset.Now, DateTimeOffset.Now.AddDays(-1)));
    }

    [Fact]
    public async Task Commands_fail_on_no_reply_within_the_timeout_and_on_an_oversized_free_message()
    {
        // Model SNS-B1 waits for an uplink that never comes.
        var device = Register(AuthB);

        // Device B's output request waits for an uplink that never comes, so timeout 1 ends in
        // OnceTimeoutException.
        await Assert.ThrowsAsync<OnceTimeoutException>(() => Service.DeviceOutputAsync(device, 0, 1, timeout: 1));
        using var cancel = new CancellationTokenSource(500);
        // The token cancels after 500 ms, long before the 20000 timeout, and DeviceAuthAsync then
        // returns null rather than throwing.
        Assert.Null(await Service.DeviceAuthAsync(AuthB, AuthB.Serial, AuthB.Key, cancel.Token, timeout: 20000));

        // A 500-character text exceeds what a free message may carry; even with timeout 0 the send
        // must fail with this exact message.
        var text = new string('x', 500);
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            Service.FreeMessageSendAsync(device, "{\"free\": {\"msgid\": 1, \"text\": \"" + text + "\"}}", timeout: 0));
        Assert.Equal("送信可能な長さを超えています", error.Message);
    }

    [Fact]
    public async Task Channel_thresholds_and_schedule_attributes_reach_the_device_as_computed()
    {
        var a = Register(AuthA);   // ContactThreshold "Enable"
        var b = Register(AuthB);   // ContactThreshold "Disable"
        foreach (var device in new[] { a, b })
        {
            // Channels 1 to 3 get modes 4, 5 and 1 with distinct limits on both devices before
            // each configuration is sent.
            device.Conf.Chs[1] = device.Conf.Chs[1] with { Mode = 4, Min = 1, Max = 2 };
            device.Conf.Chs[2] = device.Conf.Chs[2] with { Mode = 5, Min = 3, Max = 4 };
            device.Conf.Chs[3] = device.Conf.Chs[3] with { Mode = 1, Min = 5, Max = 6 };
            await Service.DeviceConfigureAsync(device, timeout: 0);
        }
        a.Conf.Schedules = new()
        {
            new ScheduleConfiguration { Number = 0, IsEnabled = true, On2 = true, Data = true, HourString = "8", MinString = "*" },
            new ScheduleConfiguration { Number = 1, IsEnabled = true, Data = true, DayString = "x" },
            new ScheduleConfiguration { Number = 2, On1 = true, Off3 = true },
        };
        await Service.DeviceScheduleConfigureAsync(a, timeout: 0);
        // Device A's request is read from the archived list and B's from the active list, where
        // each ends up after sending.
        await Service.GetRequestAsync("archived", IccidA, CancellationToken.None);
        await Service.GetRequestAsync("active", IccidB, CancellationToken.None);

        string Ain(string iccid) => string.Join(" ", Sent(iccid).Select(d => d["ain"]).OfType<JsonArray>().Single()
            .Select(c => $"{c!["no"]}:{c["mode"]}:{c["min"]}-{c["max"]}"));
        // Only channels 1 to 3 are sent. Mode 4 keeps its limits only on A, whose contact
        // threshold is enabled; mode 5 keeps them on both devices; mode 1 goes out as 0-0 on both.
        Assert.Equal("1:4:1-2 2:5:3-4 3:1:0-0", Ain(IccidA));
        Assert.Equal("1:4:0-0 2:5:3-4 3:1:0-0", Ain(IccidB));
        var schedules = Sent(IccidA).Select(d => d["schCtl"]).OfType<JsonArray>().Single()
            .Select(s => $"{s!["attr"]} {s["on"]} {s["off"]} {s["day"]} {s["hour"]} {s["min"]} {s["sec"]}");
        // Unset fields, the wildcard minute and the non-numeric day string all come out as -1,
        // while the hour string 8 comes out as 8.
        Assert.Equal(new[] { "3 2 0 -1 8 -1 -1", "2 0 0 -1 -1 -1 -1", "0 1 4 -1 -1 -1 -1" }, schedules);
    }

    /// <summary>The desired messages the device was sent, as the stored requests record them.</summary>
    private IEnumerable<JsonNode> Sent(string iccid) =>
        Service.GetRequest(iccid).Select(r => JsonNode.Parse(r.Payload!)!["desired"]!);

    [Fact]
    public void A_database_with_a_config_table_but_no_release_table_is_refused()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "data", "old.db");
        using (var cn = new SqliteConnection($"Data Source={path}"))
        {
            // The connection is opened and then disposed by the using block before Database tries
            // the same file.
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "CREATE TABLE config (id INTEGER PRIMARY KEY, name TEXT, value TEXT)";
            cmd.ExecuteNonQuery();
        }

        // Database must refuse this file in its constructor, with a message containing the
        // expected instruction text.
        var error = Assert.ThrowsAny<Exception>(() => new Database(path));
        Assert.Contains("data フォルダを削除", error.Message);
    }
}
