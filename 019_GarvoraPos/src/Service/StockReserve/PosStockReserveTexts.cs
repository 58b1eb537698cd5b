/*
 * Maps a locale string to its set of reservation texts, falling back to English, and fills named
 * placeholders.
 */
namespace Garvora.Pos.Service.StockReserve;

/// <summary>
/// Reservation UI copy, one instance per locale, picked with <see cref="ForLocale"/>.
/// </summary>
public sealed partial record PosStockReserveTexts
{
    private static readonly PosStockReserveTexts En;
    private static readonly Dictionary<string, PosStockReserveTexts> ByLocale;

    public static PosStockReserveTexts ForLocale(string? locale)
    {
        // Keeps only the language part, case-folded: "pt_BR" becomes "pt", and null gives "".
        var tag = (locale ?? "").Trim().ToLowerInvariant().Split('-', '_')[0];
        tag = tag switch { "nb" => "no", "iw" => "he", "in" => "id", _ => tag };
        // Unknown or empty tags get En.
        return ByLocale.TryGetValue(tag, out var t) ? t : En;
    }

    /// <summary>
    /// Replaces every "{name}" case-sensitively.
    /// </summary>
    public static string Fill(string s, string name, string value) =>
        s.Replace("{" + name + "}", value, StringComparison.Ordinal);
}
