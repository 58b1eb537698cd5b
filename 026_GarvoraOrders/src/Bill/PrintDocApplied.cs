
namespace Garvora.Orders.Bill;

/// <summary>
/// The render-time merge of one printer template into the receipt's settings and options.
/// A null field leaves the receipt's own setting.
/// </summary>
public sealed record PrintDocApplied
{
    public PrintDocApplied()
    {
        Enabled = true;
        Blocks = NoBlocks;
        Copies = 1;
        Auto = [];
        // FontParts has no initializer of its own, so this assignment is what keeps it non-null
        // when an object initializer leaves it out.
        FontParts = NoParts;
    }

    /// <summary>
    /// These are shared empty defaults, and PrintParts hands back this same instance when there is
    /// nothing to set.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, bool> NoBlocks =
        new Dictionary<string, bool>(StringComparer.Ordinal);
    private static readonly IReadOnlyDictionary<string, string> NoParts =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public required string Kind { get; init; }
    public bool Resolved { get; init; }
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// The template's own header and footer lines. Null keeps the base lines.
    /// </summary>
    public IReadOnlyList<string>? Header { get; init; }
    public IReadOnlyList<string>? Footer { get; init; }
    /// <summary>
    /// <c>LogoTopSet</c> says the template sets the top logo: a null <c>LogoTop</c> is a real
    /// answer then, no logo, never a fall-back to the base one.
    /// </summary>
    public bool LogoTopSet { get; init; }
    public string? LogoTop { get; init; }
    public string? LogoBottom { get; init; }
    /// <summary>Null = leave the receipt's size; else small / normal / large / xl.</summary>
    public string? FontSize { get; init; }
    /// <summary>Null = leave the printer's font; else a / b.</summary>
    public string? FontFace { get; init; }
    /// <summary>
    /// Set by <c>WithCaps</c>: a small or <c>b</c> font was asked for and the printer has a
    /// <c>b</c> font.
    /// </summary>
    public bool FontB { get; init; }
    /// <summary>
    /// Set by <c>WithCaps</c>: the printer renders its <c>b</c> font as a raster image and a
    /// small font is in use.
    /// </summary>
    public bool FontBRaster { get; init; }
    /// <summary>
    /// Block switches by id. An id that is missing keeps the receipt's own setting.
    /// </summary>
    public IReadOnlyDictionary<string, bool> Blocks { get; init; } = NoBlocks;
    /// <summary>Null = leave the printer's width; else the width in columns.</summary>
    public int? Width { get; init; }
    /// <summary>1 = leave it: the receipt always prints at least its one copy.</summary>
    public int Copies { get; init; } = 1;
    public int? FeedBottom { get; init; }
    /// <summary>
    /// Set by <c>WithCaps</c>: more than one copy and the printer takes the copies itself.
    /// </summary>
    public bool CopiesInOneJob { get; init; }
    public string? PrinterMode { get; init; }
    public PrinterTarget? PrinterDevice { get; init; }
    public FiscalPrintTarget? Fiscal { get; init; }
    public string? FiscalLabel { get; init; }
    /// <summary>
    /// The events on which the device prints without being asked. Empty = the device only
    /// prints when asked.
    /// </summary>
    public IReadOnlyList<string> Auto { get; init; } = [];
    public string? LangPrimary { get; init; }
    public string? LangSecond { get; init; }

    public bool Block(string id, bool fallback) =>
        Blocks.TryGetValue(id, out var on) ? on : fallback;

    /// <summary>
    /// An xl receipt or a per-part total size turns the big total off, and large turns it on;
    /// otherwise the bigTotal switch decides, then the fallback.
    /// </summary>
    public bool BigTotal(bool fallback) =>
        FontSize != "xl" && Part("total") is null && (FontSize == "large" || Block("bigTotal", fallback));

    public IReadOnlyDictionary<string, string> FontParts { get; init; }

