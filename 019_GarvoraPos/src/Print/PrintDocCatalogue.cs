/*
 * Describes print kinds as immutable records: each kind holds localized texts, its blocks, a
 * capability set and routing, and derives readiness and fiscal eligibility from them.
 */
namespace Garvora.Pos.Print;

// ── .tr block: a value carrying en/ru/ka ──
public sealed record PrintDocText(string Key, string En, string Ru, string Ka)
{
    public string For(string locale)
    {
        string c = (string.IsNullOrEmpty(locale) ? "en" : locale).ToLowerInvariant();
        // Only the first two letters are kept, so "ru-RU" lowercases to "ru-ru" and becomes "ru".
        if (c.Length > 2) c = c[..2];
        // Any other code falls back to En.
        return c switch { "ru" => Ru, "ka" => Ka, _ => En };
    }
}

// ── structural blocks a kind owns ──
public sealed record PrintDocBlockDef(string Id, bool Default, string? Legacy, PrintDocText Title);

// ── one data-driven print kind ──
public sealed record PrintDocDef(
    string Kind,
    string Group,
    string Status,
    string Task,
    PrintDocText? Title,
    PrintDocText? Hint,
    IReadOnlyList<string>? Verticals,                 // null = every vertical
    string Role,
    string Routing,
    bool Money,
    bool Pii,
    IReadOnlySet<string> Caps,
    IReadOnlyList<PrintDocBlockDef> Blocks,
    IReadOnlyList<string> Auto,
    IReadOnlyDictionary<string, string> Legacy,
    string? Sample,
    string FiscalPrinter = "never",
    string? FiscalLabel = null)
{
    public bool AllVerticals => Verticals is null;
    /// <summary>
    /// All three must hold: stamped mode, role routing and the printer capability, so the default
    /// "never" rules fiscal printing out.
    /// </summary>
    public bool FiscalAllowed => FiscalPrinter == "stamped"
        && Routing == "role" && Has("printer");

    public bool Has(string cap) => Caps.Contains(cap);

    public bool Ready => Status == "ready";
}
