namespace Garvora.Pos.Service.StockTools;

/// <summary>Pure — the URL the stock view opens, so the UI and a headless test share one rule.</summary>
public static class PosStockTools
{
    /// <summary>The admin stock view for a locale; an empty locale falls back to English.</summary>
    public static string Url(string adminBase, string locale)
        => adminBase.TrimEnd('/') + "/" + Uri.EscapeDataString(string.IsNullOrWhiteSpace(locale) ? "en" : locale) + "/inventory?tab=stock";
}