    /// <summary>
    /// The font size per receipt part, with <c>small</c> turned into <c>normal</c> when the
    /// printer has no <c>b</c> font.
    /// </summary>
    public IReadOnlyDictionary<string, string> PrintParts
    {
        get
        {
            if (FontSize != "xl" && FontParts.Count == 0)
                return NoParts;
            // Before WithCaps runs, Caps is null, so every small part prints as normal.
            var fontB = Caps is { FontB: true };
            var parts = new Dictionary<string, string>(StringComparer.Ordinal);
            if (FontSize == "xl")
            {
                // A whole-receipt xl fills these four parts first, so per-part sizes in FontParts
                // still override them.
                foreach (var part in new[] { "header", "items", "total", "footer" })
                    parts[part] = "xl";
            }
            foreach (var (part, size) in FontParts)
                parts[part] = size == "small" && !fontB ? "normal" : size;
            return parts;
        }
    }

    public string? Part(string part) =>
        PrintParts.TryGetValue(part, out var size) ? size : null;

    public bool MergeLines(bool fallback) => Block("mergeLines", fallback);

    public ReceiptFooterCode? FooterCode(ReceiptFooterCode? code)
    {
        // A missing switch keeps the code and off removes it. On can only widen an existing code
        // to both documents, never create one.
        if (!Blocks.TryGetValue("footerCode", out var on))
            return code;
        if (!on)
            return null;
        return code is null ? null : code with { Docs = "both" };
    }

    public ReceiptBrandingLines Brand(ReceiptBrandingLines baseLines) => baseLines with
    {
        Logo = LogoTopSet ? LogoTop : baseLines.Logo,
        Header = Header ?? baseLines.Header,
        Footer = Footer ?? baseLines.Footer,
    };

    public ReceiptBranding Branding(ReceiptBranding b) => b with
    {
        MergeLines = MergeLines(b.MergeLines),
        BigTotal = BigTotal(b.BigTotal),
        TipSuggestions = Block("tips", b.TipSuggestions),
        QrOnPrecheck = Block("payQr", b.QrOnPrecheck),
        PrecheckBillCode = Block("billCode", b.PrecheckBillCode),
        FooterCode = FooterCode(b.FooterCode),
    };

    /// <summary>
    /// Copy 1 keeps the base id and later copies get a suffix, so "op7" with copy 3 gives "op7#3".
    /// Zero or negative copies also give the base id.
    /// </summary>
    public static string OpIdFor(string baseOpId, int copy) =>
        copy > 1 ? $"{baseOpId}#{copy}" : baseOpId;

    /// <summary>Does the device print on <paramref name="evt"/> without being asked?</summary>
    public bool AutoOn(string evt) => Auto.Contains(evt);

    public PrintDocApplied WithCaps(PrintDocPrinterCaps? caps)
    {
        // Null caps gives false, so a requested small or b font stays on the normal font.
        var fontB = (FontSize == "small" || FontFace == "b") && caps is { FontB: true };
        var capsFontB = caps is { FontB: true };
        return this with
        {
            Caps = caps,
            FontB = fontB,
            FontBRaster = capsFontB && caps!.RasterFontB && (fontB || FontParts.Values.Contains("small")),
            Width = BaseWidth,
            CopiesInOneJob = Copies > 1 && caps is { Copies: true },
        };
    }

    public int? BaseWidth { get; init; }

    /// <summary>
    /// This applies nothing: it is enabled with one copy, no blocks and no auto events, and
    /// Resolved is false.
    /// </summary>
    public static PrintDocApplied None(string kind) => new() { Kind = kind };

    /// <summary>The printer's caps, set by <c>WithCaps</c>.</summary>
    public PrintDocPrinterCaps? Caps { get; init; }
    public int Rotate { get; init; }
    public IReadOnlyList<PrintLine>? HeaderRows { get; init; }
    public IReadOnlyList<PrintLine>? FooterRows { get; init; }
    public Func<string, PrintCodeVars, PrintDocPrinterCaps?, IReadOnlyList<PrintLine>>? CodeRows { get; init; }
    public int? FeedTop { get; init; }
    public string? Cut { get; init; }
    public bool? Drawer { get; init; }
    public bool? Beep { get; init; }
    public PrinterTarget? Fallback { get; init; }
    public PrintDocAutoWhen? AutoWhen { get; init; }
    public int? PrepLead { get; init; }
}
