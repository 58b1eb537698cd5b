using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Print.Label;

namespace Garvora.Pos.Service.LabelPrint;

/// <summary>
/// Pure label-settings logic. Sanitize backs up every read;
/// ChangedSincePrint is the printed-price highlight;
/// ChooseKind/ChooseSize are the chooser setters. Also hosts the settings
/// document record and the per-owner path, kept out of the store so this
/// logic tests without I/O.
/// </summary>
public sealed record PosLabelSettingsDoc(
    PosLabelSettings Settings,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> Printed,
    bool Exists);

public static class PosLabelSettingsRules
{
    // Cap per scope on the printed-baseline map, trimmed oldest-first.
    public const int PrintedMaxPerScope = 20000;

    /// <summary>
    /// Per-owner store path.
    /// </summary>
    public static string Path(string owner)
        => $"users/{owner}/inventory-label-settings.json";

    /// <summary>Printed prices are tracked per location; an empty location
    /// maps to "_".</summary>
    public static string ScopeKey(string locationId)
        => string.IsNullOrEmpty(locationId) ? "_" : locationId;

    /// <summary>
    /// The starter a "Price tag" button applies: the first price-tag preset
    /// with the price-tag template fields, unit price and cut lines switched on.
    /// </summary>
    public static PosLabelSettings PriceTagStarter()
    {
        // Requires at least one price-tag preset; indexing an empty list throws.
        LabelSizePreset size = PosLabelPresets.PriceTag[0];
        return PosLabelSettings.Default with
        {
            Template = LabelTemplate.Price,
            Fields = PosLabelPresets.TemplateFields(LabelTemplate.Price),
            SizePreset = size.Id,
            WidthMm = size.W,
            HeightMm = size.H,
            Cols = size.Cols,
            Rows = size.Rows,
            MarginMm = size.MarginMm ?? 5,
            GutterMm = size.GutterMm ?? 0,
            PriceTag = PriceTagStyle.Default with { UnitPrice = true, CutLines = true },
        };
    }

    // ---- sanitize ----------------------------------------------------------

    private static double Num(JsonNode? v, double dflt, double min, double max)
    {
        double? d = Number(v);
        // Both the stored value and the default pass through the clamp. For example, a widthMm of
        // 500 becomes 210. If min were above max, max would win.
        return Math.Min(max, Math.Max(min, d ?? dflt));
    }

    // A finite JSON number only, anything else is null. TryGetValue is tried
    // per numeric type so an out-of-range value is skipped instead of
    // throwing; a non-finite result is rejected. internal = unit-testable.
    internal static double? Number(JsonNode? node)
    {
        // Only a JSON number is accepted; a numeric string such as "12" yields null and the
        // caller's default.
        if (node is not JsonValue jv || jv.GetValueKind() != System.Text.Json.JsonValueKind.Number)
            return null;
        double d;
        // The chain of types also covers nodes built in code from other numeric types, not only
        // parsed text.
        if (jv.TryGetValue(out double asDouble)) d = asDouble;
        else if (jv.TryGetValue(out int asInt)) d = asInt;
        else if (jv.TryGetValue(out long asLong)) d = asLong;
        else if (jv.TryGetValue(out decimal asDec)) d = (double)asDec;
        else if (jv.TryGetValue(out float asFloat)) d = asFloat;
        else return null;
        return double.IsFinite(d) ? d : (double?)null;
    }

    /// <summary>
    /// Only JSON true or false count; "true" as a string or 1 falls back to the default.
    /// </summary>
    private static bool Bool(JsonNode? v, bool dflt)
        => v is JsonValue jv
           && jv.GetValueKind() is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False
            ? jv.GetValue<bool>()
            : dflt;

    private static string? Str(JsonNode? v)
        => v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.String
            ? jv.GetValue<string>()
            : null;

    // A string cut to max characters; anything else becomes empty.
    private static string Text(JsonNode? v, int max)
    {
        string? s = Str(v);
        if (s is null) return "";
        // Length and the cut both count UTF-16 code units.
        return s.Length <= max ? s : s[..max];
    }

