using System.Text.Json.Nodes;

namespace Garvora.Orders.RuSale;

/// <summary>Настройки алкогольной торговли точки.</summary>
/// <param name="LicenseExpiresAt">Конец действия лицензии; пусто — дата не задана.</param>
/// <param name="BanStart">Начало окна запрета розничной продажи; пусто — не задано.</param>
/// <param name="BanEnd">Конец окна запрета; пусто — не задан.</param>
/// <param name="VenueInMkd">Точка работает в условиях МКД.</param>
/// <param name="MkdCurfewEnabled">В МКД введено дополнительное ограничение по времени продажи.</param>
public sealed record EgaisLocationSettings(
    string? LicenseExpiresAt = null,
    string? BanStart = null,
    string? BanEnd = null,
    bool VenueInMkd = false,
    bool MkdCurfewEnabled = false
)
{
    /// <summary>
    /// Разбирает объект настроек локации. Разбираем осторожно: нет объекта — все поля пустые,
    /// пустые строки считаются отсутствующими, флаги без булева значения — <c>false</c>.
    /// </summary>
    public static EgaisLocationSettings Of(JsonNode? settings)
    {
        static string? Str(JsonNode? n)
        {
            // Whitespace-only strings count as absent, and a non-string value such as a number
            // yields null instead of throwing.
            return n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
        }
        static bool True(JsonNode? n)
        {
            // Only a JSON boolean true counts, so the string "true" or the number 1 reads as
            // false.
            return n is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }
        if (settings is not JsonObject obj)
        {
            // Null, an array or a bare value all give the all-default settings.
            return new();
        }
        // A missing key reads as null, which the helpers map to null or false.
        return new(
            Str(obj["alcoholLicenseExpiresAt"]),
            Str(obj["alcoholSaleBanStart"]),
            Str(obj["alcoholSaleBanEnd"]),
            True(obj["venueInMkd"]),
            True(obj["alcoholMkdCurfewEnabled"])
        );
    }
}
