/*
 * Turns floorplan JSON into a FloorPlanFile, coercing each field and keeping what it does not
 * recognise. Parse allows trailing commas and hands the tree to FromNode, which walks locations,
 * then each location's halls, then each hall's elements and areas. Num and Str accept only a
 * finite JSON number or a JSON string, so a value of any other type falls back to a default. At
 * each level Rest copies keys outside that level's known-key set into UnknownFields, so a later
 * write can emit them again.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Hall;

/// Парсер floorplan.json: коэрция полей + сохранение неизвестных полей как есть.
public static class FloorPlanParser
{
    private const double DefaultHallW = 24;
    private const double DefaultHallH = 14;

    private static readonly HashSet<string> FileKeys = new()
    {
        "version", "updatedAt", "locations",
    };

    private static readonly HashSet<string> LocationKeys = new()
    {
        "halls",
    };

    private static readonly HashSet<string> HallKeys = new()
    {
        "id", "name", "width", "height", "elements",
    };

    private static readonly HashSet<string> HallKeysWithAreas = new(HallKeys) { "areas" };

    private static readonly HashSet<string> AreaKeys = new()
    {
        "id", "name", "type", "x", "y", "w", "h", "ext",
    };

    private static readonly HashSet<string> ElementKeys = new()
    {
        "id", "kind", "x", "y", "w", "h", "rotation", "shape", "seats",
        "label", "codeId", "roomTypeId", "photos",
    };

    private static readonly Regex HttpUrl = new("^https?://", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static FloorPlanFile Parse(string raw)
    {
        var root = JsonNode.Parse(raw, default, new JsonDocumentOptions { AllowTrailingCommas = true });
        return FromNode(root);
    }

    public static FloorPlanFile FromNode(JsonNode? root)
    {
        // JSON null, arrays and primitives at the root all fail here; text that is not valid JSON
        // already fails inside JsonNode.Parse with its own exception.
        if (root is not JsonObject file)
            throw new FloorPlanReadException("floorplan.json: корень — не объект");

        var locations = file["locations"] as JsonObject
            ?? throw new FloorPlanReadException("floorplan.json: locations — не объект");

        var plans = new Dictionary<string, LocationFloorPlan>();
        foreach (var (key, node) in locations)
        {
            // Non-object location entries are skipped, so they are absent from the result.
            if (node is not JsonObject loc) continue;
            // A halls value that is not an array gives an empty list; each hall keeps its array
            // index for default ids and names, and a non-object hall is parsed from null into a
            // hall with only defaults.
            var halls = loc["halls"] is JsonArray ha
                ? ha.Select((h, i) => (h, i)).Select(t => ParseHall(t.h as JsonObject, t.i)).ToList()
                : new List<HallPlan>();
            plans[key] = new LocationFloorPlan
            {
                Halls = halls,
                UnknownFields = Rest(loc, LocationKeys),
            };
        }

        return new FloorPlanFile
        {
            Version = Num(file["version"]) is { } v ? (int)v : 1,
            UpdatedAt = Str(file["updatedAt"]),
            Locations = plans,
            UnknownFields = Rest(file, FileKeys),
        };
    }

    private static HallPlan ParseHall(JsonObject? raw, int index)
    {
        // An absent, empty or non-string id becomes hall-N with a 1-based index, e.g. the third
        // hall gets hall-3; default element and area ids are built from this value.
        var id = Str(raw?["id"]) is { Length: > 0 } sid ? sid : $"hall-{index + 1}";
        var elements = new List<FloorElement>();
        if (raw?["elements"] is JsonArray ea)
        {
            for (var i = 0; i < ea.Count; i++)
            {
                // The raw index i also counts skipped non-object entries, so default ids follow
                // the position in the source array, e.g. hall-1~2.
                var el = ParseElement(ea[i], id, i);
                if (el is not null) elements.Add(el);
            }
        }

        // Width and height default to 24 and 14 when not a finite number and are clamped to 6–100,
        // e.g. 3 becomes 6 and 250 becomes 100.
        return new HallPlan
        {
            Id = id,
            Name = Str(raw?["name"]) is { Length: > 0 } sn ? sn : $"Hall {index + 1}",
            Width = Math.Clamp(Num(raw?["width"]) ?? DefaultHallW, 6, 100),
            Height = Math.Clamp(Num(raw?["height"]) ?? DefaultHallH, 6, 100),
            Elements = elements,
            // габарит и плашки; отсутствующий ключ = авто-рамка
            Areas = ParseAreas(raw?["areas"], id),
            // areas не массивом остаётся среди неизвестных полей как есть
            UnknownFields = raw is null ? null : Rest(raw, raw["areas"] is JsonArray ? HallKeysWithAreas : HallKeys),
        };
    }

    /// Габариты и плашки зала.
    /// Отсутствует, не массив или не дал ни одной годной плашки — null (авто-рамка).
    /// Плашка без w/h финитного положительного числа — битая и отбрасывается.
    private static List<FloorArea>? ParseAreas(JsonNode? node, string hallId)
    {
        if (node is not JsonArray arr) return null;
        var list = new List<FloorArea>();
        for (var j = 0; j < arr.Count; j++)
        {
            if (arr[j] is not JsonObject raw) continue;
            // Width and height must be JSON numbers, so a string such as "2" also discards the
            // area.
            if (Num(raw["w"]) is not { } w || Num(raw["h"]) is not { } h || w <= 0 || h <= 0) continue;

            // Entries from a nested ext object go in first, then unknown top-level keys, which
            // overwrite an ext entry of the same name.
            var ext = new Dictionary<string, JsonElement>();
            if (raw["ext"] is JsonObject re)
                foreach (var (k, v) in re) ext[k] = Element(v);
            foreach (var (key, value) in raw)
            {
                if (!AreaKeys.Contains(key)) ext[key] = Element(value);
            }

            var t0 = raw["type"];
            // Only the exact string outdoor is kept; any other or missing type becomes indoor.
            var t = Str(t0) == "outdoor" ? "outdoor" : "indoor";
            // битый type сохраняется в ext исходным значением
            if (t0 is not null && Str(t0) is not ("indoor" or "outdoor")) ext["type"] = Element(t0);
            var name = "";
            // A JSON null name arrives as a null node and leaves the name empty without going to
            // ext; any other non-string value is moved to ext.
            if (raw.TryGetPropertyValue("name", out var nm) && nm is not null)
            {
                if (Str(nm) is { } s) name = s;
                else ext["name"] = Element(nm);
            }

            // The default area id uses the raw array position, e.g. hall-2~area0; a missing x or y
            // becomes 0.
            list.Add(new FloorArea
            {
                Id = Str(raw["id"]) is { Length: > 0 } sid ? sid : $"{hallId}~area{j}",
                Name = name,
                Type = t,
                X = Num(raw["x"]) ?? 0,
                Y = Num(raw["y"]) ?? 0,
                W = w,
                H = h,
                Ext = ext.Count > 0 ? ext : null,
            });
        }

        return list.Count > 0 ? list : null;
    }

    /// Неизвестное поле как есть — сохраняем обратно.
    private static JsonElement Element(JsonNode? value)
        => JsonDocument.Parse(value?.ToJsonString() ?? "null").RootElement.Clone();

    private static FloorElement? ParseElement(JsonNode? node, string hallId, int index)
    {
        if (node is not JsonObject raw) return null;
        // A missing or empty kind defaults to table, and that kind's default size fills in a
        // missing w or h.
        var kind = Str(raw["kind"]) is { Length: > 0 } sk ? sk : "table";
        var (defW, defH) = FloorElementKind.DefaultSize(kind);
        var isTable = kind == "table";
        // Non-string photo entries become null and are filtered out along with the non-http ones;
        // an empty result is stored as null.
        var photos = raw["photos"] is JsonArray pa
            ? pa.Select(Str).Where(p => p is not null && HttpUrl.IsMatch(p)).Select(p => p!).ToList()
            : null;

        // W is at least 0.5 and H at least 0.25; a rotation of 0 is stored as null; table seats
        // default to 4, round half up and clamp to 0–24, e.g. 2.5 gives 3 and 30 gives 24.
        return new FloorElement
        {
            Id = Str(raw["id"]) is { Length: > 0 } sid ? sid : $"{hallId}~{index}",
            Kind = kind,
            X = Num(raw["x"]) ?? 0,
            Y = Num(raw["y"]) ?? 0,
            W = Math.Max(0.5, Num(raw["w"]) ?? defW),
            H = Math.Max(0.25, Num(raw["h"]) ?? defH),
            Rotation = Num(raw["rotation"]) is { } r && r != 0 ? r : null,
            Shape = isTable
                ? (Str(raw["shape"]) == "rect" ? "rect" : "round")
                : Str(raw["shape"]),
            Seats = isTable
                ? Math.Clamp(JsRound(Num(raw["seats"]) ?? 4), 0, 24)
                : (Num(raw["seats"]) is { } st ? JsRound(st) : null),
            Label = Label(raw["label"]),
            CodeId = Str(raw["codeId"]) is { Length: > 0 } sc ? sc : null,
            RoomTypeId = Str(raw["roomTypeId"]) is { Length: > 0 } sr ? sr : null,
            Photos = photos is { Count: > 0 } ? photos : null,
            UnknownFields = Rest(raw, ElementKeys),
        };
    }

    /// Только конечное число; NaN/Infinity приходят как строки, они сюда не попадают.
    private static double? Num(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var d) && double.IsFinite(d)
            ? d
            : null;

    /// JS String(v) — только от JS-строки; число/bool/объект → null.
    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// Строка как есть (пустая сохраняется) или число в строковом виде.
    private static string? Label(JsonNode? n)
    {
        // Integral numbers below 1e15 in magnitude print without a fraction, e.g. 12.0 gives 12;
        // others use round-trip form, e.g. 1.5 gives 1.5.
        if (Str(n) is { } s) return s;
        return Num(n) is not { } d ? null
            : d == Math.Floor(d) && Math.Abs(d) < 1e15
                ? ((long)d).ToString(CultureInfo.InvariantCulture)
                : d.ToString("R", CultureInfo.InvariantCulture);
    }

    /// JS Math.round: половины к +∞, с насыщением в диапазон int.
    private static int JsRound(double v)
        => (int)Math.Clamp(Math.Floor(v + 0.5), -2147483648.0, 2147483647.0);

    /// <summary>
    /// Returns null when every key is known; each unknown value is copied by re-parsing its JSON
    /// text and cloning, so the copy no longer depends on the source tree.
    /// </summary>
    private static Dictionary<string, JsonElement>? Rest(JsonObject obj, HashSet<string> known)
    {
        Dictionary<string, JsonElement>? extra = null;
        foreach (var (key, value) in obj)
        {
            if (known.Contains(key)) continue;
            (extra ??= new Dictionary<string, JsonElement>())[key] = value is null
                ? JsonDocument.Parse("null").RootElement.Clone()
                : JsonDocument.Parse(value.ToJsonString()).RootElement.Clone();
        }
        return extra;
    }
}
