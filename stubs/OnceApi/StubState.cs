// Part of the stand-in for the 1NCE management API and the devices behind it (see Program.cs):
// the accounts, SIMs, device histories and action requests it keeps in memory, and how a device
// answers what is delivered to it.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OnceApi;

public record QuotaData(double Volume, double TotalVolume, string ExpiryDate, int PeakThroughput,
    double LastVolumeAdded, string LastStatusChangeDate, double ThresholdPercentage);

public record PositionData(double Longitude, double Latitude, string Source);

public record HistoryMessage(string DeviceId, DateTimeOffset Time, string Payload);

public class ActionRequestRecord
{
    public string RequestId { get; set; } = Guid.NewGuid().ToString();
    public string DeviceId { get; set; } = "";
    public string RequestMode { get; set; } = "SEND_NOW";
    public string Status { get; set; } = "SCHEDULED";
    public string Payload { get; set; } = "";
    public DateTimeOffset CreatedTime { get; set; }
    public DateTimeOffset UpdatedTime { get; set; }
}

public class SimDevice
{
    public string Iccid { get; set; } = "";
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    public string Key { get; set; } = "";
    public QuotaData Quota { get; set; } = default!;
    public PositionData Position { get; set; } = default!;
    /// <summary>The device's current settings in the ActionSetting shape, without msgid and no.</summary>
    public JsonObject Settings { get; set; } = new();

    public long BytesExchanged;
    public DateTimeOffset? LastSeen;
    public List<HistoryMessage> History { get; } = new();

    public void Store(DateTimeOffset time, string payload)
    {
        BytesExchanged += Encoding.UTF8.GetByteCount(payload);
        var index = History.FindIndex(m => m.Time > time);
        History.Insert(index < 0 ? History.Count : index, new HistoryMessage(Iccid, time, payload));
    }

    /// <summary>
    /// The device's reply to a delivered payload, or null when it cannot tell which message it got:
    /// desired gives messageCode 2 with result 0, or 1 for a serial or key that is not its own;
    /// maint gives messageCode 3 with its settings; a free message gives messageCode 2, result 0.
    /// </summary>
    public JsonObject? Answer(string payload)
    {
        JsonObject? msg;
        try { msg = JsonNode.Parse(payload) as JsonObject; }
        catch (JsonException) { return null; }

        if (msg?["desired"] is JsonObject desired)
        {
            var foreign = (desired["sno"] is JsonNode sno && sno.GetValue<string>() != Serial)
                       || (desired["key"] is JsonNode key && key.GetValue<string>() != Key);
            if (!foreign) Apply(desired);
            return new JsonObject { ["messageCode"] = 2, ["msgid"] = desired["msgid"]?.DeepClone(), ["result"] = foreign ? 1 : 0 };
        }

        if (msg?["maint"] is JsonObject maint)
        {
            var reply = new JsonObject
            {
                ["messageCode"] = 3, ["msgid"] = maint["msgid"]?.DeepClone(), ["no"] = maint["no"]?.DeepClone(),
                ["model"] = Model, ["sno"] = Serial
            };
            foreach (var (name, value) in Settings) reply[name] = value?.DeepClone();
            return reply;
        }

        if (msg?.FirstOrDefault().Value is JsonObject free && free["msgid"] is JsonNode id)
        {
            return new JsonObject { ["messageCode"] = 2, ["msgid"] = id.DeepClone(), ["result"] = 0 };
        }
        return null;
    }

    private void Apply(JsonObject desired)
    {
        foreach (var name in new[] { "notify", "monitor", "optChkCurr", "sht40" })
        {
            if (desired[name] is JsonNode value) Settings[name] = value.DeepClone();
        }
        foreach (var ain in desired["ain"]?.AsArray() ?? new JsonArray())
        {
            var chs = Settings["ain"] as JsonObject ?? (JsonObject)(Settings["ain"] = new JsonObject());
            chs[$"ch{ain!["no"]}"] = new JsonObject { ["mode"] = ain["mode"]?.DeepClone(), ["min"] = ain["min"]?.DeepClone(), ["max"] = ain["max"]?.DeepClone() };
        }
        foreach (var dout in desired["dout"]?.AsArray() ?? new JsonArray())
        {
            var outs = Settings["dout"] as JsonObject ?? (JsonObject)(Settings["dout"] = new JsonObject());
            outs[$"out{dout!["no"]}"] = new JsonObject { ["val"] = dout["val"]?.DeepClone(), ["cnt"] = dout["cnt"]?.DeepClone() };
        }
    }
}

public class Account
{
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public List<SimDevice> Devices { get; set; } = new();
}

public class StubState
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    public List<Account> Accounts { get; set; } = new();
    public Dictionary<string, Account> Tokens { get; } = new();
    public List<ActionRequestRecord> Requests { get; } = new();
    public DateTimeOffset Started { get; } = DateTimeOffset.UtcNow;

    public static StubState Load(string path) =>
        JsonSerializer.Deserialize<StubState>(File.ReadAllText(path), Web) ?? new StubState();

    public SimDevice? Find(string iccid) =>
        Accounts.SelectMany(a => a.Devices).FirstOrDefault(d => d.Iccid == iccid);

    /// <summary>The request is sent to the device: its answer joins the history, stamped now.</summary>
    public void Deliver(SimDevice device, ActionRequestRecord request)
    {
        var answer = device.Answer(request.Payload);
        var now = DateTimeOffset.UtcNow;
        if (answer is not null) device.Store(now, answer.ToJsonString());
        request.Status = "SUCCEEDED";
        request.UpdatedTime = now;
    }

    /// <summary>An uplink from the device: stored stamped now (or at time), then what waited for it is delivered.</summary>
    public DateTimeOffset Uplink(SimDevice device, string payload, DateTimeOffset? time)
    {
        var stamp = time ?? DateTimeOffset.UtcNow;
        device.Store(stamp, payload);
        device.LastSeen = DateTimeOffset.UtcNow;
        foreach (var request in Requests.Where(r => r.DeviceId == device.Iccid && r.Status == "SCHEDULED").ToList())
        {
            Deliver(device, request);
        }
        return stamp;
    }
}
