using System.Text.Json.Nodes;

namespace Garvora.Business.Devices;

/// <summary>What the cloud recorded once the code was decided.</summary>
public sealed record DeviceCodeDecision(string As, string? LocationId, string? ApprovedAt, string? UsedAt, bool Revoked);

/// <summary>The approval card as the cloud describes it: who asked, which answers are offered, and what blocks them.</summary>
public sealed record DeviceCodeCard
{
    public required string State { get; init; }
    public required string UserCode { get; init; }
    public required DeviceCodeApp App { get; init; }
    public required string DeviceName { get; init; }
    public string? Ip { get; init; }
    public string? Country { get; init; }
    public string? CreatedAt { get; init; }
    public string? ExpiresAt { get; init; }
    public IReadOnlyList<string> As { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DeviceCodeLocation> Locations { get; init; } = Array.Empty<DeviceCodeLocation>();
    public bool SelfAllowed { get; init; } = true;
    public string? SelfBlockedReason { get; init; }
    public bool DeviceAllowed { get; init; } = true;
    public string? DeviceBlockedReason { get; init; }
    public DeviceCodeDecision? Decision { get; init; }

    /// <summary>
    /// Offered only says the cloud lists this answer; whether it can be used also depends on the
    /// allowed flag, see the rules class.
    /// </summary>
    public bool OffersSelf => As.Contains(DeviceApproval.AsSelf);
    public bool OffersDevice => As.Contains(DeviceApproval.AsDevice);
}

/// <summary>
/// The approval card a scanned device-linking code opens, and the answers to it: this device
/// (<c>self</c>), a location's till (<c>device</c>), or deny. The code is the auth here.
/// </summary>
public sealed class DeviceApproval(ConnectApi api)
{
    public const string AsSelf = "self", AsDevice = "device";

    /// <summary>Pre-scan lookup — who asked, which buttons are real.</summary>
    public async Task<DeviceCodeCard> LookupAsync(string userCode, CancellationToken ct = default)
        => ParseCard(await CallAsync("/auth/device-code/lookup", new JsonObject { ["userCode"] = userCode }, ct).ConfigureAwait(false));

    /// <summary>Approve — <paramref name="as"/> is <see cref="AsSelf"/> or <see cref="AsDevice"/>
    /// (which records the target location). Returns the decision as the cloud resolved it.</summary>
    public async Task<(string As, string? LocationId)> ApproveAsync(
        string userCode, string @as, string? locationId, CancellationToken ct = default)
    {
        var body = new JsonObject { ["userCode"] = userCode, ["as"] = @as };
        // The location goes out only for a till approval; a self approval never carries one, even
        // if the caller passed it.
        if (@as == AsDevice && !string.IsNullOrEmpty(locationId)) body["locationId"] = locationId;
        var o = await CallAsync("/auth/device-code/approve", body, ct).ConfigureAwait(false);
        // The result is what the cloud recorded, not what was asked, with the same fallback to
        // self as the card's decision.
        return (ConnectJson.S(o, "as") == AsDevice ? AsDevice : AsSelf, ConnectJson.S(o, "locationId"));
    }

    public Task DenyAsync(string userCode, CancellationToken ct = default)
        => CallAsync("/auth/device-code/deny", new JsonObject { ["userCode"] = userCode }, ct);

    /// <summary>“Sign that other account out.” Returns the card as the cloud re-reads it, carrying
    /// what the wire says is allowed now.</summary>
    public async Task<DeviceCodeCard> RevokeSessionAsync(string userCode, CancellationToken ct = default)
        => ParseCard(await CallAsync("/auth/device-code/revoke-session", new JsonObject { ["userCode"] = userCode }, ct).ConfigureAwait(false));

    private async Task<JsonObject> CallAsync(string path, JsonObject body, CancellationToken ct)
    {
        var r = await api.PostAsync(path, body, ct).ConfigureAwait(false);
        // Any non-OK reply throws, so callers only ever see a parsed body.
        if (!r.Ok) throw ConnectApi.Fail(r);
        return r.Body;
    }

