// Stand-in for the 1NCE management API and the devices behind it, so the SDK, its example and its
// tests run on a machine that cannot reach the real service or a device on a 1NCE SIM. It is not
// the real API: it serves only the routes OnceClient and OnceAuthenticator call, with the JSON they
// read, and keeps its state in memory. Accounts and devices come from devices.json. Uplinks are fed
// through the stand-in's own route POST /stub/devices/{iccid}/messages (body = the device's JSON,
// optional ?time= to stamp it earlier). Start: dotnet run --project stubs/OnceApi -- --urls http://127.0.0.1:5080
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OnceApi;

public static class Program
{
    private static readonly JsonSerializerOptions Snake = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private static readonly JsonSerializerOptions Camel = new(JsonSerializerDefaults.Web);

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the stand-in; the tests start it in their own process.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = StubState.Load(Path.Combine(AppContext.BaseDirectory, "devices.json"));

        // Every management route wants the bearer token of an account; that account's devices are
        // the only ones it sees.
        app.Use(async (ctx, next) =>
        {
            if (ctx.Request.Path.StartsWithSegments("/v1"))
            {
                var auth = ctx.Request.Headers.Authorization.ToString().Split(' ', 2);
                Account? account = null;
                lock (state)
                {
                    if (auth.Length == 2 && auth[0].Equals("Bearer", StringComparison.OrdinalIgnoreCase)) state.Tokens.TryGetValue(auth[1], out account);
                }
                if (account is null)
                {
                    ctx.Response.StatusCode = 401;
                    return;
                }
                ctx.Items["account"] = account;
            }
            await next();
        });

        SimDevice? Own(HttpContext ctx, string iccid) =>
            ((Account)ctx.Items["account"]!).Devices.FirstOrDefault(d => d.Iccid == iccid);

        IEnumerable<ActionRequestRecord> OwnRequests(HttpContext ctx) =>
            state.Requests.Where(r => Own(ctx, r.DeviceId) is not null);

