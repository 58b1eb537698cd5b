using Garvora.Core;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// The v2 Transport on the wire (v:2). <c>payloadText</c> is the signed payload's RAW text, which
/// is carried as-is so the hash over it is preserved.
/// </summary>
public static class V2Wire
{
    public static string Encode(V2Transport t)
    {
        // Only non-empty chain members are written, so an empty string and an absent member decode
        // the same way.
        var chain = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (t.Station.Length > 0) chain["station"] = t.Station;
        if (t.Root.Length > 0) chain["root"] = t.Root;
        if (t.Child.Length > 0) chain["child"] = t.Child;
        var wire = new Dictionary<string, object?>(StringComparer.Ordinal)
        {
            ["v"] = 2L,
            ["cmd"] = t.Cmd,
            ["payloadText"] = t.PayloadText,
            ["chain"] = chain,
        };
        // delegationSig is omitted when empty; Decode reads its absence back as an empty string.
        if (t.DelegationSig.Length > 0) wire["delegationSig"] = t.DelegationSig;
        // JCS sorts keys, so the text starts with "chain" and ends with "v", the shape LooksLike
        // checks for.
        return Jcs.CanonicalString(wire);
    }

    /// <summary>
    /// A cheap prefix and suffix screen that relies on the canonical key order from Encode; it does
    /// not prove the text parses.
    /// </summary>
    public static bool LooksLike(string? s) =>
        s is not null && s.StartsWith("{\"chain\":", StringComparison.Ordinal) && s.EndsWith(",\"v\":2}", StringComparison.Ordinal);

    /// <summary>
    /// Tolerant of an ABSENT chain member. A present user-cert <c>'issuance'</c> member is recorded
    /// on the transport, and an absent <c>delegationSig</c> reads as EMPTY. NULL when the text is not
    /// a v2 wire.
    /// </summary>
    public static V2Transport? Decode(string? s)
    {
        var o = StrictJson.TryParseObject(s);
        // v must parse as an integer equal to 2; any other version or type returns null rather
        // than throwing.
        if (o is null || !o.TryGetValue("v", out var vo) || vo is not long v || v != 2L) return null;
        // payloadText is kept as raw text so hashing it still matches the payloadHash inside cmd.
        if (o.GetValueOrDefault("cmd") is not string cmd || o.GetValueOrDefault("payloadText") is not string payloadText) return null;
        if (o.GetValueOrDefault("chain") is not Dictionary<string, object?> chain) return null;
        return new V2Transport(
            cmd, payloadText, JsonFields.Str(chain, "station"), JsonFields.Str(chain, "root"),
            JsonFields.Str(chain, "child"), chain.ContainsKey("issuance"),
            o.GetValueOrDefault("delegationSig") as string ?? "", true);
    }

    /// <summary>The inline command's locationId (informational). NULL when the line cannot be read.</summary>
    public static string? LocationId(string? wire) => Field(wire, "locationId");

    /// <summary>The inline command's operationId. NULL when indeterminate.</summary>
    public static string? OperationId(string? wire) => Field(wire, "operationId");

    private static string? Field(string? wire, string name)
    {
        if (!LooksLike(wire)) return null;
        var t = Decode(wire);
        if (t is null) return null;
        try
        {
            // Reads the field from the JWS payload without verifying the signature, so the result
            // is informational only.
            var v = JsonFields.Str(JwsParser.PayloadOf(t.Cmd), name);
            // An empty field value is reported as null, the same as a missing one.
            return v is { Length: > 0 } ? v : null;
        }
        catch (AutonomyException) { return null; }
    }
}
