using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core;
using Garvora.Print;
using Garvora.Scan;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Stocktake;

namespace Garvora.Tsd.Stocktake;

// =============================================================================
//  Stocktake count — the pure machinery.
//
//  `BoxMath` is the inbound GTIN math. `StEvents` lifts the session into
//  neutral effect rows. Fetching, the outbox and the session are in the
//  integration; here only pure functions.
// =============================================================================

/// <summary>GTIN math of the inbound scanner.</summary>
public static class BoxMath
{
    /// <summary>GS1 check digit of a body (the digits BEFORE the check digit) — from the right
    /// alternating 3,1: <c>check = (10 − Σ·) % 10</c>.</summary>
    public static int GtinCheck(string body)
    {
        int sum = 0;
        for (int i = 0; i < body.Length; i++)
            sum += (body[body.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        // The outer % 10 maps a sum already divisible by 10 to 0 instead of 10; e.g. body
        // 400638133393 sums to 89, giving (10 - 9) % 10 = 1.
        return (10 - sum % 10) % 10;
    }

    /// <summary>A whole code is a GTIN: 8, 12, 13 or 14 digits and a valid check digit.</summary>
    public static bool ValidGtin(string code) =>
        code.Length is 8 or 12 or 13 or 14
        && code.All(char.IsAsciiDigit)
        && GtinCheck(code[..^1]) == code[^1] - '0';

    /// <summary>The GTIN-13 inside a GTIN-14: the indicator dropped and the check digit
    /// recomputed; null if the code is not a valid GTIN-14.</summary>
    public static string? InnerGtin13(string gtin14)
    {
        if (gtin14.Length != 14 || !ValidGtin(gtin14)) return null;
        string body = gtin14[1..^1];
        return body + GtinCheck(body);
    }

    /// <summary>
    /// Scanned code → content of a box. Dispatch: SSCC > content GTIN with a positive count >
    /// a valid GTIN (padded to 14 digits) > other.
    ///
    /// <paramref name="gtin"/> — GTIN digits read from a labelled field, if any;
    /// <paramref name="raw"/> — the code as scanned.
    /// </summary>
    public static BoxCode Classify(string raw, string kind, string? sscc, string? gtin, string? contentGtin, long? count)
    {
        if (kind == "sscc" && sscc is not null) return new BoxCode.Sscc(sscc);
        // A content GTIN with its count is the quantity of the box; a count <= 0 goes on
        // to its GTIN, no fake of 0.
        if (contentGtin is not null && count is > 0) return new BoxCode.Content(contentGtin, count.Value);

        string code = gtin ?? raw.Trim();
        // An empty code would pass All on its own, so the length check keeps blank input out of
        // the GTIN branches.
        if (!code.All(char.IsAsciiDigit) || code.Length == 0) return new BoxCode.Other(raw);
        if (code is { Length: 14 } && ValidGtin(code))
        {
            char ind = code[0];
            // Indicators 1 to 8 mark a packaging level of an inner item, so the check digit is
            // recomputed for the GTIN-13 body; indicator 0 or 9 keeps the 13 digits as they are,
            // and only 0 marks the code as the item's own.
            string? inner = ind is >= '1' and <= '8' ? InnerGtin13(code) : code[1..];
            return new BoxCode.Gtin(raw, code, inner, ind == '0');
        }
        if (code is { Length: 8 or 12 or 13 } && ValidGtin(code))
            return new BoxCode.Gtin(raw, code.PadLeft(14, '0'), code, true);
        return new BoxCode.Other(raw);
    }
}

/// <summary>A stocktake session as a sequence of effects.</summary>
public static class StEvents
{
    /// <summary>A line's EFFECT: the entered quantity for a line without codes, otherwise one per
    /// code that is not a duplicate, signed like the entered quantity; null without a quantity.</summary>
    private static double? Effective(JsonObject l)
    {
        if (TsdJson.Num(l, "qtyDelta") is not { } q) return null;
        int codes = TsdJson.Arr(l, "codes")?.Count ?? 0;
        int dups = TsdJson.Arr(l, "duplicateCodes")?.Count ?? 0;
        // A code-less line is a manual one: it counts the same quantity as entered.
        return codes == 0 ? q : (q < 0 ? -1.0 : 1.0) * (codes - dups);
    }

    /// <summary>A line op as its contribution; null for a malformed one and for an unknown code
    /// whose resolution discarded it.</summary>
    public static StEvent? Line(JsonObject l, bool pending, string? sub, IReadOnlyDictionary<string, string?>? resolved = null)
    {
        if (TsdJson.Str(l, "lineOpId") is not { } op || TsdJson.Str(l, "at") is not { } at) return null;
        string? code = TsdJson.Str(l, "unknownCode");
        string? pid = TsdJson.Str(l, "productId");
        // A resolved unknown-code line counts under its product; a discarded one counts nothing.
        if (pid is null && code is not null && resolved is not null && resolved.TryGetValue(code, out string? rp))
        {
            // A resolution entry with a null product means the code was discarded, so the line
            // contributes nothing.
            if (rp is null) return null;
            pid = rp;
        }
        if (Effective(l) is not { } delta) return null;
        // The unknown code is kept only while no product is known, so a resolved line no longer
        // reports as unknown.
        return new StEvent(op, pid, pid is null ? code : null, TsdJson.Str(l, "cell"), TsdJson.Str(l, "zone"),
            at, null, delta, null, TsdJson.Str(TsdJson.Obj(l, "by"), "sub") ?? sub, pending);
    }

    /// <summary>
    /// A count op as an absolute counted quantity; null unless the op id, product, quantity and
    /// time are all present.
    /// </summary>
    public static StEvent? Count(JsonObject c, bool pending, string? sub)
    {
        if (TsdJson.Str(c, "countOpId") is not { } op
            || TsdJson.Str(c, "productId") is not { } pid
            || TsdJson.Num(c, "countedQty") is not { } q
            || TsdJson.Str(c, "at") is not { } at) return null;
        return new StEvent(op, pid, null, TsdJson.Str(c, "cell"), TsdJson.Str(c, "zone"),
            at, q, null, TsdJson.Str(c, "baseRev"), TsdJson.Str(TsdJson.Obj(c, "by"), "sub") ?? sub, pending);
    }

    /// <summary>The session's unknown-code resolutions: code → the product it was resolved to, or
    /// null when it was discarded.</summary>
    public static IReadOnlyDictionary<string, string?> Resolutions(JsonObject session)
    {
        Dictionary<string, string?> r = new(StringComparer.Ordinal);
        foreach (JsonNode? n in TsdJson.Arr(session, "resolutions") ?? [])
            if (n is JsonObject o && TsdJson.Str(o, "unknownCode") is { } code)
                r[code] = TsdJson.Bool(o, "discarded") is true ? null : TsdJson.Str(o, "productId");
        return r;
    }

    /// <summary>All the effects of a session object: its lines, with the resolutions applied,
    /// and its counts — none of them pending.</summary>
    public static IReadOnlyList<StEvent> FromSession(JsonObject session)
    {
        IReadOnlyDictionary<string, string?> resolved = Resolutions(session);
        List<StEvent> effects = [];
        foreach (JsonNode? n in TsdJson.Arr(session, "lines") ?? [])
            if (n is JsonObject o && Line(o, false, null, resolved) is { } e) effects.Add(e);
        foreach (JsonNode? n in TsdJson.Arr(session, "counts") ?? [])
            if (n is JsonObject o && Count(o, false, null) is { } e) effects.Add(e);
        return effects;
    }

    /// <summary>The pending effects of a queued command (type + payload JSON).</summary>
    public static IReadOnlyList<StEvent> FromCommand(string type, string payloadJson, string? sub)
    {
        JsonObject? p = TsdJson.ParseObject(payloadJson);
        // A payload that does not parse to an object yields no effects rather than an error.
        if (p is null) return [];
        List<StEvent> effects = [];
        if (type is "tsd.line")
            foreach (JsonNode? n in TsdJson.Arr(p, "lines") ?? [])
                if (n is JsonObject o && Line(o, true, sub) is { } e) effects.Add(e);
        if (type is "tsd.count")
            foreach (JsonNode? n in TsdJson.Arr(p, "counts") ?? [])
                if (n is JsonObject o && Count(o, true, sub) is { } e) effects.Add(e);
        return effects;
    }
}

/// <summary>Typed-text lookup: every word must occur in the name, case-insensitive (е and ё alike),
/// beginning matches first, then alphabetical, capped.</summary>
public static class StocktakeSearch
{
    /// <summary>
    /// Every comparison goes through the same folding so the query and names match regardless of
    /// case or ё.
    /// </summary>
    private static string Norm(string s) => s.ToLowerInvariant().Replace('ё', 'е');

    /// <summary>Typed text looks like a name when it has at least two characters and a letter;
    /// digits alone are a code, never a name.</summary>
    public static bool LooksLikeName(string text) => text is not null && text.Trim().Length >= 2 && text.Any(char.IsLetter);

    /// <summary>By name: each word of <paramref name="query"/> must occur in the name,
    /// beginning matches first, then by name and id, capped.</summary>
    public static IReadOnlyList<T> ByName<T>(IEnumerable<T> items, string query, int limit, Func<T, string> name, Func<T, string> id)
    {
        string q = Norm(query.Trim());
        // Queries shorter than two characters after trimming return nothing, matching the
        // LooksLikeName threshold.
        if (q.Length < 2) return [];
        string[] words = q.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return items.Where(i => { string n = Norm(name(i)); return words.All(n.Contains); })
            .OrderBy(i => Norm(name(i)).StartsWith(q, StringComparison.Ordinal) ? 0 : 1)
            .ThenBy(name, StringComparer.Ordinal).ThenBy(id, StringComparer.Ordinal).Take(limit).ToList();
    }

    public static IReadOnlyList<StProduct> ByName(IEnumerable<StProduct> products, string query, int limit = 20) =>
        ByName(products, query, limit, p => p.Name, p => p.Id);
}