        app.MapPost("/oauth/token", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            var basic = ctx.Request.Headers.Authorization.ToString();
            if (form["grant_type"] != "client_credentials" || !basic.StartsWith("Basic ")) return Results.Unauthorized();
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':', 2);
            lock (state)
            {
                var account = state.Accounts.FirstOrDefault(a => pair.Length == 2 && a.ClientId == pair[0] && a.ClientSecret == pair[1]);
                if (account is null) return Results.Unauthorized();
                var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
                // Tokens stay valid for the life of this process, and the fixed expires_in of 3600
                // is never enforced, whereas a real OAuth 2.0 server stops accepting a token once
                // it expires.
                state.Tokens[token] = account;
                return Results.Json(new { token_type = "bearer", access_token = token, expires_in = 3600 });
            }
        });

        app.MapGet("/v1/sims/{iccid}", (HttpContext ctx, string iccid) =>
        {
            lock (state)
            {
                var d = Own(ctx, iccid);
                return d is null ? Results.NotFound() : Results.Json(new { iccid = d.Iccid, label = d.Serial, status = "Enabled", current_quota = Remaining(d) }, Snake);
            }
        });

        app.MapGet("/v1/sims/{iccid}/status", (HttpContext ctx, string iccid) =>
        {
            lock (state)
            {
                var d = Own(ctx, iccid);
                if (d is null) return Results.NotFound();
                var online = d.LastSeen > DateTimeOffset.UtcNow.AddMinutes(-10);
                return Results.Json(new { status = online ? "ONLINE" : "OFFLINE", last_seen = d.LastSeen }, Snake);
            }
        });

        app.MapGet("/v1/sims/{iccid}/quota/data", (HttpContext ctx, string iccid) =>
        {
            lock (state)
            {
                var d = Own(ctx, iccid);
                return d is null ? Results.NotFound() : Results.Json(d.Quota with { Volume = Remaining(d) }, Snake);
            }
        });

        app.MapGet("/v1/locate/positions/latest", (HttpContext ctx, string deviceId) =>
        {
            lock (state)
            {
                var d = Own(ctx, deviceId);
                if (d is null) return Results.NotFound();
                var coordinate = new
                {
                    device_id = d.Iccid,
                    sample_time = (d.LastSeen ?? state.Started).UtcDateTime,
                    coordinate = new[] { d.Position.Longitude, d.Position.Latitude },
                    source = d.Position.Source
                };
                return Results.Json(new { coordinates = new[] { coordinate } });
            }
        });

        app.MapGet("/v1/inspect/devices/{id}/history", (HttpContext ctx, string id, int? pageSize, string? protocol,
            DateTimeOffset? startDateTime, DateTimeOffset? endDateTime, string? nextToken) =>
        {
            lock (state)
            {
                var d = Own(ctx, id);
                if (d is null) return Results.NotFound();
                var (page, next) = Page(Window(d, protocol, startDateTime, endDateTime), pageSize, nextToken);
                var items = page.Select(m => new { deviceId = m.DeviceId, time = m.Time, payload = m.Payload });
                return Results.Json(new { items, nextToken = next });
            }
        });

        app.MapGet("/v1/inspect/devices/{id}/history/insights", (HttpContext ctx, string id, string? protocol,
            DateTimeOffset? startDateTime, DateTimeOffset? endDateTime) =>
        {
            lock (state)
            {
                var d = Own(ctx, id);
                if (d is null) return Results.NotFound();
                var window = Window(d, protocol, startDateTime, endDateTime);
                var origin = startDateTime ?? window.FirstOrDefault()?.Time ?? DateTimeOffset.UtcNow;
                var items = window
                    .GroupBy(m => (int)((m.Time - origin).TotalDays / 7))
                    .Select(g => new { time = origin.AddDays(g.Key * 7), protocol = "UDP", amount = g.Count() });
                return Results.Json(new { items });
            }
        });

        app.MapPost("/v1/integrate/devices/{id}/actions/UDP", async (HttpContext ctx, string id) =>
        {
            var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
            lock (state)
            {
                var d = Own(ctx, id);
                if (d is null) return Results.NotFound();
                var now = DateTimeOffset.UtcNow;
                var request = new ActionRequestRecord
                {
                    DeviceId = d.Iccid,
                    RequestMode = body?["requestMode"]?.GetValue<string>() ?? "SEND_NOW",
                    Payload = body?["payload"]?.GetValue<string>() ?? "",
                    CreatedTime = now,
                    UpdatedTime = now
                };
                d.BytesExchanged += Encoding.UTF8.GetByteCount(request.Payload);
                state.Requests.Add(request);
                if (request.RequestMode == "SEND_NOW") state.Deliver(d, request);
                return Results.Json(request, Camel, statusCode: 201);
            }
        });

        app.MapGet("/v1/integrate/devices/actions/requests/{key}", (HttpContext ctx, string key, string? deviceId,
            string? sort, int? pageSize, string? nextToken) =>
        {
            lock (state)
            {
                var mine = OwnRequests(ctx);
                if (key is not ("active" or "archived"))
                {
                    var one = mine.FirstOrDefault(r => r.RequestId == key);
                    return one is null ? Results.NotFound() : Results.Json(one, Camel);
                }
                var list = mine
                    .Where(r => deviceId is null || r.DeviceId == deviceId)
                    .Where(r => (r.Status is "SCHEDULED" or "IN_PROGRESS") == (key == "active"))
                    .OrderBy(r => r.CreatedTime).ToList();
                if (sort == "-created") list.Reverse();
                var (items, next) = Page(list, pageSize, nextToken);
                return Results.Json(new { items, nextToken = next }, Camel);
            }
        });

        app.MapDelete("/v1/integrate/devices/actions/requests/{requestId}", (HttpContext ctx, string requestId) =>
        {
            lock (state)
            {
                var request = OwnRequests(ctx).FirstOrDefault(r => r.RequestId == requestId);
                if (request is null) return Results.NotFound();
                if (request.Status != "SCHEDULED") return Results.Json(new { message = $"request is {request.Status}" }, statusCode: 409);
                request.Status = "CANCELLED";
                request.UpdatedTime = DateTimeOffset.UtcNow;
                return Results.Json(request, Camel);
            }
        });

        // The device side: an uplink from the device (telemetry, heartbeat, boot, ...).
        app.MapPost("/stub/devices/{iccid}/messages", async (HttpContext ctx, string iccid, DateTimeOffset? time) =>
        {
            var payload = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            lock (state)
            {
                var d = state.Find(iccid);
                if (d is null) return Results.NotFound();
                return Results.Json(new { deviceId = d.Iccid, time = state.Uplink(d, payload, time) });
            }
        });

        return app;
    }

    /// <summary>Remaining volume in MB: the quota less the payload bytes the device exchanged.</summary>
    private static double Remaining(SimDevice d) => Math.Max(0, d.Quota.Volume - d.BytesExchanged / 1_000_000.0);

    /// <summary>The device's UDP messages within the bounds, oldest first (every message is UDP).</summary>
    private static List<HistoryMessage> Window(SimDevice d, string? protocol, DateTimeOffset? start, DateTimeOffset? end) =>
        protocol is null or "UDP"
            ? d.History.Where(m => (start is null || m.Time >= start) && (end is null || m.Time <= end)).ToList()
            : new();

    /// <summary>One page of the list; the token is the offset of the next page, null after the last.</summary>
    private static (IEnumerable<T> Items, string? Next) Page<T>(List<T> list, int? pageSize, string? nextToken)
    {
        var offset = int.TryParse(nextToken, out var n) ? n : 0;
        var size = pageSize is > 0 ? pageSize.Value : 20;
        return (list.Skip(offset).Take(size), offset + size < list.Count ? (offset + size).ToString() : null);
    }
}
