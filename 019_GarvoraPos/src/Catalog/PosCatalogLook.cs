using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>Вид каталога: плитки или список и внешний вид плиток. Патч от сервера проходит отбор по
/// допустимым ключам и типам значений и накладывается поверх текущего appearance.</summary>
public static class PosCatalogLook
{
    /// <summary>0 — авто, 1 — один, 2–4 — фиксированно.</summary>
    public const int ListColumnsAuto = 0, ListColumnsDefault = 1, ListColumnsMax = 4;
    /// <summary>
    /// Worked example with k = 1: for width 800, floor((800 + 8) / (260 + 8)) = 3 columns, and for
    /// width 1080 the result is 4. The gap is added to the width because n cards have only n − 1
    /// gaps between them.
    /// </summary>
    public const double ListColumnMinWidth = 260;
    public const double ListColumnGap = 8;

    /// <summary>Разбор того, что прислал сервер: 1–4, "auto" или что-то повреждённое → 1.</summary>
    public static int ParseListColumns(JsonNode v) =>
        v is not JsonValue jv ? ListColumnsDefault : jv.GetValueKind() switch
        {
            JsonValueKind.String => jv.GetValue<string>() == "auto" ? ListColumnsAuto : ListColumnsDefault,
            _ => IntOf(jv) is { } n and >= ListColumnsDefault and <= ListColumnsMax ? n : ListColumnsDefault,
        };

    /// <summary>Обратно в патч: 1..4 или "auto".</summary>
    public static string ListColumnsCode(int columns) =>
        columns == ListColumnsAuto ? "auto" : columns.ToString(CultureInfo.InvariantCulture);

    /// <summary>Ключи, которые допускает патч вида каталога.</summary>
    public static IReadOnlyList<string> PatchKeys { get; } =
    [
        "catalogView", "catalogListColumns",
        "tileSize", "tileColumns",
        "showImages", "showPrices", "showCartBadge", "nameLines",
        "tileColorMode",
    ];

    /// <summary>Число колонок списка для ширины <paramref name="width"/>: запрошенное, но не больше, чем
    /// помещается; авто — столько, сколько помещается (не более четырёх). <paramref name="k"/> — множитель
    /// ширины одной карточки.</summary>
    public static int ListColumnsFor(double width, int requested, double k = 1)
    {
        // A single column needs no measuring, so the width is ignored here.
        if (requested == ListColumnsDefault) return ListColumnsDefault;
        // A NaN, infinite, zero or negative width counts as 0, and the clamp below then gives one
        // column.
        var w = double.IsFinite(width) && width > 0 ? width : 0;
        var fit = Math.Max(ListColumnsDefault, Math.Min(ListColumnsMax,
            (int)Math.Floor((w + ListColumnGap) / (ListColumnMinWidth * k + ListColumnGap))));
        // A fixed request is capped by what fits, and the result is never below one. A request of
        // 7 is treated like auto, and a negative one yields 1.
        return requested == ListColumnsAuto ? fit : Math.Max(ListColumnsDefault, Math.Min(requested, fit));
    }

    /// <summary>Патч, пришедший с сервера: только эти девять ключей, только значения своих типов — остальное
    /// отбрасывается. Пустой патч = null.</summary>
    public static JsonObject? SanitizePatch(JsonNode? raw)
    {
        // Null, arrays and scalars are rejected the same way as an empty patch.
        if (raw is not JsonObject patch) return null;
        var clean = new JsonObject();
        foreach (var key in PatchKeys)
            if (patch[key] is JsonValue v && Allowed(key, v)) clean[key] = v.DeepClone();
        return clean.Count > 0 ? clean : null;
    }

    /// <summary>
    /// Strings are matched case-sensitively. List columns allow 1–4, but tile columns allow 2–8. A
    /// numeric string such as "2" is never accepted as a number.
    /// </summary>
    static bool Allowed(string key, JsonValue v)
    {
        var kind = v.GetValueKind();
        var s = kind == JsonValueKind.String ? v.GetValue<string>() : null;
        var n = IntOf(v);
        var boolean = kind is JsonValueKind.True or JsonValueKind.False;
        return key switch
        {
            "catalogView" => s is "grid" or "list",
            "catalogListColumns" => s == "auto" || n is >= 1 and <= ListColumnsMax,
            "tileSize" => s is "sm" or "md" or "lg",
            "tileColumns" => s == "auto" || n is >= 2 and <= 8,
            "showImages" or "showPrices" or "showCartBadge" => boolean,
            "nameLines" => n is >= 1 and <= 3,
            "tileColorMode" => s is "plain" or "category",
            _ => false,
        };
    }

    /// <summary>Патч поверх appearance: неизвестные ключи оригинала не трогаются.</summary>
    public static JsonObject Apply(JsonObject? appearance, JsonObject? patch)
    {
        // The appearance is cloned, so the caller's object stays unchanged. The patch is sanitized
        // again here, so a raw server patch can be passed in.
        var root = (JsonObject?)appearance?.DeepClone() ?? new JsonObject();
        if (SanitizePatch(patch) is { } clean)
            foreach (var (key, v) in clean) root[key] = v?.DeepClone();
        return root;
    }

    /// <summary>
    /// Only JSON numbers with a whole value under 1000 in magnitude count. For example, 3.0 gives
    /// 3, while 2.5 and 1e6 give null. The bound keeps the int cast from overflowing.
    /// </summary>
    static int? IntOf(JsonValue v)
    {
        if (v.GetValueKind() != JsonValueKind.Number) return null;
        double d;
        if (v.TryGetValue<double>(out var dd)) d = dd;
        else if (v.TryGetValue<long>(out var l)) d = l;
        else if (v.TryGetValue<int>(out var i)) d = i;
        else if (v.TryGetValue<decimal>(out var m)) d = (double)m;
        else return null;
        return double.IsFinite(d) && d == Math.Floor(d) && Math.Abs(d) < 1000 ? (int)d : null;
    }
}
