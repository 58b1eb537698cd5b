/*
 * Builds the data for a remote approval request: order reference, scope, fingerprints of the
 * request and its content, and an optional cart snapshot. Wire normalizes a context and gets both
 * fingerprints from Of, which hashes canonical JSON text, so objects differing only in key order
 * hash alike.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Host;

public sealed record RemoteApprovalSnapshot(IReadOnlyList<RemoteApprovalSnapshotLine> Lines, double Total, string Currency)
{
    /// <summary>
    /// Caps output at 80 lines and names at 120 characters; currency is left out when blank.
    /// </summary>
    public JsonObject ToJson()
    {
        var a = new JsonArray();
        foreach (var l in Lines.Take(80))
        {
            a.Add(new JsonObject
            {
                ["name"] = l.Name.Length > 120 ? l.Name[..120] : l.Name,
                ["qty"] = l.Qty,
                ["total"] = l.Total,
            });
        }

        var root = new JsonObject
        {
            ["lines"] = a,
            ["total"] = Total,
        };
        if (!string.IsNullOrWhiteSpace(Currency))
            root["currency"] = Currency;
        return root;
    }
}

public sealed record RemoteApprovalContext(
    string? OrderId = null,
    string? OrderDomain = null,
    string? OrderNumber = null,
    long OrderRevision = 0,
    RemoteApprovalScope? Scope = null,
    JsonNode? Content = null,
    RemoteApprovalSnapshot? Snapshot = null);

public sealed record RemoteApprovalWire(
    string? OrderId,
    string? OrderDomain,
    string? OrderNumber,
    long OrderRevision,
    RemoteApprovalScope Scope,
    string ParamsHash,
    string ContentHash,
    RemoteApprovalSnapshot? Snapshot);

public static class RemoteApprovalFingerprint
{
    /// <summary>
    /// Sorts object keys ordinally and keeps array order. Number text such as 1e400 parses to
    /// infinity and is written as null.
    /// </summary>
    public static string CanonicalJson(JsonNode? v) =>
        v switch
        {
            JsonObject o =>
                "{" + string.Join(",", o.OrderBy(p => p.Key, StringComparer.Ordinal)
                    .Select(p => JsonSerializer.Serialize(p.Key) + ":" + CanonicalJson(p.Value))) + "}",
            JsonArray a => "[" + string.Join(",", a.Select(CanonicalJson)) + "]",
            JsonValue jv => jv.GetValueKind() switch
            {
                JsonValueKind.String => JsonSerializer.Serialize(jv.GetValue<string>()),
                JsonValueKind.Number =>
                    double.TryParse(jv.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                        && !double.IsFinite(n) ? "null" : jv.ToJsonString(),
                _ => jv.ToJsonString(),
            },
            _ => "null",
        };

    /// <summary>
    /// Keeps the first 40 of the 64 lowercase hex digits of the SHA-256 hash.
    /// </summary>
    public static string Of(JsonNode? v) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalJson(v)))).ToLowerInvariant()[..40];

    /// <summary>
    /// A null detail becomes "", so null and "" give the same hash.
    /// </summary>
    public static string Params(string kind, string? detail, RemoteApprovalScope scope) =>
        Of(new JsonObject { ["k"] = kind, ["d"] = detail ?? "", ["s"] = scope.ToJson() });

    /// <summary>
    /// Blank order fields become null. Revision is 0 without an order id, otherwise at least 0.
    /// Null content hashes the text null.
    /// </summary>
    public static RemoteApprovalWire Wire(string kind, string? detail, RemoteApprovalContext ctx)
    {
        var scope = ctx.Scope ?? new RemoteApprovalScope();
        var orderId = string.IsNullOrWhiteSpace(ctx.OrderId) ? null : ctx.OrderId;
        return new RemoteApprovalWire(
            orderId,
            string.IsNullOrWhiteSpace(ctx.OrderDomain) ? null : ctx.OrderDomain,
            string.IsNullOrWhiteSpace(ctx.OrderNumber) ? null : ctx.OrderNumber,
            orderId == null ? 0L : Math.Max(0L, ctx.OrderRevision),
            scope,
            Params(kind, detail, scope),
            Of(ctx.Content?.DeepClone()),
            ctx.Snapshot);
    }

    /// <summary>
    /// Non-finite gives 0. Otherwise clamps to 0–100 and rounds up to two decimals, then adds slack
    /// and caps at 100: 12.341 with slack 0.5 gives 12.35 + 0.5 = 12.85.
    /// </summary>
    public static double ApprovalPct(double p, double slack = 0d) =>
        double.IsFinite(p) ? Math.Min(100d, Math.Ceiling(Math.Clamp(p, 0d, 100d) * 100d) / 100d + slack) : 0d;
}
