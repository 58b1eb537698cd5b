/*
 * Turns a resolved print-document setting into a PrintDocApplied that carries only the values set
 * explicitly at point, workspace, device or one-time level. Everything else is left null or empty
 * so the caller's own defaults still apply. Applied calls PosPrintDocResolver.Resolve and maps
 * shape errors to PrintDocApplied.None. FromResolved checks each field's provenance against
 * Explicit, collects texts, logos and printer targets, and asks the current catalog about fiscal
 * printing. It then adapts the result to printer caps through WithCaps. Langs later maps the
 * applied language choice onto concrete language codes.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Print;

/// <summary>
/// Переводит разрешённые настройки печатного документа в <see cref="PrintDocApplied"/>:
/// в результат попадают только значения, заданные явно на точке, рабочем
/// пространстве, устройстве или разово.
/// </summary>
public static class PosPrintDocPaper
{
    /// <summary>
    /// Provenance values that count as explicit. Any other source recorded for a field leaves that
    /// field unset in the result.
    /// </summary>
    private static readonly HashSet<string> Explicit = new(StringComparer.Ordinal)
    {
        "point", "workspace", "device", "oneTime",
    };

    /// <summary>Разрешает документ из файла настроек; недопустимая форма даёт
    /// <see cref="PrintDocApplied.None"/>.</summary>
    public static PrintDocApplied Applied(
        string kind,
        JsonObject? file,
        PrintDocResolveContext? ctx = null,
        string? channel = null,
        PrintDocPrinterCaps? caps = null)
    {
        PrintDocResolved? r;
        // Only these three exception types become None. Any other exception propagates to the
        // caller.
        try
        {
            r = PosPrintDocResolver.Resolve(kind, file, ctx);
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException)
        {
            r = null;          // невозможная форма → None
        }
        return r is null
            ? PrintDocApplied.None(kind)
            : FromResolved(r, file, ctx?.Appearance, channel, caps);
    }

    /// <summary>Собирает применённый документ из разрешённых настроек и подгоняет
    /// его под возможности принтера <c>caps</c>.</summary>
    public static PrintDocApplied FromResolved(
        PrintDocResolved r,
        JsonObject? file,
        JsonObject? appearance = null,
        string? channel = null,
        PrintDocPrinterCaps? caps = null)
    {
        var eff = r.Effective;
        // Header and footer parts, chosen for the channel when one is given.
        var (posParts, noteParts) = PosPrintDocResolver.Texts(eff, channel);
        // An appearance passed in directly takes priority over the file's "appearance" object.
        var app = appearance ?? file?["appearance"] as JsonObject;
        // A field with no recorded provenance counts as not explicit.
        bool ExplicitRel(string field) =>
            r.Provenance.TryGetValue(field, out var pv) && Explicit.Contains(pv);
        // When the channel has its own header or footer, provenance is checked under that path
        // instead. Example: channel "bar" with a Header gives "byChannel.bar.header". Without a
        // channel, or without an override, "header" is returned unchanged.
        string? ExplicitVia(string? p) =>
            channel is not null
            && eff.ByChannel.TryGetValue(channel, out var ch)
            && (p == "header" ? ch.Header : ch.Footer) is not null
                ? $"byChannel.{channel}.{p}"
                : p;

        // An empty PNG string is treated the same as no logo.
        string? LogoSrc(string? reference)
        {
            var png = PosPrintDocResolver.Image(reference, file, app)?.Png;
            return png is { Length: > 0 } ? png : null;
        }

        // Only block flags that were set explicitly are copied.
        var bp = new Dictionary<string, bool>(StringComparer.Ordinal);
        foreach (var (id, value) in eff.Blocks)
            if (ExplicitRel("blocks." + id)) bp[id] = value;

        int? width = Garvora.Orders.Bill.PrintDocPaper.PaperChars(eff.Paper?.Width, eff.Paper?.Chars);
        // Copies ignore provenance and are always clamped to the range 1 to 5. For example, 0
        // becomes 1 and 9 becomes 5.
        var copies = Math.Clamp(eff.Copies, 1, 5);
        // The ! is sound here because ExplicitVia returns non-null for non-null input.
        var headerExp = ExplicitRel(ExplicitVia("header")!);
        var footerExp = ExplicitRel(ExplicitVia("footer")!);

        // Without an explicit printer choice, PrinterMode, PrinterDevice and Fiscal all stay null.
        bool printerExplicit = ExplicitRel("printer");
        var printerSel = printerExplicit ? eff.Printer : null;

        // If either language is explicit, both are filled, falling back to "location" and "guest".
        // If neither is, both stay null and Langs returns its today argument.
        bool langToday = ExplicitRel("lang.primary") || ExplicitRel("lang.second");
        var v2 = eff.V2Fields;
        // Markup rows are built only when Markup is exactly true and the text is explicit and
        // non-empty.
        bool markup = v2.Markup == true;
        var codes = v2.Codes;
        // A fiscal target also needs a catalog definition with FiscalAllowed. CodeRows is a
        // deferred function that builds rows for a place and its variables, then adapts them to
        // pc. Rotate, Cut, Drawer, Beep, Fallback, AutoWhen and PrepLead are copied without any
        // provenance check.
        return new PrintDocApplied
        {
            Kind = eff.Kind,
            Resolved = true,
            Enabled = eff.Enabled,
            Header = headerExp ? posParts : null,
            Footer = footerExp ? noteParts : null,
            LogoTop = ExplicitRel("images.top") ? LogoSrc(eff.Images.Top) : null,
            LogoTopSet = ExplicitRel("images.top"),
            LogoBottom = ExplicitRel("images.bottom") ? LogoSrc(eff.Images.Bottom) : null,
            FontSize = ExplicitRel("font.size") ? eff.Font.Size : null,
            FontFace = ExplicitRel("font.face") ? eff.Font.Face : null,
            FontParts = eff.Font.Parts is { } fontParts
                ? fontParts
                    .Where(p => ExplicitRel("font.parts." + p.Key))
                    .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)
                : new Dictionary<string, string>(StringComparer.Ordinal),
            Blocks = bp,
            Width = width,
            BaseWidth = width,
            Copies = copies,
            FeedBottom = ExplicitRel("feedBottom")
                && eff.FeedBottom is { } fb and > 0 ? fb : null,
            PrinterMode = printerSel?.Mode,
            PrinterDevice = printerSel is { Mode: "device", DeviceId.Length: > 0 } p
                ? new PrinterTarget(p.DeviceId, p.BridgeId, p.Name) : null,
            Fiscal = printerSel is { Mode: "fiscal" } f && PosPrintDocCatalog.Current.Def(eff.Kind) is { FiscalAllowed: true } ? new FiscalPrintTarget(f.DeviceId, f.BridgeId, f.Name) : null,
            FiscalLabel = PosPrintDocCatalog.Current.Def(eff.Kind)?.FiscalLabel,
            Auto = ExplicitRel("auto") ? [.. eff.AutoOn] : [],
            LangPrimary = langToday ? eff.Lang.Primary ?? "location" : null,
            LangSecond = langToday ? eff.Lang.Second ?? "guest" : null,
            Rotate = eff.Rotate,
            HeaderRows = markup && headerExp && posParts.Count > 0 ? PosPrintDocPaperV2.MarkupRows(posParts) : null,
            FooterRows = markup && footerExp && noteParts.Count > 0 ? PosPrintDocPaperV2.MarkupRows(noteParts) : null,
            CodeRows = codes is { Count: > 0 }
                ? (place, vars, pc) => PosPrintDocPaperV2.Adapt(PosPrintDocPaperV2.CodeRows(codes, place, vars), pc)
                : null,
            FeedTop = ExplicitRel("feedTop") && v2.FeedTop is { } ft and > 0 ? ft : null,
            Cut = v2.Cut,
            Drawer = v2.Drawer,
            Beep = v2.Beep,
            Fallback = v2.Fallback is { } fb2 ? new PrinterTarget(fb2.DeviceId, fb2.BridgeId, fb2.Name) : null,
            AutoWhen = v2.AutoWhen,
            PrepLead = v2.PrepLead,
        }.WithCaps(caps);
    }

    /// <summary>Разрешает документ по настройкам для рабочего пространства и
    /// устройства, с необязательным разовым переопределением.</summary>
    public static PrintDocApplied Applied(
        string kind, PosViewSettings settings, string workspaceId, string deviceId, string? channel = null, JsonObject? oneTime = null, PrintDocPrinterCaps? caps = null) =>
        Applied(kind, PosPrintDocResolver.FileOf(settings), new PrintDocResolveContext(workspaceId, deviceId, oneTime, null), channel, caps);

    /// <summary>Языки печати: без явных языков документа — <paramref name="today"/>;
    /// иначе первый язык из <c>location</c>/<c>ui</c>/кода, второй — <c>none</c>,
    /// <c>guest</c> или код; второй, совпавший с первым, отбрасывается.</summary>
    public static ReceiptLang.Langs Langs(PrintDocApplied ap, ReceiptLang.Langs today, string locationLang, string ui, string guestLang, string pointSecond)
    {
        // Neither language was set explicitly, so today's languages are used unchanged.
        if (ap.LangPrimary is null && ap.LangSecond is null) return today;
        var primary = ap.LangPrimary ?? "location";
        // "location" uses locationLang, or ui when that is blank, and "ui" uses ui. Any other
        // value is taken as a language code. Example: a null primary with locationLang "" and ui
        // "en" gives "en".
        var first = primary == "location" ? (string.IsNullOrWhiteSpace(locationLang) ? ui : locationLang) : primary == "ui" ? ui : primary;
        var second = ap.LangSecond ?? "guest";
        // "none" prints a single language.
        if (second == "none") return new ReceiptLang.Langs(first, null);
        // "guest" leaves the choice of second language to ReceiptLang.ForBill.
        if (second == "guest") return ReceiptLang.ForBill(first, guestLang, pointSecond, ui);
        // An explicit second code is kept unless SameLang finds it equal to the first.
        if (!ReceiptLang.SameLang(second, first)) return new ReceiptLang.Langs(first, second);
        return new ReceiptLang.Langs(first, null);               // второй язык совпал с первым
    }}
