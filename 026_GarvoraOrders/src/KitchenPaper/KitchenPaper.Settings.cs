/*
 * Turns a merged JSON settings object into checked kitchen-ticket print settings, then plans how a
 * ticket document goes to a printer. FromEffective reads the JSON together with a provenance map,
 * which names the source of each field. It drops values of the wrong JSON kind or outside the
 * allowed sets. Its size and localized-word helpers supply values while tickets are built.
 * KitchenPrinterCaps reads a device reply to learn whether the chosen printer handles copies and
 * rotation natively, and Plan combines those caps with the copies and rotation the document asks
 * for.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

public sealed record KitchenPaperSettings
{
    public bool Enabled { get; init; } = true;
    public bool Configured { get; init; }
    public IReadOnlyList<string> Header { get; init; } = [];
    public IReadOnlyList<string> Footer { get; init; } = [];
    public string? FontSize { get; init; }
    public string? ItemsSize { get; init; }
    static readonly IReadOnlyDictionary<string, bool> NoBlocks = new Dictionary<string, bool>(StringComparer.Ordinal);
    public IReadOnlyDictionary<string, bool> Blocks { get; init; } = NoBlocks;
    public int Copies { get; init; } = 1;
    public bool Rotate { get; init; }

    /// <summary>
    /// Missing keys return the fallback, so a block not listed counts as on by default.
    /// </summary>
    public bool BlockOn(string id, bool fallback = true) => Blocks.TryGetValue(id, out var v) ? v : fallback;

    /// <summary>
    /// With base 1, "small" stays 1 and "xl" gives 3; with base 3, "xl" is capped at 4. A null or
    /// unknown FontSize keeps the base.
    /// </summary>
    public int HeadSize(int baseSize) => FontSize switch
    {
        "small" => baseSize >= 2 ? baseSize - 1 : 1,
        "large" => baseSize + 1,
        "xl" => Math.Min(4, baseSize + 2),
        _ => baseSize,
    };

    /// <summary>
    /// When ItemsSize is null, which FromEffective sets for anything except "large" or "xl", the
    /// pair is (2, 1).
    /// </summary>
    public (int Cols, int H) ItemSizes => ItemsSize switch
    {
        "xl" => (3, 2),
        "large" => (2, 2),
        _ => (2, 1),
    };

    /// <summary>
    /// FromEffective keeps otherStations only when its source is explicit, so an inherited value
    /// gives way to the station's own option.
    /// </summary>
    public bool OtherStationsOn(bool stationOption) => BlockOn("otherStations", stationOption);

    public static KitchenPaperSettings FromEffective(JsonObject? effective, IReadOnlyDictionary<string, string>? provenance = null)
    {
        if (effective is null) return None;
        var font = effective["font"] as JsonObject;
        var size = Str(font?["size"]);
        var items = Str(font?["items"]);
        var blocks = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Only JSON true and false values are kept; strings, numbers and nulls are skipped, so
        // those blocks fall back in BlockOn.
        if (effective["blocks"] is JsonObject bo)
            foreach (var (k, n) in bo)
                if (n is JsonValue v && v.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
                    && (k != "otherStations" || Explicit(provenance, "blocks.otherStations")))
                    blocks[k] = v.GetValueKind() == System.Text.Json.JsonValueKind.True;
        var copiesNum = Num(effective["copies"]);
        // The value is rounded away from zero, then clamped to 1..5: 2.5 becomes 3, 0 becomes 1
        // and 9 becomes 5. A missing, non-numeric or non-finite value gives 1.
        int copies = copiesNum is { } c && double.IsFinite(c) ? Math.Clamp((int)Math.Round(c, MidpointRounding.AwayFromZero), 1, 5) : 1;
        // Only exactly 90 turns rotation on; 180, "90" as a string, or a missing value leave it
        // off.
        var rotate = Num(effective["rotate"]) is { } r && r == 90;
        return new KitchenPaperSettings
        {
            Header = Lines(Str(effective["header"]) ?? ""),
            Footer = Lines(Str(effective["footer"]) ?? ""),
            FontSize = size is "small" or "large" or "xl" ? size : null,
            ItemsSize = items is "large" or "xl" ? items : null,
            Blocks = blocks,
            Copies = copies,
            Rotate = rotate,
            Enabled = !(effective["enabled"] is JsonValue ev && ev.GetValueKind() == System.Text.Json.JsonValueKind.False),
            Configured = provenance is not null && provenance.Values.Any(src => src is "point" or "workspace" or "device" or "oneTime"),
        };
    }

    /// <summary>
    /// Parses the raw JSON number text with the invariant culture, so the machine's locale cannot
    /// change the decimal separator.
    /// </summary>
    static double? Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    static bool Explicit(IReadOnlyDictionary<string, string>? provenance, string field)
        => provenance is not null && provenance.TryGetValue(field, out var source)
            && source is "point" or "workspace" or "device" or "oneTime";

    /// <summary>
    /// Sizes of 1 or less are stored as null.
    /// </summary>
    internal static KitchenPrintLine WithSize(KitchenPrintLine line, int size) => line with { Size = size > 1 ? size : null };

    internal static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// An empty string yields no lines. Splitting is on '\n' only, so any '\r' stays at the end of
    /// each line.
    /// </summary>
    internal static IReadOnlyList<string> Lines(string s) => s.Length > 0 ? s.Split('\n') : [];

    static readonly IReadOnlyDictionary<string, string> GuestsWord = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["en"] = "Guests: {n}",
        ["ru"] = "Гостей: {n}",
        ["ka"] = "სტუმრები: {n}",
    };

    /// <summary>
    /// Tries the exact key first, then the lowercased part before '-' or '_': "ru-RU" gives "ru",
    /// and "fr" gives "en". The result is always a key present in GuestsWord, so the indexer there
    /// cannot fail.
    /// </summary>
    static string LangOf(string? locale, IReadOnlyDictionary<string, string> dict)
    {
        var raw = (string.IsNullOrEmpty(locale) ? "en" : locale).Trim();
        if (dict.ContainsKey(raw)) return raw;
        var lang = raw.Split('-', '_')[0].ToLowerInvariant();
        return dict.ContainsKey(lang) ? lang : "en";
    }

    /// <summary>
    /// A non-blank label wins, then a non-blank localized word, and "RUSH" is the last resort.
    /// </summary>
    public static string RushWord(string? label, string? locale)
    {
        var t = (label ?? "").Trim();
        if (t.Length > 0) return t;
        if (KitchenRushWords.ByLang.TryGetValue(LangOf(locale, KitchenRushWords.ByLang), out var w)
            && w.Trim().Length > 0)
            return w.Trim();
        return "RUSH";
    }

    public static string GuestsText(string? label, string? locale, int n)
    {
        var t = (label ?? "").Trim();
        var tmpl = t.Length > 0 ? t : GuestsWord[LangOf(locale, GuestsWord)];
        var num = n.ToString(CultureInfo.InvariantCulture);
        // Only the first "{n}" is replaced; without one, the count is appended, so label "Covers"
        // with 4 gives "Covers 4".
        return tmpl.Contains("{n}", StringComparison.Ordinal) ? KitchenTicket.ReplaceFirst(tmpl, "{n}", num) : tmpl + " " + num;
    }

    public static readonly KitchenPaperSettings None = new();
}

public sealed record KitchenPrinterCaps(bool Copies = false, bool Rotate = false)
{
    /// <summary>
    /// Accepts a bare array or an object with a "devices" array. It matches by id when one is given
    /// and by role otherwise. It returns null when there is no list, no match or no "print" object,
    /// and flags that are not exactly true read as false.
    /// </summary>
    public static KitchenPrinterCaps? FromDevices(JsonNode? reply, string? deviceId, string role = "kitchen_printer")
    {
        var arr = reply as JsonArray ?? (reply as JsonObject)?["devices"] as JsonArray;
        if (arr is null) return null;
        var dev = arr.OfType<JsonObject>().FirstOrDefault(d =>
            !string.IsNullOrEmpty(deviceId) ? Str(d["id"]) == deviceId : Str(d["role"]) == role);
        if (dev?["print"] is not JsonObject p) return null;
        return new KitchenPrinterCaps(Bool(p["copies"]), Bool(p["rotate"]));
    }

    internal static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;
    internal static bool Bool(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.True;
}

public sealed record KitchenPrintJobs(KitchenDocument Doc, int Repeat, bool RotateSkipped)
{
    public static bool NeedsCaps(KitchenDocument doc) => doc.Copies > 1 || doc.Rotate;

    /// <summary>
    /// Example: Copies 3 with rotation, caps {Copies true, Rotate false}: one document with Copies
    /// 3 and no rotation, Repeat 1, RotateSkipped true. With null caps, the document keeps Copies 1
    /// and Repeat becomes 3.
    /// </summary>
    public static KitchenPrintJobs Plan(KitchenDocument doc, KitchenPrinterCaps? caps)
    {
        int n = Math.Clamp(doc.Copies, 1, 5);
        bool rotate = doc.Rotate;
        var one = doc with { Copies = 1, Rotate = false };
        int repeat = 1;
        bool skipped = false;
        if (rotate)
        {
            if (caps?.Rotate == true) one = one with { Rotate = true };
            else skipped = true;
        }
        if (n > 1)
        {
            if (caps?.Copies == true) one = one with { Copies = n };
            else repeat = n;
        }
        return new KitchenPrintJobs(one, repeat, skipped);
    }

    /// <summary>
    /// For n = 1 the id is unchanged; for n = 2 it becomes "opId#2".
    /// </summary>
    public static string CopyOpId(string opId, int n) => n > 1 ? $"{opId}#{n}" : opId;
}

public sealed record KitchenPrintTarget(string Role = "kitchen_printer", string? DeviceId = null, string? BackupDeviceId = null)
{
    /// <summary>
    /// Empty device ids become null.
    /// </summary>
    public static KitchenPrintTarget For(KitchenStationPrinter cfg)
        => new("kitchen_printer", cfg.DeviceId.Length > 0 ? cfg.DeviceId : null,
            cfg.BackupDeviceId.Length > 0 ? cfg.BackupDeviceId : null);
}
