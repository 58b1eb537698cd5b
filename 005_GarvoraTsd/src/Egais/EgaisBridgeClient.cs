/*
 * Holds the saved bridge pairing and its JSON round trip, the outcomes a bridge call can end in,
 * and an adapter that serves grants from a delegate. FromJson rebuilds what ToJson writes,
 * rejecting entries without host, token or fingerprint.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;

public sealed record EgaisPairing(string Host, int Port, string Token, string Fingerprint,
    string? LocationId, long PairedAt, long VerifiedAt = 0)
{
    public const int DefaultPort = 9101;
    /// <summary>
    /// VerifiedAt defaults to 0, so any pairing without a positive stamp counts as not verified.
    /// </summary>
    public bool Verified => VerifiedAt > 0;

    public JsonObject ToJson()
    {
        var o = new JsonObject { ["host"] = Host, ["port"] = Port, ["token"] = Token, ["fingerprint"] = Fingerprint };
        if (LocationId is not null) o["locationId"] = LocationId;
        o["pairedAt"] = PairedAt;
        // A zero stamp is left out, and FromJson reads an absent stamp back as 0.
        if (VerifiedAt > 0) o["verifiedAt"] = VerifiedAt;
        return o;
    }

    public static EgaisPairing? FromJson(JsonObject? o)
    {
        if (o is null) return null;
        string host = EgaisRules.S(o, "host"), token = EgaisRules.S(o, "token"), fp = EgaisRules.S(o, "fingerprint");
        // If any of the three required values comes back empty, there is no usable pairing, so
        // null is returned.
        if (host.Length == 0 || token.Length == 0 || fp.Length == 0) return null;
        string loc = EgaisRules.S(o, "locationId");
        // An empty locationId becomes null, matching ToJson, which omits a null one.
        return new EgaisPairing(host, TsdJson.Int(o, "port") ?? DefaultPort, token, fp, loc.Length > 0 ? loc : null,
            TsdJson.Long(o, "pairedAt") ?? 0, TsdJson.Long(o, "verifiedAt") ?? 0);
    }
}

public abstract record EgaisCall
{
    public sealed record Unreachable(string Message) : EgaisCall;
    /// <summary>
    /// NotPaired carries no data, so one shared Instance can serve every use.
    /// </summary>
    public sealed record NotPaired : EgaisCall { public static readonly NotPaired Instance = new(); }
    public sealed record Refused(string Code, string Message) : EgaisCall;
    public sealed record NoDevice(string Message, bool OldBridge) : EgaisCall;
    public sealed record Failed(int Status, string Message) : EgaisCall;
    public sealed record Uncertain(string Message) : EgaisCall;
    public sealed record CertChanged(string Presented) : EgaisCall;
}

/// <summary>Успешный ответ моста с распарсенным телом.</summary>
public sealed record EgaisOk<T>(T Value) : EgaisCall;

public sealed class DelegateGrantSource(Func<bool, Task<string?>> fn) : IEgaisGrantSource
{
    /// <summary>
    /// The fresh flag is handed to the wrapped delegate unchanged.
    /// </summary>
    public Task<string?> GrantAsync(bool fresh) => fn(fresh);
}
