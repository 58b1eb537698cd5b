using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Courier.Core;

/// <summary>
/// Толерантное чтение JSON-поля: api шлёт числа/булевы и строкой
/// ("totalPrice": "12.50", "courierCustody": "true"). Методы чтения поля
/// не бросают: неподходящее значение даёт null.
/// </summary>
internal static class Lenient
{
    /// <summary>Строковое представление value вне зависимости от JSON-типа:
    /// строка — как есть, число — в JSON-виде (ToJsonString), true/false
    /// — как "true"/"false", null/объекты/массивы — null.</summary>
    public static string? Str(JsonNode? n) =>
        n is JsonValue v ? v.GetValueKind() switch
        {
            JsonValueKind.String => v.GetValue<string>(),
            JsonValueKind.Number => v.ToJsonString(),
            JsonValueKind.True   => "true",
            JsonValueKind.False  => "false",
            _                    => null
        } : null;

    /// <summary>Строгий вариант Str: только строковое значение, иначе null.</summary>
    public static string? StrStrict(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>() : null;

    /// <summary>Числовой view: число как есть, строка — double.TryParse
    /// (InvariantCulture, с обрезкой пробелов), иначе null.</summary>
    public static double? Num(JsonNode? n) => n is not JsonValue v ? null : v.GetValueKind() switch
    {
        JsonValueKind.String => double.TryParse(v.GetValue<string>().Trim(), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var d) ? d : null,
        JsonValueKind.Number => v.TryGetValue<double>(out var dn) ? dn
            : double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dj) ? dj : null,
        _                    => null
    };

    /// <summary>Целое с отбросом дробных, NaN/бесконечных и не помещающихся в int32 значений.</summary>
    public static int? Int(JsonNode? n)
    {
        // Num also accepts numeric text, so "7" and 7 both reach the checks below. A missing,
        // non-numeric or non-scalar field gives null here and so null overall.
        var d = Num(n);
        // Only whole values inside the int32 range pass. Examples: 7.0 -> 7, 2.5 -> null (Floor
        // gives 2), "1e3" -> 1000 (exponent allowed), 3e10 -> null. The text "NaN" or "Infinity"
        // parses to a double, so those guards are needed. The range check comes before the cast so
        // the cast never gets a value that does not fit.
        return d is { } v && !double.IsNaN(v) && !double.IsInfinity(v) && Math.Floor(v) == v
            && v is >= int.MinValue and <= int.MaxValue ? (int)v : null;
    }
    /// <summary>Булево: true/false как есть, строки "true"/"false" (с учётом регистра), иначе null.</summary>
    public static bool? Bool(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    {
        JsonValueKind.True  => true,
        JsonValueKind.False => false,
        JsonValueKind.String => v.GetValue<string>() switch { "true" => true, "false" => false, _ => (bool?)null },
        _                   => null
    } : null;

    /// <summary>Сырой субузелок как клон (не перепривязывает чужое дерево).</summary>
    public static JsonNode? Raw(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out var v) ? v?.DeepClone() : null;

    /// <summary>Разбор корня JSON-строки как объекта; null или не-объект корня — JsonException.</summary>
    public static JsonObject ParseObject(string raw)
        => (JsonNode.Parse(raw) ?? throw new JsonException("null JSON")) as JsonObject ?? throw new JsonException("JSON-объект ожидался");
}
