using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Catalog;

/// <summary>
/// Nepovinná nastavení pokladny, která POS čte z <c>pos:ui</c> katalogu.
/// `stockOnTile` je READ-ONLY skladová telemetrie — POS skladové stavy nikdy
/// neobjednává, nekonfiguruje ani nepíše, jen je zobrazuje na dlaždici.
/// `quickMenuStart` a `skuPickOnTap` jsou UX volby pokladny.
/// `stockLowQty` je práh (v balení) nastavovaný v katalogu, ne tady — POS ho jen čte pro barvu pruhu.
/// </summary>
public sealed record PosMenuExtras
{
    /// <summary>Práh (v balení, kousek, kg…), pod který je skladový stav „málo"; výchozí hodnota pro chybějící nebo neplatný <c>stockLowQty</c>.</summary>
    public const double StockLowDefault = 3;

    public PosStockOnTileMode StockOnTile { get; init; }

    public double StockLowQty { get; init; } = StockLowDefault;

    public bool QuickMenuFirstNonEmpty { get; init; }

    public bool SkuPickOnTap { get; init; }

    /// <summary>Co POS dělá po odeslání objednávky (sdíleno přes <c>pos:ui</c>).</summary>
    public PosSharedTerminal SharedTerminal { get; init; } = PosSharedTerminal.Defaults;

    /// <summary>Přečte <c>pos:ui</c>; cokoli v katalogu je, jen normalizuje — žádný vstup nevyhodí výjimku.</summary>
    public static PosMenuExtras Of(JsonObject? a)
    {
        // Without a catalogue object, every setting keeps its default and StockLowQty stays at 3.
        if (a is null) return new PosMenuExtras();
        // quickMenuStart must be exactly the string "first-nonempty". skuPickOnTap is set only by
        // a JSON true; the string "true" leaves it false.
        return new PosMenuExtras
        {
            StockOnTile = StockMode(a["stockOnTile"]),
            StockLowQty = LowQty(a["stockLowQty"]),
            QuickMenuFirstNonEmpty = a["quickMenuStart"] is JsonValue { } q && q.GetValueKind() == JsonValueKind.String && q.GetValue<string>() == "first-nonempty",
            SkuPickOnTap = a["skuPickOnTap"] is JsonValue { } tap && tap.GetValueKind() == JsonValueKind.True,
            SharedTerminal = PosSharedTerminal.Of(a["sharedTerminal"]),
        };
    }

    /// <summary>
    /// Matching is exact and case-sensitive. Any other string, or a non-string value, turns tile
    /// stock off.
    /// </summary>
    public static PosStockOnTileMode StockMode(JsonNode? v) =>
        v is JsonValue { } x && x.GetValueKind() == JsonValueKind.String ? x.GetValue<string>() switch
        {
            "low" => PosStockOnTileMode.Low,
            "all" => PosStockOnTileMode.All,
            _ => PosStockOnTileMode.Off,
        } : PosStockOnTileMode.Off;

    public static double LowQty(JsonNode? v)
    {
        // Accepts a JSON number or a numeric string parsed with the invariant culture. A blank
        // string or any other kind counts as missing.
        double? n = v is JsonValue { } x
            ? x.GetValueKind() switch
            {
                JsonValueKind.Number => x.GetValue<double>(),
                JsonValueKind.String => x.GetValue<string>().Trim() is { Length: > 0 } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
                _ => null,
            }
            : null;
        // Negative, NaN or infinite values fall back to 3. Valid values are rounded to three
        // decimals and capped at 9999, e.g. 2.34567 becomes 2.346 and 12000 becomes 9999.
        return n is { } q && double.IsFinite(q) && q >= 0 ? Math.Min(9999, Math.Round(q * 1000) / 1000) : StockLowDefault;
    }
}
