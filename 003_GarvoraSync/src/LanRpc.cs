namespace Garvora.Sync;

using System.Text.Json;
using System.Text.Json.Nodes;
using Autonomy;

/// <summary>
/// Classifies followed envelopes against the native RPC bridge routes: receipts record and refund
/// ride the bridge, shift open/close and cash movements stay on local hold.
/// </summary>
public static class LanNativeRpc
{
    public const string BridgeReceipts = "rpc:receipts.record";
    public const string BridgeLocalHold = "local-hold";

    public sealed record Route(string BridgeRoute, string Target, IReadOnlySet<string> Types);

    /// <summary>Renders a verdict as its stable lowercase wire word.</summary>
    public static string Wire(this Verdict v) => v switch
    {
        Verdict.Bridge => "bridge",
        Verdict.AuthorOnly => "author_only",
        Verdict.Mismatch => "mismatch",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

private static IReadOnlySet<string> Set(params string[] types)
        => new HashSet<string>(types, StringComparer.Ordinal);

/// <summary>
/// Routes are keyed by ordinal string, so the route string must match RpcCommands.RouteOf output
/// exactly, case included. Only receipts routes target the native bridge; cash-shift routes stay on
/// local hold with an empty target.
/// </summary>
public static readonly IReadOnlyDictionary<string, Route> Routes = new Dictionary<string, Route>(StringComparer.Ordinal)
    {
        [RpcCommands.RouteOf("receipts", "record")] = new(BridgeReceipts,   "receipts", Set("order.payment.add")),
        [RpcCommands.RouteOf("receipts", "refund")] = new(BridgeReceipts,   "receipts", Set("order.refund.add")),
        [RpcCommands.RouteOf("cash-shift", "open")]     = new(BridgeLocalHold, "", Set("shift.open")),
        [RpcCommands.RouteOf("cash-shift", "close")]    = new(BridgeLocalHold, "", Set("shift.close")),
        [RpcCommands.RouteOf("cash-shift", "movement")] = new(BridgeLocalHold, "", Set("cash.in", "cash.out")),
    };

    /// <summary>True iff <paramref name="route"/> is a native bridge route (prefixed "rpc:").</summary>
    public static bool IsNative(string route) => route.StartsWith("rpc:", StringComparison.Ordinal);

    public enum Verdict { Bridge, AuthorOnly, Mismatch }

    /// <summary>Classify one followed envelope by its route, its type and whether it has the V2 shape.</summary>
    public static Verdict Classify(string route, string type, bool v2)
    {
        // Both an unknown route and a non-V2 envelope give AuthorOnly, so the type is only checked
        // once the route is known and the shape is V2. An unknown type on a known route is
        // Mismatch, never Bridge.
        if (!Routes.TryGetValue(route, out var expected) || !v2) return Verdict.AuthorOnly;
        if (!expected.Types.Contains(type)) return Verdict.Mismatch;
        return Verdict.Bridge;
    }

    /// <summary><see cref="Classify"/> of a parsed entry (its wire RPC fields + the V2 shape test).</summary>
    public static Verdict Classify(LanEntry e) => Classify(e.Route, e.Type, V2Wire.LooksLike(e.EnvelopeJson));

    /// <summary>True iff <paramref name="e"/>'s route maps to a native bridge route and its classification is <see cref="Verdict.Bridge"/>.</summary>
    public static bool CarriedByBridge(LanEntry e) => Routes.TryGetValue(e.Route, out var r) && IsNative(r.BridgeRoute) && Classify(e) == Verdict.Bridge;

    /// <summary>
    /// True iff the SHA-256 digests of the two strings' UTF-8 bytes match.
    /// </summary>
    public static bool SameBytes(string a, string b) => LanCrypto.Sha256(LanCrypto.Utf8(a)).SequenceEqual(LanCrypto.Sha256(LanCrypto.Utf8(b)));
}

/// <summary>A node's identity as gossiped on the LAN: its id, surface, tier, start time, leader claim, log id,
/// grant proof, advertised capability labels, side flag, presented delegation <paramref name="Chain"/> and
/// presented node certificate <paramref name="Cert"/>.</summary>
public sealed record LanIdent(string NodeId, string Surface, int Tier, long SinceMs, bool Leader,
    string? LogId, string? Grant, IReadOnlyList<string>? Caps = null, bool Side = false,
    LanChain? Chain = null, LanPeerCert? Cert = null)
{
    /// <summary>True iff <paramref name="cap"/> is among this node's advertised capability labels (absent label list advertises nothing).</summary>
    public bool HasCap(string cap) => Caps?.Contains(cap) == true;

/// <summary>
/// Cert is left out of equality, so two idents that differ only in the presented certificate
/// compare equal. Caps compare in order, and a null list equals an empty one.
/// </summary>
public bool Equals(LanIdent? other) => other is not null && NodeId == other.NodeId &&
        Surface == other.Surface && Tier == other.Tier && SinceMs == other.SinceMs && Leader == other.Leader &&
        LogId == other.LogId && Grant == other.Grant && Side == other.Side && Chain == other.Chain &&
        (Caps ?? Array.Empty<string>()).SequenceEqual(other.Caps ?? Array.Empty<string>());
    /// <summary>
    /// The hash covers only scalar fields and leaves out Caps, Chain and Cert. Equal idents still
    /// hash the same, since every field hashed here is also compared in Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(NodeId, Surface, Tier, SinceMs, Leader, LogId, Grant, Side);

public JsonObject ToJson()
{
        var o = new JsonObject
        {
        ["t"] = "ident", ["node"] = NodeId, ["surface"] = Surface,
            ["tier"] = Tier, ["since"] = SinceMs, ["leader"] = Leader,
        };
    if (LogId is not null) o["logId"] = LogId;
    if (Grant is not null) o["grant"] = Grant;
    if (Chain is not null) o["chain"] = Chain.ToJson();
    // An empty caps list is omitted from the wire. FromJson then reads it back as empty, which
    // HasCap treats the same as null.
    if (Caps is { Count: > 0 })
    {
        var caps = new JsonArray();
        foreach (var cap in Caps) caps.Add(cap);
        o["caps"] = caps;
    }
    if (Side) o["side"] = true;   // omitted when false
    return o;
}

public static LanIdent? FromJson(JsonObject o)
{
    // Only a message tagged "ident" with a string "node" field is accepted; anything else yields
    // null instead of throwing.
    if (JsonText.Str(o, "t") != "ident" || JsonText.Str(o, "node") is not { } id) return null;
    var caps = new List<string>();
    // At most the first 16 array items are read, and non-string items are dropped silently. For
    // example, ["a", 3, "b"] becomes ["a", "b"].
    if (o["caps"] is JsonArray a)
        foreach (var n in a.Take(16))
            if (n is JsonValue v && v.GetValueKind() == JsonValueKind.String) caps.Add(v.GetValue<string>());
        // Missing fields fall back to "", 0, false or null. The certificate is never read back, so
        // a round trip through ToJson and FromJson always gives a null Cert.
        return new LanIdent(id, JsonText.Str(o, "surface") ?? "",
        LanJson.LanInt(o, "tier") ?? 0, LanJson.LanLong(o, "since") ?? 0L, LanJson.LanBool(o, "leader") ?? false,
            JsonText.Str(o, "logId"),
            JsonText.Str(o, "grant"),
        caps, LanJson.LanBool(o, "side") ?? false, LanChain.FromJson(o["chain"] as JsonObject));
        }
}

public interface ILanIdentity
{
    string OwnerId { get; }

    /// <summary>This node's grant proof.</summary>
    string? Grant();

    /// <summary>Check a presented identity's grant; null accepted, reason otherwise.</summary>
    string? Check(LanIdent peer);

    /// <summary>True iff the peer's proof is a bridge authority. Unproven ⇒ false.</summary>
    bool IsBridge(LanIdent peer) => false;

    /// <summary>The verified grant claims a peer presented; null when it presented none.</summary>
    OfflineGrant.Claims? ClaimsOf(LanIdent peer) => null;

    /// <summary>This node's own grant claims; null when it holds none.</summary>
    OfflineGrant.Claims? MyClaims() => null;

    /// <summary>This node's presented delegation chain; null ⇒ flat grant proof.</summary>
    LanChain? Chain() => null;

    /// <summary>Admit one peer by its grant check: full admission when accepted, rejected with the reason otherwise.</summary>
    LanAdmission Admit(LanIdent peer)
    {
        var why = Check(peer);
        // A null Check result means the peer is admitted in full. Any non-null string is kept as
        // the rejection reason.
        return why is null ? LanAdmission.Full : new LanAdmission.Rejected(why);
    }
}