    public static PosLabelSettings Sanitize(JsonNode? raw)
    {
        // A null, array or scalar document is read as an empty object, so every setting takes its
        // default.
        var o = raw as JsonObject ?? new JsonObject();
        var src = o["fields"] as JsonObject ?? new JsonObject();
        PosLabelSettings dflt = PosLabelSettings.Default;
        LabelFields df = dflt.Fields;
        // Counts are clamped as doubles and then cast, so a fractional value truncates: 3.9
        // columns becomes 3, still within range.
        var s = new PosLabelSettings
        {
            Template = LabelWire.TemplateFromWire(Str(o["template"])) ?? dflt.Template,
            Output = Str(o["output"]) switch
            {
                "thermal" => LabelOutput.Thermal,
                "sheet" => LabelOutput.Sheet,
                _ => dflt.Output,
            },
            SizePreset = Str(o["sizePreset"]) ?? dflt.SizePreset,
            WidthMm = Num(o["widthMm"], dflt.WidthMm, 10, 210),
            HeightMm = Num(o["heightMm"], dflt.HeightMm, 10, 297),
            // Only A4 and Letter page sizes are accepted.
            PageSize = Str(o["pageSize"]) is "A4" or "Letter" ? Str(o["pageSize"])! : dflt.PageSize,
            Cols = (int)Num(o["cols"], dflt.Cols, 1, 12),
            Rows = (int)Num(o["rows"], dflt.Rows, 1, 20),
            MarginMm = Num(o["marginMm"], dflt.MarginMm, 0, 30),
            GutterMm = Num(o["gutterMm"], dflt.GutterMm, 0, 20),
            Fields = new LabelFields
            {
                Name = Bool(src["name"], df.Name),
                Barcode = Bool(src["barcode"], df.Barcode),
                BarcodeText = Bool(src["barcodeText"], df.BarcodeText),
                Price = Bool(src["price"], df.Price),
                Unit = Bool(src["unit"], df.Unit),
                Category = Bool(src["category"], df.Category),
                Storage = Bool(src["storage"], df.Storage),
                Expiry = Bool(src["expiry"], df.Expiry),
                PackedDate = Bool(src["packedDate"], df.PackedDate),
                Supplier = Bool(src["supplier"], df.Supplier),
                Qr = Bool(src["qr"], df.Qr),
            },
            Symbology = Str(o["symbology"]) is { } sym and ("auto" or "code128" or "ean13" or "ean8" or "upca" or "qr")
                ? LabelWire.SymbologyFromWire(sym)
                : dflt.Symbology,
            AutoInternalBarcode = Bool(o["autoInternalBarcode"], dflt.AutoInternalBarcode),
            FontScale = Num(o["fontScale"], dflt.FontScale, 0.7, 1.5),
            Copies = (int)Num(o["copies"], dflt.Copies, 1, 99),
            PriceTag = SanitizeStyle(o["priceTag"]),
        };
        return s;
    }

    public static PriceTagStyle SanitizeStyle(JsonNode? raw)
    {
        var o = raw as JsonObject ?? new JsonObject();
        PriceTagStyle dflt = PriceTagStyle.Default;
        // Missing or non-string texts become empty, not the default style's text. Over-long ones
        // are cut to 40 and 60 characters.
        return new PriceTagStyle(
            Promo: Bool(o["promo"], dflt.Promo),
            PromoText: Text(o["promoText"], 40),
            UnitPrice: Bool(o["unitPrice"], dflt.UnitPrice),
            StoreName: Text(o["storeName"], 60),
            CutLines: Bool(o["cutLines"], dflt.CutLines));
    }

    /// <summary>
    /// Keys and wire names here must match those Sanitize reads; a setting added to one must be
    /// added to the other.
    /// </summary>
    public static JsonObject ToJson(PosLabelSettings s)
        => new()
        {
            ["template"] = LabelWire.Wire(s.Template),
            ["output"] = s.Output == LabelOutput.Thermal ? "thermal" : "sheet",
            ["sizePreset"] = s.SizePreset,
            ["widthMm"] = s.WidthMm,
            ["heightMm"] = s.HeightMm,
            ["pageSize"] = s.PageSize,
            ["cols"] = s.Cols,
            ["rows"] = s.Rows,
            ["marginMm"] = s.MarginMm,
            ["gutterMm"] = s.GutterMm,
            ["fields"] = new JsonObject
            {
                ["name"] = s.Fields.Name,
                ["barcode"] = s.Fields.Barcode,
                ["barcodeText"] = s.Fields.BarcodeText,
                ["price"] = s.Fields.Price,
                ["unit"] = s.Fields.Unit,
                ["category"] = s.Fields.Category,
                ["storage"] = s.Fields.Storage,
                ["expiry"] = s.Fields.Expiry,
                ["packedDate"] = s.Fields.PackedDate,
                ["supplier"] = s.Fields.Supplier,
                ["qr"] = s.Fields.Qr,
            },
            ["symbology"] = LabelWire.Wire(s.Symbology),
            ["autoInternalBarcode"] = s.AutoInternalBarcode,
            ["fontScale"] = s.FontScale,
            ["copies"] = s.Copies,
            ["priceTag"] = new JsonObject
            {
                ["promo"] = s.PriceTag.Promo,
                ["promoText"] = s.PriceTag.PromoText,
                ["unitPrice"] = s.PriceTag.UnitPrice,
                ["storeName"] = s.PriceTag.StoreName,
                ["cutLines"] = s.PriceTag.CutLines,
            },
        };

