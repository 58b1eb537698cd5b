// Stand-in for the LAN hardware bridge: the till's (019 Pos) devices behind it, which can't be had
// here. All under the pairing token. The card terminal (GET /terminal/status, POST /terminal/charge,
// POST /terminal/reconcile) takes every charge with a positive amount, one per opId (a resent opId
// answers with the charge it already took), and can be told to lose its answers (it still takes the
// charge, but the till's connection drops, as when it reboots mid-payment). It holds amounts the same
// way (POST /terminal/preauth); a hold is captured once, up to its amount (POST /terminal/capture; the
// same capture op again answers the capture it made), or voided (POST /terminal/void) while not
// captured; a hold it doesn't know is refused. The customer display
// (POST /customer-display) keeps the frames it was sent. The scale (GET /scale/weight; 404 while no
// scale is attached) reads what was placed on it, and GET /api/devices lists the three with their
// state. In memory; nothing is charged, shown or weighed.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.LanBridge.Stub;

/// <summary>The devices behind one bridge stand-in.</summary>
public sealed class PosDevices
{
    private static readonly ConcurrentDictionary<int, PosDevices> ByPort = new();

    public CardTerminal Terminal { get; } = new();
    public Scale Scale { get; } = new();

    internal readonly ConcurrentQueue<JsonObject> Frames = new();

    /// <summary>Frames the customer display was sent, oldest first.</summary>
    public IReadOnlyList<JsonObject> DisplayFrames => [.. Frames];

    /// <summary>The devices of the running bridge stand-in listening on <paramref name="port"/>.</summary>
    public static PosDevices For(int port) => ByPort[port];

    /// <summary>New devices for <paramref name="app"/>, found by its port once it listens (a later
    /// bridge on the same port takes the port over).</summary>
    internal static PosDevices Of(WebApplication app)
    {
        var devices = new PosDevices();
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            foreach (var url in app.Urls) ByPort[new Uri(url).Port] = devices;
        });
        return devices;
    }
}

/// <summary>The card terminal: the charges it took and the amounts it holds, by opId.</summary>
public sealed class CardTerminal
{
    internal readonly ConcurrentDictionary<string, JsonObject> ByOpId = new(StringComparer.Ordinal);
    internal readonly ConcurrentDictionary<string, JsonObject> HoldsByOpId = new(StringComparer.Ordinal);
    private int _seq;

    /// <summary>While set, the terminal still takes a charge but no answer reaches the till.</summary>
    public bool LosesAnswers { get; set; }

    public IReadOnlyCollection<JsonObject> Charges => [.. ByOpId.Values];

    /// <summary>The holds it placed: status "held", then "captured" (with capturedMinor) or "voided".</summary>
    public IReadOnlyCollection<JsonObject> Holds => [.. HoldsByOpId.Values];

    internal JsonObject Take(string opId, long amountMinor, string currency) => ByOpId.GetOrAdd(opId, _ => Approval(amountMinor, currency));

    internal JsonObject Hold(string opId, long amountMinor, string currency) => HoldsByOpId.GetOrAdd(opId, _ =>
    {
        var hold = Approval(amountMinor, currency);
        hold["status"] = "held";
        return hold;
    });

    /// <summary>Captures <paramref name="amountMinor"/> of the hold <paramref name="transactionId"/>: the capture
    /// result, refused when the hold is unknown, no longer held or smaller than the amount.</summary>
    internal JsonObject Capture(string opId, string? transactionId, long amountMinor)
    {
        static JsonObject Refused(string error) => new() { ["captured"] = false, ["error"] = error };
        if (HoldOf(transactionId) is not { } hold) return Refused("unknown hold");
        lock (hold)
        {
            if ((string?)hold["status"] != "captured" || (string?)hold["captureOpId"] != opId)
            {
                if ((string?)hold["status"] != "held") return Refused("hold is " + (string?)hold["status"]);
                if (amountMinor > (long)hold["amountMinor"]!) return Refused("amount exceeds hold");
                hold["status"] = "captured";
                hold["capturedMinor"] = amountMinor;
                hold["captureOpId"] = opId;
            }
            return new JsonObject { ["captured"] = true, ["amountMinor"] = (long)hold["capturedMinor"]!, ["transactionId"] = (string?)hold["transactionId"] };
        }
    }

    /// <summary>Voids the hold <paramref name="transactionId"/>: null when voided, else why it is refused.</summary>
    internal string? Void(string? transactionId)
    {
        if (HoldOf(transactionId) is not { } hold) return "unknown hold";
        lock (hold)
        {
            if ((string?)hold["status"] == "captured") return "hold is captured";
            hold["status"] = "voided";
            return null;
        }
    }

    private JsonObject? HoldOf(string? transactionId) =>
        HoldsByOpId.Values.FirstOrDefault(h => (string?)h["transactionId"] == transactionId);

    private JsonObject Approval(long amountMinor, string currency) => new()
    {
        ["outcome"] = "approved",
        ["transactionId"] = "tx-" + Interlocked.Increment(ref _seq).ToString("D6", System.Globalization.CultureInfo.InvariantCulture),
        ["authCode"] = Random.Shared.Next(100000, 999999).ToString(System.Globalization.CultureInfo.InvariantCulture),
        ["cardBrand"] = "visa", ["last4"] = "4242", ["entryMode"] = "contactless",
        ["amountMinor"] = amountMinor, ["currency"] = currency,
    };
}

