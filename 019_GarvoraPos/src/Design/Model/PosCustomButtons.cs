using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Пользовательские кнопки в файлах зон: проверка, чтение и выдача новых id.
/// </summary>
public static partial class PosCustomButtons
{
    /// <summary>Потолок кнопок, читаемых из файла зоны.</summary>
    public const int Max = 40;

    /// <summary>Зона перелива «Ещё» над чеком.</summary>
    public const string OverflowZone = "ticketMore";

    /// <summary>Id кнопки: <c>cb_</c> и 4–12 символов [a-z0-9].</summary>
    [GeneratedRegex("^cb_[a-z0-9]{4,12}$")]
    private static partial Regex IdRe();

    /// <summary>
    /// A ref is 1 to 128 characters and starts with a letter or digit. Later characters may also be
    /// _ . : or -.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_.:-]{0,127}$")]
    private static partial Regex RefRe();

    public static bool IsId(string? id) => id != null && IdRe().IsMatch(id);

    public static bool IsKind(JsonNode? kind)
        => PosDesignJson.Str(kind) is { } s && Kinds.Contains(s, StringComparer.Ordinal);

    /// <summary>
    /// Проверенная кнопка или <c>null</c>, если вид неизвестен или ref некорректен;
    /// неверные icon и at отбрасываются.
    /// </summary>
    public static PosCustomButton? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o || !IsKind(o["kind"])) return null;
        var rf = PosDesignJson.Str(o["ref"]);
        if (rf == null || !RefRe().IsMatch(rf)) return null;
        // A bad icon or at drops only that field, not the whole button.
        return new PosCustomButton(
            PosDesignJson.Str(o["kind"])!, rf, PosDesignJson.Label(o["label"]),
            PosDesignJson.Str(o["icon"]) is { } ic && PosDesignJson.IsIcon(ic) ? ic : null,
            PosDesignJson.Str(o["at"]) is { } at && PosDesignJson.ParseTime(at) != null ? at : null);
    }

    public static bool RefValid(JsonNode? kind, JsonNode? rf)
        => IsKind(kind) && PosDesignJson.Str(rf) is { } s && RefRe().IsMatch(s);

    /// <summary>
    /// Кнопки из объекта <c>buttons</c> в порядке файла: только корректные id
    /// и объекты, не больше <see cref="Max"/>.
    /// </summary>
    public static List<KeyValuePair<string, JsonObject>> Raw(JsonNode? design)
    {
        var rows = new List<KeyValuePair<string, JsonObject>>();
        if (design is JsonObject o && o["buttons"] is JsonObject buttons)
            foreach (var (id, node) in buttons)
            {
                // Only accepted entries count toward Max, so invalid ones use up no slots. Entries
                // after the 40th are ignored.
                if (rows.Count >= Max) break;
                if (IsId(id) && node is JsonObject vo) rows.Add(new(id, vo));
            }
        return rows;
    }

    /// <summary>
    /// Есть ли ref среди известных для вида. Данных о виде нет — не проверяется
    /// (<c>true</c>).
    /// </summary>
    public static bool RefExists(string kind, string rf, PosCustomButtonRefs? refs)
        => refs?.Of(kind) is not { } set || set.Contains(rf);

    /// <summary>
    /// Причина, по которой кнопку нельзя положить в файл зоны
    /// (<c>invalid</c>, <c>unknownKind</c>, <c>refMissing</c>), или <c>null</c>, если можно.
    /// </summary>
    public static string? Problem(JsonNode? raw, PosCustomButtonRefs? refs)
    {
        if (raw is not JsonObject o) return "invalid";
        // Kind is checked before Sanitize so an unknown kind reports unknownKind instead of
        // invalid. Sanitize alone returns null for both cases.
        if (!IsKind(o["kind"])) return "unknownKind";
        var b = Sanitize(o);
        if (b == null) return "invalid";
        return RefExists(b.Kind, b.Ref, refs) ? null : "refMissing";
    }

    public static string NewId(JsonObject? existing, long seed)
    {
        // 2176782336 is 36^6, so n stays within six base-36 digits. Padding raises short values to
        // the four-character minimum of the id pattern.
        var n = Math.Abs(seed) % 2176782336L;
        while (true)
        {
            var id = "cb_" + PosDesignJson.Base36(n).PadLeft(4, '0');
            // A key holding a JSON null also counts as free. A null existing accepts the first
            // candidate.
            if (existing?[id] == null) return id;
            // Consecutive values are tried, wrapping at 36^6, so a taken id moves on to the next
            // free one.
            n = (n + 1) % 2176782336L;
        }
    }

    /// <summary>
    /// Kinds are matched ordinally, so kind is case-sensitive.
    /// </summary>
    public static readonly string[] Kinds = ["dish", "category", "quickSet", "link"];

    /// <summary>Зоны, в которые кладутся пользовательские кнопки.</summary>
    public static readonly string[] Zones = ["menuBar", "menuMore", "ticketBar", "ticketMore", "functionPad"];
}