    /// <summary>
    /// Per scope → { barcode: last-printed price }. Non-object scopes and
    /// non-numeric prices are dropped; each scope keeps at most
    /// PrintedMaxPerScope entries in JSON order.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> SanitizePrinted(JsonNode? raw)
    {
        // Scopes and barcodes compare ordinally, so keys differing only in case are kept apart.
        var result = new Dictionary<string, IReadOnlyDictionary<string, double>>(StringComparer.Ordinal);
        if (raw is not JsonObject o) return result;
        foreach (var (scope, node) in o)
        {
            // A scope whose value is not an object is dropped entirely.
            if (node is not JsonObject map) continue;
            var entries = new Dictionary<string, double>(StringComparer.Ordinal);
            foreach (var (barcode, v) in map)
            {
                double? d = Number(v);
                if (d is null) continue;
                entries[barcode] = d.Value;
                // Stops once the cap is reached, so on load the first PrintedMaxPerScope valid
                // entries in JSON order are kept. MarkPrinted keeps the last ones instead.
                if (entries.Count >= PrintedMaxPerScope) break;
            }
            result[scope] = entries;
        }
        return result;
    }

    /// <summary>
    /// This scope's baseline folded with observed (barcode,price) pairs,
    /// last write wins, per-scope FIFO capped. Pure: the returned
    /// dictionary is a fresh structure, safe to cache / serialize.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> MarkPrinted(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed,
        string scope,
        IReadOnlyDictionary<string, double> prices)
    {
        var entries = new List<KeyValuePair<string, double>>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        if (printed.TryGetValue(scope, out IReadOnlyDictionary<string, double>? prev))
            foreach (KeyValuePair<string, double> kv in prev)
            {
                index[kv.Key] = entries.Count;
                entries.Add(kv);
            }
        foreach (KeyValuePair<string, double> kv in prices)
        {
            // A barcode already in the baseline is updated in its existing slot. Re-printing it
            // does not move it toward the newest end, so its place in the trim order is unchanged.
            if (index.TryGetValue(kv.Key, out int i)) entries[i] = kv;
            else
            {
                index[kv.Key] = entries.Count;
                entries.Add(kv);
            }
        }
        if (entries.Count > PrintedMaxPerScope)
            entries = entries.Skip(entries.Count - PrintedMaxPerScope).ToList();
        // The outer dictionary is new, but other scopes' inner maps are the same instances passed
        // in. Only this scope's map is rebuilt.
        var next = new Dictionary<string, IReadOnlyDictionary<string, double>>(
            printed,
            StringComparer.Ordinal)
        {
            [scope] = entries.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal),
        };
        return next;
    }

    public static JsonObject PrintedJson(IReadOnlyDictionary<string, IReadOnlyDictionary<string, double>> printed)
    {
        var o = new JsonObject();
        foreach ((string scope, IReadOnlyDictionary<string, double> map) in printed)
        {
            var m = new JsonObject();
            foreach ((string barcode, double price) in map) m[barcode] = price;
            o[scope] = m;
        }
        return o;
    }

    /// <summary>
    /// Comparing whole cents hides floating-point noise. For example, 4.999 and 5.0 both become 500
    /// and count as unchanged.
    /// </summary>
    private static long Cents(double v) => (long)Math.Round(v * 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Barcodes whose current price differs from the recorded print price,
    /// compared in cents. A barcode with no recorded entry counts as changed;
    /// missing or non-finite current prices are skipped.
    /// </summary>
    public static IReadOnlySet<string> ChangedSincePrint(
        IEnumerable<KeyValuePair<string, double?>> current,
        IReadOnlyDictionary<string, double>? printed)
    {
        var changed = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (barcode, price) in current)
        {
            // An absent or non-finite current price is neither flagged nor treated as a change.
            if (price is not { } p || !double.IsFinite(p)) continue;
            // With no baseline for the scope, every priced barcode is flagged.
            if (printed is null || !printed.TryGetValue(barcode, out double was)
                || Cents(was) != Cents(p))
                changed.Add(barcode);
        }
        return changed;
    }

    // ---- chooser setters + capacity ----------------------------------------

    /// <summary>Capacity math for the N/A disable rule
    /// and the export page note.</summary>
    public static (int Cols, int Rows, int PerSheet) SheetCapacity(PosLabelSettings s)
    {
        (double pw, double ph) = PosLabelPresets.PageMm(s.PageSize);
        // Counts how many cells fit when n cells need n*size + (n-1)*gap. That gives n =
        // floor((avail + gap) / (size + gap)). For example, avail 200 mm with width 50 and gutter
        // 2 gives floor(202 / 52) = 3, since 3*50 + 2*2 = 154 fits and 4*50 + 3*2 = 206 does not.
        // The 1e-6 lets an exact fit survive floating-point error. A size of zero or less yields 0
        // instead of dividing by it.
        int Fit(double avail, double size, double gap)
            => size <= 0 ? 0 : Math.Max(0, (int)Math.Floor((avail + gap + 1e-6) / (size + gap)));
        // The configured count is capped by what physically fits, so PerSheet is 0 when not even
        // one cell fits the margins.
        int cols = Math.Min(s.Cols, Fit(pw - 2 * s.MarginMm, s.WidthMm, s.GutterMm));
        int rows = Math.Min(s.Rows, Fit(ph - 2 * s.MarginMm, s.HeightMm, s.GutterMm));
        return (cols, rows, cols * rows);
    }

    // Applies the template and its fields. The promo placeholder fills only
    // when promo is on and there is no text yet, so re-picking promo keeps
    // custom text.
    public static PosLabelSettings ChooseKind(
        PosLabelSettings prev, LabelTemplate template, bool promo, string promoPlaceholder)
        => prev with
        {
            Template = template,
            Fields = PosLabelPresets.TemplateFields(template),
            PriceTag = prev.PriceTag with
            {
                Promo = promo,
                PromoText = promo && string.IsNullOrEmpty(prev.PriceTag.PromoText)
                    ? promoPlaceholder : prev.PriceTag.PromoText,
            },
        };

    /// <summary>Price-tag preset → its cells, sheet output and margins;
    /// Custom keeps the dims untouched. Other presets set the size, plus
    /// cols/rows when they carry a sheet capacity.</summary>
    public static PosLabelSettings ChooseSize(PosLabelSettings s, string id)
    {
        // Custom changes only the preset id; dimensions, cells and output stay as they are.
        if (id == "custom") return s with { SizePreset = "custom" };
        LabelSizePreset? pt = PosLabelPresets.PriceTag.FirstOrDefault(p => p.Id == id);
        if (pt is not null)
        {
            // Picking a price-tag preset forces sheet output and takes the preset's cell grid.
            PosLabelSettings native = s with
            {
                SizePreset = id,
                WidthMm = pt.W,
                HeightMm = pt.H,
                Output = LabelOutput.Sheet,
                Cols = pt.Cols,
                Rows = pt.Rows,
            };
            // A preset with no margin or gutter of its own keeps the current values instead of
            // resetting them.
            native = native with { MarginMm = pt.MarginMm ?? s.MarginMm, GutterMm = pt.GutterMm ?? s.GutterMm };
            return native;
        }
        LabelSizePreset? p = PosLabelPresets.Find(id);
        // An unknown id changes nothing, not even SizePreset.
        if (p is null) return s;
        // A preset with Cols of zero or less carries no sheet capacity, so the current cols and
        // rows stay as they are.
        return p.Cols <= 0
            ? s with { SizePreset = id, WidthMm = p.W, HeightMm = p.H }
            : s with { SizePreset = id, WidthMm = p.W, HeightMm = p.H, Cols = p.Cols, Rows = p.Rows };
    }

    /// <summary>Parses the trimmed text as an invariant-culture integer;
    /// invalid/empty → min, then clamps to [min, max].
    /// </summary>
    public static int ClampInt(string? text, int min, int max)
        => !int.TryParse((text ?? "").Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out int n)
            ? min
            : Math.Clamp(n, min, max);
}