/// <summary>The scale: what lies on it, or nothing attached.</summary>
public sealed class Scale
{
    private volatile JsonObject? _reading;

    /// <summary>Puts <paramref name="grams"/> on the pan; an unsettled pan reads as not stable.</summary>
    public void Place(int grams, bool stable = true) => _reading = new JsonObject { ["grams"] = grams, ["stable"] = stable };

    /// <summary>Unplugs the scale.</summary>
    public void Detach() => _reading = null;

    internal JsonObject? Reading => _reading;
}

public static class PosDeviceEndpoints
{
    public static WebApplication MapPosDeviceEndpoints(this WebApplication app, Func<HttpRequest, bool> paired)
    {
        var devices = PosDevices.Of(app);
        var terminal = devices.Terminal;
        IResult NotPaired() => Results.Json(new JsonObject { ["error"] = "not paired" }, statusCode: 401);
        static IResult Bad(string error) => Results.Json(new JsonObject { ["error"] = error }, statusCode: 400);

        app.MapGet("/terminal/status", (HttpRequest req) => !paired(req) ? NotPaired() : Results.Json(new JsonObject
        {
            ["vendor"] = "garvora-stub", ["model"] = "T-1", ["terminalId"] = "term-1", ["connectivity"] = "lan", ["preauth"] = true,
        }));

        app.MapPost("/terminal/charge", async (HttpContext ctx) =>
        {
            if (!paired(ctx.Request)) return NotPaired();
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if ((string?)body?["opId"] is not { Length: > 0 } opId) return Bad("opId required");
            if (body["amountMinor"] is not JsonValue a || !a.TryGetValue(out long amount) || amount <= 0) return Bad("amountMinor must be positive");
            var charge = terminal.Take(opId, amount, (string?)body["currency"] ?? "");
            if (terminal.LosesAnswers) { ctx.Abort(); return Results.Empty; }
            return Results.Json(new JsonObject { ["ok"] = true, ["result"] = charge.DeepClone() });
        });

        app.MapPost("/terminal/reconcile", async (HttpContext ctx) =>
        {
            if (!paired(ctx.Request)) return NotPaired();
            if (terminal.LosesAnswers) { ctx.Abort(); return Results.Empty; }
            var body = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            if ((string?)body?["opId"] is not { Length: > 0 } opId) return Bad("opId required");
            var result = terminal.ByOpId.TryGetValue(opId, out var charge) || terminal.HoldsByOpId.TryGetValue(opId, out charge)
                ? new JsonObject { ["found"] = true, ["outcome"] = (string?)charge["outcome"], ["transactionId"] = (string?)charge["transactionId"] }
                : new JsonObject { ["found"] = false };
            return Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });
        });

        app.MapPost("/terminal/preauth", async (HttpRequest req) =>
        {
            if (!paired(req)) return NotPaired();
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            if ((string?)body?["opId"] is not { Length: > 0 } opId) return Bad("opId required");
            if (body["amountMinor"] is not JsonValue a || !a.TryGetValue(out long amount) || amount <= 0) return Bad("amountMinor must be positive");
            var hold = terminal.Hold(opId, amount, (string?)body["currency"] ?? "");
            lock (hold) return Results.Json(new JsonObject { ["ok"] = true, ["result"] = hold.DeepClone() });
        });

        app.MapPost("/terminal/capture", async (HttpRequest req) =>
        {
            if (!paired(req)) return NotPaired();
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            if ((string?)body?["opId"] is not { Length: > 0 } opId) return Bad("opId required");
            if (body["amountMinor"] is not JsonValue a || !a.TryGetValue(out long amount)) return Bad("amountMinor required");
            var result = terminal.Capture(opId, (string?)body["transactionId"], amount);
            return Results.Json(new JsonObject { ["ok"] = (bool)result["captured"]!, ["result"] = result });
        });

        app.MapPost("/terminal/void", async (HttpRequest req) =>
        {
            if (!paired(req)) return NotPaired();
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            return terminal.Void((string?)body?["transactionId"]) is { } refused
                ? Results.Json(new JsonObject { ["error"] = refused }, statusCode: 409)
                : Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapPost("/customer-display", async (HttpRequest req) =>
        {
            if (!paired(req)) return NotPaired();
            if (await JsonNode.ParseAsync(req.Body) is not JsonObject frame || frame["lines"] is not JsonArray) return Bad("lines required");
            devices.Frames.Enqueue(frame);
            return Results.Json(new JsonObject { ["ok"] = true });
        });

        app.MapGet("/scale/weight", (HttpRequest req) => !paired(req) ? NotPaired()
            : devices.Scale.Reading is { } reading ? Results.Json(reading.DeepClone())
            : Results.Json(new JsonObject { ["error"] = "no scale attached" }, statusCode: 404));

        app.MapGet("/api/devices", (HttpRequest req) =>
        {
            if (!paired(req)) return NotPaired();
            JsonNode Device(string role, string state) => new JsonObject { ["role"] = role, ["status"] = new JsonObject { ["state"] = state } };
            return Results.Json(new JsonObject
            {
                ["devices"] = new JsonArray(
                    Device("card_terminal", "connected"), Device("customer_display", "connected"),
                    Device("scale", devices.Scale.Reading is null ? "disconnected" : "connected")),
            });
        });

        return app;
    }
}
