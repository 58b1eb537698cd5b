using System.Text.Json.Nodes;

namespace Garvora.Pos.Data;

/// <summary>
/// Запись диагонали экрана кассовой точки в снимке реестра: размер в дюймах и штампы
/// (время — ISO, UTC; источник <c>via</c>; кто — bySub/byName).
/// </summary>
public sealed record PosScreenDiagEntry(
    double In,
    string At,
    string Via,
    string? BySub = null,
    string? ByName = null)
{
    /// <summary>
    /// Any source other than pos, including a missing via, reads back as site.
    /// </summary>
    public bool FromPos => Via == PosScreenDiag.ViaPos;
}

/// <summary>
/// Политика диагонали экрана: гнёзда <see cref="Roles"/>, границы и шкала пресетов,
/// чтение и запись в снимке реестра.
/// </summary>
public static class PosScreenDiag
{
    public const string Cashier = "cashier";
    public const string Customer = "customer";
    public const string Free = "free";
    /// <summary>
    /// The bounds are inclusive and checked after rounding to 0.1.
    /// </summary>
    public const double MinIn = 5.0;
    public const double MaxIn = 100.0;
    public const string ViaSite = "site";
    public const string ViaPos = "pos";

    /// <summary>Известные гнёзда диагонали: кассир, покупатель, свободное.</summary>
    public static IReadOnlyList<string> Roles { get; } = new[] { Cashier, Customer, Free };

    /// <summary>Пресеты шкалы диагоналей.</summary>
    public static IReadOnlyList<double> Common { get; } = new double[] { 10.1, 12.1, 14, 15, 15.6, 17, 18.5, 21.5 };

    /// <summary>Нормирование диагонали: округление до 0.1 и границы [<see cref="MinIn"/>; <see cref="MaxIn"/>].</summary>
    public static double? Clean(double v) =>
        double.IsFinite(v) is false
            ? null
            : Math.Floor(v * 10 + 0.5) / 10 is var x && x >= MinIn && x <= MaxIn
                ? x
                : null;

    /// <summary>
    /// Парсинг пользовательского ввода: пробелы, запятая, хвосты «"»/«″»/«”»/in/inch/inches —
    /// регистронезависимо; дальше — инвариантный double и Clean.
    /// </summary>
    public static double? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // A decimal comma is accepted: "15,6" parses as 15.6.
        var t = text!.Trim().Replace(',', '.');

        // Longer suffixes go first. Removing "in" before "inches" would leave "ches" in "15
        // inches". Matches are removed anywhere in the text, not only at the end.
        foreach (var suffix in new[] { "″", "\"", "”", "inches", "inch", "in" })
        {
            t = t.Replace(suffix, "", StringComparison.OrdinalIgnoreCase);
        }

        // Inner spaces are dropped as well, so "15 . 6" still parses.
        t = string.Concat(t.Where(c => !char.IsWhiteSpace(c)));

