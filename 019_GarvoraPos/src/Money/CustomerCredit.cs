/*
 * Builds an immutable customer credit record from a JSON object. The helpers return null for
 * absent or mistyped values, so only a missing state rejects the record.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

public sealed record CustomerCredit(
    string Phone,
    long BalanceMinor,
    string State,
    string Source,
    long? LimitMinor,
    long? AvailableMinor,
    string? ComputedAt)
{
    internal static long? Num(JsonNode? n)
    {
        if (n is not JsonValue v || !v.TryGetValue<double>(out var d) || !double.IsFinite(d)) return null;
        // NaN and infinity already returned null; ties round to even, so 12.5 gives 12 and 13.5
        // gives 14.
        return (long)Math.Round(d);
    }

    internal static string? Str(JsonNode? n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Other missing fields fall back to an empty phone, a zero balance and the source "none".
    /// </summary>
    public static CustomerCredit? Parse(JsonObject? o) =>
        o is null || (o["state"] as JsonValue)?.TryGetValue<string>(out var state) != true ? null
            : new CustomerCredit(Str(o["phone"]) ?? "", Num(o["balanceMinor"]) ?? 0, state!,
                Str(o["source"]) ?? "none", Num(o["limitMinor"]), Num(o["availableMinor"]),
                Str(o["computedAt"]));
}
