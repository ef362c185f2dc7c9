/*
 * Manages device credentials, app configuration, history and device requests by pairing a local
 * database with a remote OnceClient. Constructors open the database under the app's data folder
 * and load the stored configuration. Its client id and secret feed the clients that most instance
 * methods create; DeviceAuthAsync takes credentials from its arguments instead. Read methods query
 * the database directly, while async methods open a client per call, fetch or send, and in some
 * cases store the results. Sending methods post an action, then poll device history every few
 * seconds until a record carrying the request's message id appears or the timeout passes.
 */
using IxtaVex.Sdk.Auth;
using IxtaVex.Sdk.Entities;
using IxtaVex.Sdk.Storage;
using System.Diagnostics;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Text.RegularExpressions;
using NLog;

namespace IxtaVex.Sdk.Api;

public class OnceService : IOnceService
{
    private static readonly Logger _log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Credentials given to each OnceClient built from stored settings. LoadConf sets them,
    /// SaveConf fills them only while the id is empty, and DeleteDevice clears them.
    /// </summary>
    string _clientId;
    string _clientSecret;
    Database _db;

    public OnceService()
    {
        // Init must run before LoadConf, because LoadConf reads through _db.
        Init();

        LoadConf();
    }

    public OnceService(string clientId, string clientSecret)
    {
        Init();

        LoadConf();

        // Only Conf receives these values. _clientId and _clientSecret keep what LoadConf read,
        // and those fields are what the client-creating methods pass on.
        Conf.ClientId = clientId;
        Conf.ClientSecret = clientSecret;
    }

    private void Init()
    {
        // The data folder sits under the application's base directory and is created when missing,
        // so Database can open its file there.
        string dir = Path.Combine(AppContext.BaseDirectory, "data");

        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string path = Path.Combine(dir, "ixtavex.db");

        _db = new Database(path);
    }

    List<DeviceItem> _devices;

    /// <summary>
    /// Uses camelCase names, case-insensitive reading and omits null members when writing. Allowing
    /// all Unicode ranges keeps non-ASCII text from being escaped by range.
    /// </summary>
    JsonSerializerOptions _options = new()
    {
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public AppConf Conf { get; private set; }

    public void LoadConf()
    {
        // A missing row, an empty value or a JSON null all fall back to a default AppConf.
        // Malformed JSON makes Deserialize throw, and that exception is not caught here.
        AppConf conf = null;
        var confItem = _db.GetConfig("AppConf");
        if (confItem != null && !string.IsNullOrEmpty(confItem.Value))
        {
            conf = JsonSerializer.Deserialize<AppConf>(confItem.Value, _options);
        }

        if (conf is null)
        {
            conf = new AppConf();
        }

        // API
        _clientId = conf.ClientId;
        _clientSecret = conf.ClientSecret;

        Conf = conf;
    }

    /// <summary>構成情報を保存します。</summary>
    public void SaveConf(AppConf conf)
    {
        // Fills the fields only when no client id is held yet, so an id already loaded is not
        // replaced by the one being saved.
        if (string.IsNullOrEmpty(_clientId))
        {
            _clientId = conf.ClientId;
            _clientSecret = conf.ClientSecret;
        }

        var confItem = _db.GetConfig("AppConf");
        if (confItem == null)
        {
            confItem = new ConfigItem { Name = "AppConf" };
        }
        // Serializes with default options rather than _options, so property names are written as
        // declared. Reading still works because _options matches names case-insensitively.
        confItem.Value = JsonSerializer.Serialize(conf);
        _db.Put(confItem);
    }

    /// <summary>認証情報を追加します。</summary>
    public void AddDevice(DeviceAuth auth, string? name)
    {
        // The device is keyed by its ICCID. A null or empty name falls back to the ICCID, and the
        // auth object is stored as JSON using _options.
        var d = new DeviceItem
        {
            Device = auth.Iccid,
            Name = string.IsNullOrEmpty(name) ? auth.Iccid : name,
            Authentication = JsonSerializer.Serialize(auth, _options)
        };

        _db.Put(d);
    }

    /// <summary>認証情報を保存します。</summary>
    public void PutDevice(DeviceItem item)
    {
        _db.Put(item);
    }

    /// <summary>すべての認証情報を取得します。</summary>
    public IEnumerable<DeviceItem> GetDevices()
    {
        return _db.GetDevices();
    }

    public void DeleteDevice(string iccid)
    {
        _db.DeleteDevice(iccid);
        
        // 認可情報が１件も登録されてない場合
        if (!_db.GetDevices().Any())
        {
            // API Authタブの情報と認証情報を空にする
            if (Conf != null)
            {
                // The chained assignment clears the field and Conf together. SaveConf then sees an
                // empty _clientId and copies the empty values back, so nothing is restored.
                Conf.ClientId = _clientId = "";
                Conf.ClientSecret = _clientSecret = "";

                SaveConf(Conf);
            }
        }
    }

    public async Task<DeviceInfo> GetDeviceInfoAsync(string iccid)
    {
        // Each call builds and disposes its own client, so no connection state carries over
        // between calls.
        using var client = new OnceClient(_clientId, _clientSecret);

        return await client.GetDeviceInfoAsync(iccid);
    }

    /// <summary>
    /// Fetches only history newer than what is stored; see the private overload for how the start
    /// time is chosen.
    /// </summary>
    public async Task GetHistoryAsync(string iccid, IProgress<int>? progress1, IProgress<int>? progress2)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        await GetHistoryAsync(client, iccid, progress1, progress2);
    }