    public static DeviceCodeCard ParseCard(JsonObject o)
    {
        // A missing or malformed app object reads as empty, so the card still parses with an empty
        // app id and platform.
        var app = o["app"] as JsonObject ?? new JsonObject();
        var appId = ConnectJson.S(app, "appId") ?? "";

        var allow = new List<string>();
        if (o["as"] is JsonArray arr)
            foreach (var n in arr)
            {
                var v = Business.Data.Wire.Str(n);
                // Only the two known answers are kept, each once, in the order the cloud sent
                // them, so an unknown or repeated entry never becomes a button.
                if (v is not null && (v == AsSelf || v == AsDevice) && !allow.Contains(v)) allow.Add(v);
            }

        // Locations without an id are dropped, since approving as a till needs an id to send; a
        // missing name falls back to the id.
        var locations = Business.Data.Wire.Objects(o["locations"])
            .Select(l => (id: ConnectJson.S(l, "id"), name: ConnectJson.S(l, "name")))
            .Where(l => !string.IsNullOrEmpty(l.id))
            .Select(l => new DeviceCodeLocation(l.id!, l.name ?? l.id!))
            .ToList();

        DeviceCodeDecision? decision = null;
        if (o["decision"] is JsonObject d)
            decision = new DeviceCodeDecision(
                ConnectJson.S(d, "as") == AsDevice ? AsDevice : AsSelf, ConnectJson.S(d, "locationId"),
                ConnectJson.S(d, "approvedAt"), ConnectJson.S(d, "usedAt"), Business.Data.Wire.BoolN(d, "revoked") == true);

        return new DeviceCodeCard
        {
            State = ConnectJson.S(o, "state") switch { "used" => "used", "approved" => "approved", _ => "pending" },
            UserCode = ConnectJson.S(o, "userCode") ?? "",
            App = new DeviceCodeApp(appId, ConnectJson.S(app, "name") ?? appId, ConnectJson.S(app, "platform") ?? "", ConnectJson.S(app, "appVersion")),
            DeviceName = ConnectJson.S(o, "deviceName") ?? "",
            Ip = ConnectJson.S(o, "ip"),
            Country = ConnectJson.S(o, "country"),
            CreatedAt = ConnectJson.S(o, "createdAt"),
            ExpiresAt = ConnectJson.S(o, "expiresAt"),
            As = allow,
            Locations = locations,
            SelfAllowed = Business.Data.Wire.BoolN(o, "selfAllowed") != false,
            SelfBlockedReason = ConnectJson.S(o, "selfBlockedReason"),
            DeviceAllowed = Business.Data.Wire.BoolN(o, "deviceAllowed") != false,
            DeviceBlockedReason = ConnectJson.S(o, "deviceBlockedReason"),
            Decision = decision,
        };
    }
}

/// <summary>
/// The rules the approval screens share, so they never drift — and so the rules are testable
/// without rendering either.
/// </summary>
public static class DeviceApprovalRules
{
    /// <summary>How often the standing page asks the cloud whether the other end has decided.</summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(6);

    /// <summary>How long a standing page watches before it stops asking and says so.</summary>
    public static readonly TimeSpan PollFor = TimeSpan.FromSeconds(150);

    /// <summary>Can the admin's own device be approved — the surface is offered and nothing blocks it.</summary>
    public static bool CanSelf(DeviceCodeCard c) => c.OffersSelf && c.SelfAllowed;

    /// <summary><c>device</c> is offered, nothing blocks it, and there's somewhere to aim it.</summary>
    public static bool CanDevice(DeviceCodeCard c) => c.OffersDevice && c.DeviceAllowed && c.Locations.Count > 0;

    /// <summary>The surface a dashboard should pre-select — the first offered one that can be approved.</summary>
    public static string? DefaultAs(DeviceCodeCard c)
        => c.As.FirstOrDefault(a => a == DeviceApproval.AsSelf ? CanSelf(c) : CanDevice(c));

    /// <summary>A location to aim <c>device</c> at without asking, when there is only one.</summary>
    public static string? DefaultLocation(DeviceCodeCard c) => c.Locations.Count == 1 ? c.Locations[0].Id : null;

    /// <summary>
    /// A standing page may be given the linking address itself — the code is the credential, so
    /// a link that was pasted whole is still usable.
    /// </summary>
    public static string? CodeFromInput(string? raw)
        => raw is null
            ? null
            : raw.Contains("://", StringComparison.Ordinal)
                ? Auth.Login.UserCode.FromUrl(raw)
                : Auth.Login.UserCode.Normalize(raw.Trim());
}