        // NumberStyles.Float also admits an exponent, e.g. "1.5e1" becomes 15.
        return double.TryParse(
            t,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture,
            out var d)
            ? Clean(d)
            : null;
    }

    /// <summary>Подпись диагонали: с инвариантной точкой до одного знака (<c>0.#</c>).</summary>
    public static string Format(double inches) =>
        inches.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

    private static string? Str(JsonObject o, string key, int max)
    {
        // A non-string value counts as absent.
        if (o[key] is not JsonValue v || !v.TryGetValue(out string? s))
        {
            return null;
        }

        // Trimmed and then cut to max. A value that is empty after trimming becomes null.
        var t = s!.Trim();

        if (t.Length > max)
        {
            t = t.Substring(0, max);
        }

        return t.Length == 0 ? null : t;
    }

    /// <summary>
    /// Only JSON numbers are accepted. A quoted "15.6" is rejected.
    /// </summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number && v.TryGetValue(out double d)
            ? d
            : null;

    /// <summary>
    /// Чтение <c>screenDiag</c>: только валидные записи известных гнёзд (число в границах,
    /// разбираемое время <c>at</c>); пустое/отсутствующее — <c>null</c>.
    /// </summary>
    public static IReadOnlyDictionary<string, PosScreenDiagEntry>? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o)
        {
            return null;
        }

        var d = new Dictionary<string, PosScreenDiagEntry>(StringComparer.Ordinal);

        foreach (var r in Roles)
        {
            if (o[r] is JsonObject x)
            {
                // The stored size is cleaned again, so 15.64 reads as 15.6 and out-of-range
                // entries are dropped.
                var inches = Num(x["in"]) is double dd ? Clean(dd) : null;
                // The at value must parse as a date, and one without an offset is taken as UTC.
                // The original string is kept.
                string? at = x["at"] is JsonValue v && v.TryGetValue(out string? sAt) && DateTimeOffset.TryParse(sAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out _) ? sAt : null;

                if (inches is not null && at is not null)
                {
                    var via = x["via"] is JsonValue vv && vv.TryGetValue(out string? sVia) && sVia == ViaPos ? ViaPos : ViaSite;
                    d[r] = new PosScreenDiagEntry(inches.Value, at, via, Str(x, "bySub", 128), Str(x, "byName", 200));
                }
            }
        }

        // With no valid entry the result is null, not an empty map.
        return d.Count == 0 ? null : d;
    }

    private static JsonObject ToJson(PosScreenDiagEntry e)
    {
        var o = new JsonObject
        {
            ["in"] = e.In,
            ["at"] = e.At,
            ["via"] = e.Via
        };

        if (e.BySub is string s)
        {
            o["bySub"] = s;
        }

        if (e.ByName is string n)
        {
            o["byName"] = n;
        }

        return o;
    }

    private static JsonObject? Entry(JsonObject? doc, string id) =>
        (doc?["registers"] as JsonObject)?[id] as JsonObject;

    /// <summary>Диагональ точки из снимка реестра — через тот же <see cref="Sanitize"/>.</summary>
    public static PosScreenDiagEntry? Of(JsonObject? doc, string deviceId, string role = Cashier) =>
        Sanitize(Entry(doc, deviceId)?["screenDiag"]) is { } d && d.TryGetValue(role, out var e) ? e : null;

    /// <summary>
    /// Чистое изменение снимка: диагональ гнезда <paramref name="role"/> (null — сброс)
    /// и штампы источника (<paramref name="via"/>: site или pos) вшиваются в копию снимка.
    /// Без изменения или без записи устройства возвращается исходный снимок;
    /// вызывать внутри RMW <see cref="IPosRegistersStore.MutateAsync"/>.
    /// </summary>
    public static JsonObject Set(
        JsonObject doc,
        string deviceId,
        string role,
        double? inches,
        string now,
        string via = ViaPos,
        string? bySub = null,
        string? byName = null)
    {
        // An unknown role returns the same instance, which MutateAsync treats as no change.
        if (!Roles.Contains(role))
        {
            return doc;
        }

        var v = inches is null ? null : Clean(inches.Value);

        // An invalid size is ignored rather than treated as a reset.
        if (inches is not null && v is null)
        {
            return doc;
        }

        var reg = Entry(doc, deviceId);
        // Existing entries pass through Sanitize, so invalid ones are dropped on the next rewrite.
        var current = Sanitize(reg?["screenDiag"]) ?? new Dictionary<string, PosScreenDiagEntry>();

        // Only the size is compared. Setting the same size again keeps the old stamps, via and
        // author, and writes nothing.
        if (v is null ? !current.ContainsKey(role) : current.TryGetValue(role, out var e0) && e0.In == v)
        {
            return doc;
        }

        // Without a register entry for the device there is nothing to write into.
        if (reg is null)
        {
            return doc;
        }

        var next = new Dictionary<string, PosScreenDiagEntry>(current, StringComparer.Ordinal);

        if (v is null)
        {
            next.Remove(role);
        }
        else
        {
            next[role] = new PosScreenDiagEntry(
                v.Value,
                now,
                via == ViaSite ? ViaSite : ViaPos,
                Norm(bySub, 128),
                Norm(byName, 200));
        }

        // The input snapshot stays untouched. The new instance makes MutateAsync perform the
        // write.
        var n = doc.DeepClone().AsObject();
        var p = Entry(n, deviceId)!;

        // Removing the last entry drops the whole screenDiag key.
        if (next.Count == 0)
        {
            p.Remove("screenDiag");
        }
        else
        {
            var sd = new JsonObject();

            // Entries are written in Roles order, so the key order stays stable.
            foreach (var r in Roles)
            {
                if (next.TryGetValue(r, out var ent))
                {
                    sd[r] = ToJson(ent);
                }
            }

            p["screenDiag"] = sd;
        }

        return n;
    }

    /// <summary>
    /// Applies the same trim-and-cut rule as Str, but on input: "  Ann " becomes "Ann", and blank
    /// becomes null.
    /// </summary>
    internal static string? Norm(string? s, int max)
    {
        var t = s?.Trim();

        if (t is null || t.Length == 0)
        {
            return null;
        }

        return t.Length <= max ? t : t.Substring(0, max);
    }
}