    public async Task GetAddHistoryAsync(string iccid, DateTimeOffset? startDate, DateTimeOffset? endDate, IProgress<int>? progress1, IProgress<int>? progress2)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        await GetAddHistoryAsync(client, iccid, startDate, endDate, progress1, progress2);
    }

    public async Task<IEnumerable<DeviceHistoryItem>> GetRequestResultAsync(string iccid, DateTimeOffset dateTime)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        // Searches a ten-minute window centred on the given time. For example, 10:00 searches
        // 09:55 to 10:05. The results are returned without being stored.
        return await GetHistoryAsync(client, iccid, dateTime.AddMinutes(-5), dateTime.AddMinutes(5));
    }

    public async Task GetSingleRequestAsync(RequestHistoryItem request, CancellationToken token)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        await GetSingleRequestAsync(client, request, token);
    }

    public async Task GetRequestAsync(string requestStatus, string? iccid, CancellationToken token)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        await GetRequestAsync(client, requestStatus, iccid, token);
    }

    public async Task CancelRequestAsync(RequestHistoryItem request)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        await CancelRequestAsync(client, request);
    }

    public DeviceMessage GetLatestDeviceMessage(string iccid)
    {
        // Message code 1 is used both to find the latest time and to read the record at that time,
        // so other codes are ignored.
        var time = _db.GetLatestTime(iccid, 1);
        if (time is null)
        {
            return null;
        }
        var latest = _db.GetHistory(iccid, time, null, 1).FirstOrDefault();
        if (latest is null || string.IsNullOrEmpty(latest.Payload))
        {
            return null;
        }

        // These local options differ from _options: they have no case-insensitive matching and no
        // null-skipping. A payload that fails to parse yields null instead of throwing.
        var jsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        try
        {
            return JsonSerializer.Deserialize<DeviceMessage>(latest.Payload, jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// This and the following read methods query only the local database. They reflect whatever
    /// earlier fetches stored and never contact the service.
    /// </summary>
    public IEnumerable<HistoryItem> GetHistory(string iccid, DateTimeOffset? startDate, DateTimeOffset? endDate, int? messageCode)
    {
        return _db.GetHistory(iccid, startDate, endDate, messageCode);
    }

    public IEnumerable<TelemetryItem> GetTelemetry(string iccid, int ch, DateTimeOffset? startDate, DateTimeOffset? endDate)
    {
        return _db.GetTelemetry(iccid, ch, startDate, endDate);
    }

    public IEnumerable<MonitorItem> GetMonitor(string iccid, DateTimeOffset? startDate, DateTimeOffset? endDate)
    {
        return _db.GetMonitor(iccid, startDate, endDate);
    }

    public IEnumerable<HistoryItem> GetBoot(string iccid)
    {
        return _db.GetBoot(iccid);
    }

    public IEnumerable<RequestHistoryItem> GetRequest(string iccid)
    {
        return _db.GetRequest(iccid);
    }

    public IEnumerable<RequestHistoryItem> GetRequest(long msgid)
    {
        return _db.GetRequest(msgid);
    }

    public IEnumerable<RequestHistoryItem> GetActiveRequest()
    {
        return _db.GetActiveRequest();
    }

    public async Task<int?> DeviceAuthAsync(string clientId, string clientSecret, string iccid, string serial, string key, int timeout = 90000)
    {
        // Uses the credentials passed in rather than the stored ones. No Model is set, so the
        // request always goes out as SEND_NOW, without a token.
        using var client = new OnceClient(clientId, clientSecret);

        var desired = new ActionDesired { Serial = serial, Key = key };
        return await RequestActionAsync(client, iccid, desired, timeout);
    }

    public async Task<int?> DeviceAuthAsync(DeviceAuth auth, string serial, string key, CancellationToken token, int timeout = 90000)
    {
        // Takes credentials and model from the auth record, so a model whose fifth character is B
        // switches to SEND_WHEN_ACTIVE. The caller's token can end the wait.
        using var client = new OnceClient(auth.ClientId, auth.ClientSecret);

        var desired = new ActionDesired
        {
            Model = auth.Model,
            Serial = serial,
            Key = key
        };

        return await RequestActionAsync(client, auth.Iccid, desired, timeout, 3000, token);
    }

    public async Task<int?> DeviceConfigureAsync(DeviceItem device, int timeout = 90000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        var conf = device.Conf;

        var ain = new List<ActionAin>();
        // Enable adds mode 4 to the modes that keep their limits. A mode-4 channel with Min 10 and
        // Max 20 is sent as (No, 4, 10, 20, 10, 20) when enabled, and otherwise as (No, 4, 0, 0,
        // 0, 0).
        if (device.Auth.ContactThreshold == "Enable")
        {
            // Disabled channels are dropped. Min and Max are copied into both limit pairs before
            // the mode filter decides whether to zero them.
            ain = conf.Chs
                .Where(c => c.IsEnabled)
                .Select(c => new ActionAin(c.Number, c.Mode, c.Min, c.Max, c.Min, c.Max))
                .Select(c => (c.Mode == 4 || c.Mode == 5 || c.Mode == 6) ? c : new ActionAin(c.No, c.Mode, 0, 0, 0, 0))
                .ToList();
        }
        else
        {
            ain = conf.Chs
                .Where(c => c.IsEnabled)
                .Select(c => new ActionAin(c.Number, c.Mode, c.Min, c.Max, c.Min, c.Max))
                .Select(c => (c.Mode == 5 || c.Mode == 6) ? c : new ActionAin(c.No, c.Mode, 0, 0, 0, 0))
                .ToList();
        }

        var msg = new ActionDesired
        {
            Process = 1,
            Model = device.Auth?.Model,
            Notify = conf.Notify,
            Monitor = conf.Monitor,
            OptChkCurr = int.TryParse(device.Auth?.DecisionControl, out int v) ? v : 1,
            Sht40 = conf.Sht40,
            Ain = ain
        };

        // The request row is stored before sending, tied to the message id that ActionDesired
        // carries, so its later status can be matched.
        var request = new RequestHistoryItem { Device = device.Device, MsgId = msg.Msgid, Title = "設定送信" };
        _db.Put(request);

        return await RequestActionAsync(client, device.Device, msg, timeout, 3000);
    }

    public async Task<int?> DeviceScheduleConfigureAsync(DeviceItem device, int timeout = 90000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        var conf = device.Conf.Schedules;

        int? processId = 0;
        // Schedules go out in batches of three, selected by Number: i=0 takes Numbers 0–2 and i=3
        // takes 3–5. With 7 schedules, i runs 0, 3 and 6.
        for (int i = 0; i < conf.Count; i += 3)
        {
            // Stops after any batch whose result is non-zero or null. Later batches are then not
            // sent, and the earlier ones stay applied.
            if (processId != 0)
            {
                break;
            }

            var msg = new ActionDesired
            {
                Process = 1,
                SchCtl = GetScheduleConf(conf.Where(s => s.Number >= i && s.Number <= i + 2).ToList())
            };

            var request = new RequestHistoryItem { Device = device.Device, MsgId = msg.Msgid, Title = "設定送信" };
            _db.Put(request);

            var x = processId;
            // A timeout throws OnceTimeoutException and ends the method, so batches already sent
            // are not rolled back.
            var y = await RequestActionAsync(client, device.Device, msg, timeout);
            // The result is null when either side is null, and the sum otherwise. Since processId
            // is still 0 here, the sum equals this batch's result.
            processId = (x is null || y is null) ? null : x + y;
        }

        return processId;
    }

    private List<ActionSchedule> GetScheduleConf(List<ScheduleConfiguration> conf)
    {
        var schedule = new List<ActionSchedule>();
        foreach (var x in conf)
        {
            // Mutates the caller's schedule objects. A disabled entry keeps its old date fields
            // and is sent with Attr 0.
            x.Attr = 0;

            if (x.IsEnabled)
            {
                x.Year = PrepareScheduleForSend(x.YearString);
                x.Month = PrepareScheduleForSend(x.MonthString);
                x.Day = PrepareScheduleForSend(x.DayString);
                x.Hour = PrepareScheduleForSend(x.HourString);
                x.Min = PrepareScheduleForSend(x.MinString);
                x.Sec = -1;
                // Attr is a bit set: 1 when any on or off flag is set, and 2 for Data. On1
                // together with Data gives 3.
                x.Attr += (x.On1 || x.On2 || x.On3 || x.Off1 || x.Off2 || x.Off3) ? 1 : 0;
                x.Attr += x.Data ? 2 : 0;
            }

            // The on and off masks use 1, 2 and 4 for the three outputs. On1 with On3 gives 5.
            var s = new ActionSchedule(
                x.Number, x.Attr,
                (x.On1 ? 1 : 0) + (x.On2 ? 2 : 0) + (x.On3 ? 4 : 0),
                (x.Off1 ? 1 : 0) + (x.Off2 ? 2 : 0) + (x.Off3 ? 4 : 0),
                x.Year, x.Month, x.Day, x.Hour, x.Min, x.Sec, x.Wday);
            schedule.Add(s);
        }

        return schedule;
    }

    private int PrepareScheduleForSend(string value)
    {
        // An empty value, "*" or non-numeric text becomes -1, and "12" becomes 12. Sec is always
        // sent as -1.
        if (string.IsNullOrEmpty(value) || value == "*" || !int.TryParse(value, out int val))
        {
            return -1;
        }

        return val;
    }

    public async Task<int?> DeviceOutputAsync(DeviceItem device, int index, int value = 1, int timeout = 90000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        // Picks the output by list position; Number and Count are then taken from that entry.
        var conf = device.Conf.Outs[index];

        var dout = new List<ActionDout>(1)
        {
            new ActionDout(conf.Number, value, conf.Count)
        };
        var msg = new ActionDesired
        {
            Process = 1,
            Model = device.Auth?.Model,
            Dout = dout
        };

        return await RequestActionAsync(client, device.Device, msg, timeout, 3000);
    }

    public async Task<int?> FreeMessageSendAsync(DeviceItem device, string fileContent, int timeout = 90000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        return await FreeMessageSendAsync(client, device, fileContent, timeout, 3000);
    }

    /// <summary>デバイスのメッセージを送信</summary>
    public async Task<int?> RequestDesiredAsync(string iccid, string desiredJson, int process, int timeout = 90000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        // The process argument overrides any Process value present in the JSON.
        return await RequestActionAsync(client, iccid, desiredJson, process, timeout, 3000);
    }

    /// <summary>デバイスのメッセージを送信</summary>
    public async Task<int?> RequestDesiredAsync(string iccid, ActionDesired desired, int timeout = 90000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        return await RequestActionAsync(client, iccid, desired, timeout);
    }

    /// <summary>デバイスのメッセージを送信</summary>
    private async Task<int?> RequestActionAsync(OnceClient client, string iccid, string desiredJson, int process, int timeout, int interval = 3000)
    {
        // A JSON null literal yields null and the ArgumentException below. Malformed text makes
        // Deserialize throw a JsonException instead.
        var desired = JsonSerializer.Deserialize<ActionDesired>(desiredJson, _options);
        if (desired is null)
        {
            throw new ArgumentException("Desired JSON format is increcct.");
        }
        desired.Process = process;

        return await RequestActionAsync(client, iccid, desired, timeout, interval);
    }

    /// <summary>デバイスのメッセージを送信</summary>
    private async Task<int?> RequestActionAsync(OnceClient client, string iccid, ActionDesired desired, int timeout, int interval = 3000, CancellationToken token = default)
    {
        var requestMode = "SEND_NOW";
        // The mode switches only when the fifth character is B. A null Model stays SEND_NOW, and a
        // Model shorter than five characters makes Substring throw.
        if (desired.Model?.Substring(4, 1) == "B")
        {
            requestMode = "SEND_WHEN_ACTIVE";
        }

        var msg = new ActionMessage(desired);

        await client.ActionRequestAsync(iccid, requestMode, token, msg);

        // The first poll looks back one hour, which covers clock skew and delayed records. Later
        // polls narrow the window to five minutes.
        DateTimeOffset latestSrc = DateTime.Now.AddHours(-1);

        // A non-positive timeout returns 0 right after sending, without looking at history.
        if (timeout <= 0)
        {
            // 結果を取得しない場合
            return 0;
        }

        var sw = Stopwatch.StartNew();
        // Polls history every interval until a record carries this request's message id. The
        // timeout is checked before each wait, so the real wait can overrun it by up to one
        // interval plus one history call. With 90000 and 3000, that is about 30 polls. A cancelled
        // token ends the wait with null.
        while (true)
        {
            if (token.IsCancellationRequested)
            {
                return null;
            }

            if (sw.ElapsedMilliseconds > timeout)
            {
                throw new OnceTimeoutException();
            }

            // X 秒待つ
            await Task.Delay(interval);

            // Uses the open-ended overload, so every record from latestSrc onward is returned and
            // nothing is stored locally.
            var lst = await GetHistoryAsync(client, iccid, latestSrc);

            // 要求したデバイスの履歴があるか
            if (lst.Any())
            {
                // 履歴からメッセージ ID で検索する
                var item = lst.FirstOrDefault(h => h.Msgid == desired.Msgid);
                if (item is not null)
                {
                    // 結果を返す
                    return item?.Message?.Result;
                }
            }

            latestSrc = DateTime.Now.AddMinutes(-5);
        }
    }

    /// <summary>デバイスのメッセージを送信</summary>
    private async Task<string> RequestActionAsync(OnceClient client, string iccid, string requestMode, CancellationToken token, ActionMaint maint, int timeout, int interval = 3000)
    {
        var msg = new ActionRead(maint);
        await client.GetSettingAsync(iccid, requestMode, token, msg);

        DateTimeOffset latestSrc = DateTime.Now.AddHours(-1);

        // Cancellation is checked once after sending as well as inside the loop, so an
        // already-cancelled token returns before any wait.
        if (token.IsCancellationRequested)
        {
            return "";
        }

        if (timeout <= 0)
        {
            // 結果を取得しない場合
            return "";
        }

        var sw = Stopwatch.StartNew();
        while (true)
        {
            if (token.IsCancellationRequested)
            {
                return "";
            }

            if (sw.ElapsedMilliseconds > timeout)
            {
                throw new OnceTimeoutException();
            }

            // X 秒待つ
            await Task.Delay(interval);

            var lst = await GetHistoryAsync(client, iccid, latestSrc);

            // 要求したデバイスの履歴があるか
            if (lst.Any())
            {
                // 履歴からメッセージ ID で検索する
                var item = lst.FirstOrDefault(h => h.Msgid == maint.Msgid);
                if (item is not null)
                {
                    // 結果を返す
                    return item.Payload.ToString();
                }
            }

            latestSrc = DateTime.Now.AddMinutes(-5);
        }
    }

    private async Task<int?> FreeMessageSendAsync(OnceClient client, DeviceItem device, string content, int timeout, int interval = 3000, CancellationToken token = default)
    {
        var requestMode = "SEND_NOW";
        if (device.Auth?.Model?.Substring(4, 1) == "B")
        {
            requestMode = "SEND_WHEN_ACTIVE";
        }
        // The message id is the first property of the root's first property. For {"a":{"b":42}},
        // it is 42. The cast throws if that value is not a number.
        var node = JsonNode.Parse(content).AsObject().FirstOrDefault().Value;
        var msgId = (long)node.AsObject().FirstOrDefault().Value;
        var msg = new RequestData
        {
            Payload = Regex.Replace(content, @"\s+", "")
        };

        //フリーメッセージの最大長は508バイト
        if (Encoding.UTF8.GetByteCount(msg.Payload) > 508)
        {
            throw new Exception("送信可能な長さを超えています");
        }

        await client.FreeMessageAsync(device.Device, requestMode, token, msg);

        DateTimeOffset latestSrc = DateTime.Now.AddHours(-1);

        if (timeout <= 0)
        {
            // 結果を取得しない場合
            return 0;
        }

        var sw = Stopwatch.StartNew();
        // This loop has no cancellation check. Only a matching record or the timeout ends it.
        while (true)
        {
            if (sw.ElapsedMilliseconds > timeout)
            {
                throw new OnceTimeoutException();
            }

            await Task.Delay(interval);

            var lst = await GetHistoryAsync(client, device.Device, latestSrc);

            if (lst.Any())
            {
                var item = lst.FirstOrDefault(h => h.Msgid == msgId);
                if (item is not null)
                {
                    return item?.Message?.Result;
                }
            }

            latestSrc = DateTime.Now.AddMinutes(-5);
        }
    }

    private async Task<IEnumerable<DeviceHistoryItem>> GetHistoryAsync(OnceClient client, string iccid, IProgress<int>? progress1, IProgress<int>? progress2)
    {
        // The start is 1 ms after the newest stored record, so that record is not fetched again.
        // With nothing stored, or a record older than eight days before today's midnight, the
        // start is that midnight instead.
        var latest = _db.GetLatestTime(iccid, null);

        var startDateTime = latest?.AddMilliseconds(1);
        startDateTime ??= DateTime.Today.AddDays(-8);

        if (startDateTime < DateTime.Today.AddDays(-8))
        {
            startDateTime = DateTime.Today.AddDays(-8);
        }

        // The expected count goes to progress1 before downloading, and progress2 follows the
        // download itself. Both are reported on without null checks.
        var totalItemsCount = await client.GetDeviceHistoryInsightAsync(iccid, startDateTime, null);

        progress1.Report(totalItemsCount);

        var items = await client.GetDeviceHistoryAsync(iccid, startDateTime, null, progress2);

        _log.Info($"TotalItemsCount:{items.Count()}");

        // Results are stored only when the fetch returned something.
        if (items.Any())
        {
            _db.Put(items);
        }

        return items;
    }

    private async Task<IEnumerable<DeviceHistoryItem>> GetHistoryAsync(OnceClient client, string iccid, DateTimeOffset dateTime)
    {
        // 検索開始時間
        var startDateTime = dateTime;

        var items = await client.GetDeviceHistoryAsync(iccid, startDateTime, null);

        return items;
    }

    private async Task<IEnumerable<DeviceHistoryItem>> GetHistoryAsync(OnceClient client, string iccid, DateTimeOffset? startDateTime, DateTimeOffset? endDateTime)
    {
        var items = await client.GetDeviceHistoryAsync(iccid, startDateTime, endDateTime);

        return items;
    }

    private async Task<IEnumerable<DeviceHistoryItem>> GetAddHistoryAsync(OnceClient client, string iccid,
        DateTimeOffset? startDate, DateTimeOffset? endDate, IProgress<int>? progress1, IProgress<int>? progress2)
    {
        var totalItemsCount = await client.GetDeviceHistoryInsightAsync(iccid, startDate, endDate);

        progress1.Report(totalItemsCount);

        var items = await client.GetDeviceHistoryAsync(iccid, startDate, endDate, progress2);

        var current = GetHistory(iccid, startDate, endDate, null);
        var hash = new HashSet<DateTimeOffset>(current.Select(h => h.Time));

        // Drops fetched records whose Time already exists in storage for the same range. The
        // filter is deferred, so both Any and Put re-run it against the hash built above.
        items = items.Where(d => !hash.Contains((DateTimeOffset)d.Time));

        if (items.Any())
        {
            _db.Put(items);
        }

        return items;
    }

    private async Task<RequestHistoryItem> GetSingleRequestAsync(OnceClient client, RequestHistoryItem request, CancellationToken token)
    {
        var header = await client.GetSingleRequestAsync(request, token);

        // The header is stored only when its RequestId matches the requested one, but it is
        // returned either way.
        if (header.RequestId == request.RequestId)
        {
            _db.Put(header);
        }

        return header;
    }

    private async Task<IEnumerable<RequestHistoryItem>> GetRequestAsync(OnceClient client, string requestStatus, string? iccid, CancellationToken token)
    {
        var items = await client.GetRequestAsync(requestStatus, iccid, token);

        if (items.Any())
        {
            // Items are stored together with the status they were queried by.
            _db.Put(items, requestStatus);
        }

        return items;
    }

    private async Task CancelRequestAsync(OnceClient client, RequestHistoryItem request)
    {
        await client.CancelRequestAsync(request);
    }

    #region Confget

    /// <summary>
    /// Defaults to read number 2 and a three-minute timeout, twice the default for sending.
    /// </summary>
    public async Task<string> GetSettingAsync(DeviceItem device, string requestMode, CancellationToken token, int no = 2, int timeout = 180000)
    {
        using var client = new OnceClient(_clientId, _clientSecret);

        var msg = new ActionMaint { No = no };
        // The request row is stored before sending, so it exists even if the wait later throws.
        var request = new RequestHistoryItem { Device = device.Device, MsgId = msg.Msgid, Title = "設定取得" };
        _db.Put(request);

        // Only read number 2 is tracked as the device's last setting request. The device is saved
        // after the wait, whether a payload came back or not. The request id is not known yet; it
        // is stored empty, not null, since the required member must be present when read back.
        if (no == 2)
        {
            device.Info ??= new();
            device.Info.DeviceSettingRequest = new LastGetSettingRequest { RequestId = string.Empty, MsgId = msg.Msgid, Time = DateTimeOffset.Now, Response = false };
        }

        var payload = await RequestActionAsync(client, device.Device, requestMode, token, msg, timeout);

        // Reached only when the wait returns normally. A timeout exception leaves the device
        // unsaved.
        _db.Put(device);

        return payload;
    }

    #endregion
}
