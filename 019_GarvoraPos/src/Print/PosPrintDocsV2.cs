/*
 * Turns loosely typed JSON print settings into checked records: document options, barcode and QR
 * entries, kitchen options, block toggles and auto-print filters. SanitizeDoc hands the codes
 * array to SanitizeCodes, which uses CodeTemplateError to drop bad templates. At print time,
 * ExpandCode fills those templates with order values and checks the result again, because
 * templates that contain variables are only fully validated after substitution. MarkupLines,
 * Decide, PrepAt and ModifierStyle are pure helpers for layout, auto-print and hold timing. Every
 * method reads its limits from the catalog argument or, when that is null, from
 * PosPrintDocCatalog.Current.V2 at call time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Orders.Bill;
namespace Garvora.Pos.Print;

public static partial class PosPrintDocsV2
{
    /// <summary>
    /// Whitespace escapes spliced into the negated character classes below, so an e-mail match
    /// cannot span ordinary or Unicode spaces and a phone match may contain them.
    /// </summary>
    private const string JsWs = "\\t\\n\\v\\f\\r \u00A0\u1680\u2000-\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF";

    /// <summary>
    /// Read on each call, so a catalog swapped into PosPrintDocCatalog.Current takes effect without
    /// any caching here.
    /// </summary>
    public static PrintDocsV2Catalog Catalog => PosPrintDocCatalog.Current.V2;

    [GeneratedRegex("\\{(\\w+)\\}")] private static partial Regex VarRx();
    /// <summary>
    /// Printable ASCII from space to tilde, at least one character; the \z anchor means a trailing
    /// newline fails too.
    /// </summary>
    [GeneratedRegex("^[\\x20-\\x7e]+\\z")] private static partial Regex AsciiPrintable();
    /// <summary>
    /// An address-like run: text without whitespace, @, braces or slash, then @, then a dot and a
    /// suffix of two or more letters.
    /// </summary>
    [GeneratedRegex("[^" + JsWs + "@{}/]+@[^" + JsWs + "@{}/]+\\.[A-Za-z]{2,}")]
    private static partial Regex PiiMail();
    [GeneratedRegex("\\b(mailto|tel|sms):", RegexOptions.IgnoreCase)] private static partial Regex PiiScheme();
    /// <summary>
    /// A plus, a digit, at least eight digits, spaces or ( ) . - characters, then a closing digit,
    /// so it needs ten or more characters in total.
    /// </summary>
    [GeneratedRegex("\\+[0-9][0-9" + JsWs + "().-]{8,}[0-9]")] private static partial Regex PiiPhone();
    /// <summary>
    /// Matches one leading tag; MarkupLines calls it in a loop to strip stacked tags.
    /// </summary>
    [GeneratedRegex("^\\[(l|c|r|b|2)\\]")] private static partial Regex MarkupTag();
    [GeneratedRegex("^\\d{4}-\\d{2}-\\d{2}")] private static partial Regex IsoDay();
    [GeneratedRegex("[\\r\\n\\t]+")] private static partial Regex ValueBreaks();

    /// <summary>
    /// Builds a new Regex on every call, so a changed Code39Chars limit applies at once. The
    /// trailing '-' in the class is a literal hyphen.
    /// </summary>
    private static Regex Code39Rx(PrintDocsV2Catalog c) => new($"^[0-9A-Z .$/+%-]{{1,{c.Code39Chars}}}\\z", RegexOptions.CultureInvariant);

    private static bool AllDigits(string s) => s.All(ch => ch is >= '0' and <= '9');

    /// <summary>
    /// Needs at least 12 characters, all digits; non-digits give a meaningless result. Weights run
    /// 1,3,1,3 from the left. For 400638133393 the sum is 89, so (10 - 9) % 10 = 1. The outer % 10
    /// turns a sum ending in 0 into check digit 0 instead of 10.
    /// </summary>
    public static int Ean13Check(string d12)
    {
        int n = 0;
        for (int i = 0; i < 12; i++) n += (d12[i] - '0') * (i % 2 == 1 ? 3 : 1);
        return (10 - n % 10) % 10;
    }

    /// <summary>
    /// Twelve digits get their check digit appended. Thirteen digits are returned unchanged only
    /// when the last digit matches. Any other length or any non-digit gives null.
    /// </summary>
    public static string? Ean13Data(string s)
    {
        if (s.Length == 12 && AllDigits(s)) return s + Ean13Check(s).ToString(CultureInfo.InvariantCulture);
        if (s.Length == 13 && AllDigits(s)) return Ean13Check(s[..12]) == (s[12] - '0') ? s : null;
        return null;
    }

    /// Checks a code template before substitution: forbidden variables and personal data in
    /// the literal text are rejected; a template without variables must already be valid
    /// for its kind. Null = fine.
    public static string? CodeTemplateError(string kind, string value, PrintDocsV2Catalog? cat = null)
    {
        var c = cat ?? Catalog;
        if (value.Length == 0) return "empty";
        // Variable names are collected before anything else, so a single forbidden name rejects
        // the whole template.
        var vars = VarRx().Matches(value).Select(m => m.Groups[1].Value).ToList();
        if (vars.Any(c.ForbiddenVars.Contains)) return "pii";
        // Only the literal text is scanned for personal data, so a placeholder such as
        // {customerNo} cannot trip the patterns.
        string rest = VarRx().Replace(value, "");
        if (PiiMail().IsMatch(rest) || PiiScheme().IsMatch(rest) || PiiPhone().IsMatch(rest)) return "pii";
        // Templates that contain variables skip the per-kind checks here; ExpandCode applies them
        // to the substituted result. Kinds with no branch, qr included, pass.
        if (vars.Count == 0)
        {
            if (kind == "ean13" && Ean13Data(value) == null) return "ean13";
            if (kind == "code128" && (value.Length > c.Code128Chars || !AsciiPrintable().IsMatch(value))) return "code128";
            if (kind == "code39" && !Code39Rx(c).IsMatch(value)) return "code39";
            if (kind == "datamatrix" && value.Length > c.DatamatrixChars) return "datamatrix";
        }
        return null;
    }

    /// <summary>
    /// Normalizes line breaks and tabs, keeps up to CodeCaptionLines non-blank trimmed lines, cuts
    /// to CodeCaptionChars, and trims again after the cut. It returns null when nothing is left or
    /// the node is not a string.
    /// </summary>
    private static string? CleanCaption(JsonNode? v, PrintDocsV2Catalog c)
    {
        var s = PosPrintDocs.StrOf(v);
        if (s == null) return null;
        var lines = s.Replace("\r\n", "\n").Replace('\r', '\n').Replace('\t', ' ')
            .Split('\n').Select(PosPrintDocs.JsTrim).Where(l => l.Length > 0);
        string big = string.Join("\n", lines.Take(c.CodeCaptionLines));
        string t = PosPrintDocs.JsTrim(big.Length > c.CodeCaptionChars ? big[..c.CodeCaptionChars] : big);
        return t.Length == 0 ? null : t;
    }

    public static IReadOnlyList<PrintCode>? SanitizeCodes(JsonNode? raw, PrintDocsV2Catalog? cat = null)
    {
        var c = cat ?? Catalog;
        if (raw is not JsonArray arr) return null;
        // An empty array yields an empty list, while an array whose entries are all rejected
        // yields null below; callers can tell the two apart.
        if (arr.Count == 0) return [];
        var outList = new List<PrintCode>();
        foreach (var item in arr)
        {
            // CodesMax counts accepted entries, not entries read, so invalid items never use up
            // the quota.
            if (outList.Count >= c.CodesMax) break;
            if (item is not JsonObject o) continue;
            var kind = PosPrintDocs.StrOf(o["kind"]);
            if (kind == null || !c.CodeKind.Contains(kind)) continue;
            var raw2 = PosPrintDocs.StrOf(o["value"]);
            if (raw2 == null) continue;
            // Runs of CR, LF and tab become a single space before trimming and truncation. The
            // template check then runs on the stored form.
            var value = PosPrintDocs.JsTrim(ValueBreaks().Replace(raw2, " "));
            if (value.Length > c.CodeValueChars) value = value[..c.CodeValueChars];
            if (CodeTemplateError(kind, value, c) != null) continue;
            // Any place other than exactly "top", absent included, becomes "bottom". Size and
            // align fall back to null when they are not in the catalog lists.
            var place = PosPrintDocs.StrOf(o["place"]) == "top" ? "top" : "bottom";
            var caption = CleanCaption(o["caption"], c);
            var sizeS = PosPrintDocs.StrOf(o["size"]);
            string? size = sizeS != null && c.CodeSize.Contains(sizeS) ? sizeS : null;
            var alignS = PosPrintDocs.StrOf(o["align"]);
            string? align = alignS != null && c.Align.Contains(alignS) ? alignS : null;
            outList.Add(new PrintCode(kind, value, place, caption, size, align));
        }
        return outList.Count == 0 ? null : outList;
    }

    // ----- substitution + encoders -----

    public static string EncodeUriComponent(string s)
    {
        var b = new StringBuilder();
        // Works on UTF-8 bytes and leaves only ASCII letters, digits and -_.!~*'() as they are.
        // For example, "a b&é" becomes "a%20b%26%C3%A9" with uppercase hex.
        foreach (byte x in Encoding.UTF8.GetBytes(s))
        {
            char ch = (char)x;
            if (x < 0x80 && (char.IsAsciiLetterOrDigit(ch) || "-_.!~*'()".Contains(ch)))
                b.Append(ch);
            else
                b.Append('%').Append("0123456789ABCDEF"[x >> 4]).Append("0123456789ABCDEF"[x & 0xF]);
        }
        return b.ToString();
    }

    /// {total} is 2dp/no-thousands with a dot on every machine.
    public static string ToFixed2(double d)
    {
        bool neg = d < 0;
        double a = Math.Abs(d);
        // Exact binary value scaled by 100 with round-half-up (ties only at dyadic exacts).
        long bits = BitConverter.DoubleToInt64Bits(a);
        int e = (int)((bits >> 52) & 0x7FFL);
        long m = bits & 0xFFFFFFFFFFFFFL;
        // A zero exponent field means zero or a subnormal, which has no implicit leading bit and
        // uses exponent 1. Subtracting 1075 (bias 1023 plus 52 fraction bits) makes the value
        // exactly m × 2^e.
        if (e == 0) e = 1; else m |= 1L << 52;
        e -= 1075;
        // A non-negative e is an integer and is scaled exactly. Otherwise the remainder decides
        // rounding: 0.125 gives 12.5, which rounds up to 13 and prints "0.13". Because rounding
        // acts on the magnitude, -0.125 gives "-0.13". Callers must pass finite values, as
        // ExpandCode does.
        BigInteger scaled = e >= 0
            ? new BigInteger(m) * BigInteger.Pow(2, e) * 100
            : BigInteger.DivRem(new BigInteger(m) * 100, BigInteger.Pow(2, -e), out var rem)
                is var q && rem * 2 >= BigInteger.Pow(2, -e) ? q + 1 : q;
        // Padding to three digits keeps a leading zero: 50 becomes "050", which prints "0.50".
        string s = scaled.ToString(CultureInfo.InvariantCulture).PadLeft(3, '0');
        string r = s[..^2] + "." + s[^2..];
        // A negative input that rounds to zero, such as -0.001, prints "0.00" with no sign.
        return neg && scaled != 0 ? "-" + r : r;
    }

    public static PrintCodeExpanded? ExpandCode(PrintCode code, PrintCodeVars vars, PrintDocsV2Catalog? cat = null)
    {
        var c = cat ?? Catalog;
        // When the template contains "://", every substituted value is percent-encoded, so an
        // order "#12 A" is inserted as "12%20A".
        bool isUrl = code.Value.Contains("://", StringComparison.Ordinal);
        string ord = vars.Order ?? "";
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["order"] = ord.StartsWith('#') ? ord[1..] : ord,
            ["receipt"] = vars.Receipt ?? "",
            ["total"] = vars.Total is { } t && double.IsFinite(t) ? ToFixed2(t) : "",
            ["table"] = vars.Table ?? "",
            ["location"] = vars.Location ?? "",
            ["locationName"] = vars.LocationName ?? "",
            ["date"] = vars.Date is { } d && IsoDay().IsMatch(d) ? d[..10].Replace("-", "", StringComparison.Ordinal) : "",
            ["reviewUrl"] = vars.ReviewUrl ?? "",
            ["siteUrl"] = vars.SiteUrl ?? "",
            ["customerNo"] = vars.CustomerNo ?? "",
        };
        // Unknown {names} stay in the text unchanged; known names with no value become empty
        // strings.
        string body = PosPrintDocs.JsTrim(VarRx().Replace(code.Value, m =>
            values.TryGetValue(m.Groups[1].Value, out var v) ? (isUrl ? EncodeUriComponent(v) : v) : m.Value));
        if (body.Length == 0) return null;
        switch (code.Kind)
        {
            case "qr":
                if (body.Length > c.QrChars) return null;
                break;
            case "code128":
                if (body.Length > c.Code128Chars || !AsciiPrintable().IsMatch(body)) return null;
                break;
            case "code39":
                if (!Code39Rx(c).IsMatch(body)) return null;
                break;
            case "datamatrix":
                if (body.Length > c.DatamatrixChars) return null;
                break;
            case "ean13":
                // Twelve digits are accepted here and get their check digit appended, so the
                // printed body always has 13 digits.
                if (Ean13Data(body) is not { } ean) return null;
                body = ean;
                break;
        }
        // Module size applies only to qr and datamatrix and defaults to size "m". It is null when
        // the catalog has no entry for that size.
        int? qp = code.Kind is "qr" or "datamatrix" && c.QrModule.TryGetValue(code.Size ?? "m", out int p) ? p : null;
        return new PrintCodeExpanded(code.Kind, body, qp, code.Caption, code.Align);
    }

    public static IReadOnlyList<PrintMarkupLine>? MarkupLines(string text, bool markup, PrintDocsV2Catalog? cat = null)
    {
        var c = cat ?? Catalog;
        // Null means markup is off; an empty text gives an empty list.
        if (!markup) return null;
        if (text.Length == 0) return [];
        var outList = new List<PrintMarkupLine>();
        // Splits on LF only, so a CR stays at the end of its line's text.
        foreach (var raw in text.Split('\n'))
        {
            // A line that equals MarkupRule after trimming becomes a rule entry with empty text.
            if (PosPrintDocs.JsTrim(raw) == c.MarkupRule)
            { outList.Add(new PrintMarkupLine("", null, false, false, true)); continue; }
            string l = raw;
            string? al = null;
            bool b = false, big = false;
            Match mt;
            // Leading tags may be stacked in any order, and a later alignment tag overrides an
            // earlier one. "[c][b]Total" gives text "Total", centered and bold. A space before a
            // tag stops the stripping.
            while ((mt = MarkupTag().Match(l)) is { Success: true })
            {
                l = l[mt.Value.Length..];
                switch (mt.Groups[1].Value)
                {
                    case "b": b = true; break;
                    case "2": big = true; break;
                    default: al = mt.Groups[1].Value; break;
                }
            }
            // The text after the tags is kept untrimmed; single-letter alignment codes map to
            // words, and no alignment tag gives null.
            outList.Add(new PrintMarkupLine(l,
                al switch { "l" => "left", "c" => "center", "r" => "right", _ => null },
                b, big, false));
        }
        return outList;
    }

    /// <summary>
    /// A non-string gives ""; otherwise the value is trimmed and cut to max characters.
    /// </summary>
    private static string S(JsonNode? v, int max) =>
        PosPrintDocs.StrOf(v) is not { } s ? "" : (PosPrintDocs.JsTrim(s) is var t && t.Length <= max ? t : t[..max]);

    /// <summary>
    /// Rounds with JsRound, then holds the result inside the range; with range (0, 10), 12.6
    /// becomes 10.
    /// </summary>
    private static int Clamp(double v, (int min, int max) r) => (int)Math.Min(r.max, Math.Max(r.min, PosPrintDocs.JsRound(v)));

    /// <summary>
    /// Case-sensitive set of the two keys fallback and autoWhen, both of which SanitizeDoc builds
    /// as single objects.
    /// </summary>
    public static readonly IReadOnlySet<string> ReplaceWhole = new HashSet<string>(StringComparer.Ordinal) { "fallback", "autoWhen" };

    public static PrintDocV2Settings SanitizeDoc(string kind, JsonNode? raw, PosPrintDocCatalog? catalog = null)
    {
        // Any non-object, null included, gives the shared empty settings.
        if (raw is not JsonObject o) return PrintDocV2Settings.Empty;
        var cc = catalog ?? PosPrintDocCatalog.Current;
        var c = cc.V2;

        PrintDocFallback? fallback = null;
        if (o["fallback"] is JsonObject fb)
        {
            // A fallback exists only when deviceId is non-empty after trimming; an empty bridgeId
            // or name is stored as null.
            var did = S(fb["deviceId"], 120);
            if (did.Length > 0)
            {
                var brg = S(fb["bridgeId"], 120);
                var nm = S(fb["name"], 80);
                fallback = new PrintDocFallback(did, brg.Length > 0 ? brg : null, nm.Length > 0 ? nm : null);
            }
        }

        PrintDocAutoWhen? whenObj = null;
        if (o["autoWhen"] is JsonObject wo)
        {
            // A filter keeps only the allowed values, once each; an absent or non-array key is no filter.
            IReadOnlyList<string>? Subset(string key, IReadOnlyList<string> allowed) =>
                wo[key] is JsonArray a ? [.. a.Select(PosPrintDocs.StrOf).OfType<string>().Where(allowed.Contains).Distinct()] : null;
            // An empty array, or one whose values are all disallowed, gives an empty list, not
            // null. Decide then rejects every event on that filter.
            whenObj = new PrintDocAutoWhen(
                Subset("channels", cc.Enums.Channels), Subset("payMethods", c.PayMethods),
                PosPrintDocs.BoolOf(wo["skipIfDigital"]), PosPrintDocs.BoolOf(wo["ask"]));
        }

        PrintDocKitchen? kitchen = null;
        if (o["kitchen"] is JsonObject ko)
        {
            string? AllowedStr(string key, IReadOnlyList<string> allowed) =>
                PosPrintDocs.StrOf(ko[key]) is { } s && allowed.Contains(s) ? s : null;

            var ks = new PrintDocKitchen(
                AllowedStr("sort", c.KitchenSort), AllowedStr("split", c.KitchenSplit),
                PosPrintDocs.BoolOf(ko["mergeSame"]), PosPrintDocs.BoolOf(ko["cutByCourse"]),
                AllowedStr("changes", c.KitchenChanges), PosPrintDocs.BoolOf(ko["count"]),
                AllowedStr("modifiers", c.KitchenModifiers));
            // All-null kitchen options are dropped rather than stored, when the record reports
            // IsEmpty.
            if (!ks.IsEmpty) kitchen = ks;
        }

        IReadOnlyList<KeyValuePair<string, bool>>? blocks = null;
        var def = c.Def(kind);
        // Blocks are read in the catalog's order for this kind. Unknown ids and non-boolean values
        // are ignored, and a kind without blocks ignores the object.
        if (o["blocks"] is JsonObject bobj && def.Blocks.Count > 0)
        {
            var list = new List<KeyValuePair<string, bool>>();
            foreach (var b in def.Blocks)
                if (PosPrintDocs.BoolOf(bobj[b.Id]) is { } on)
                    list.Add(new KeyValuePair<string, bool>(b.Id, on));
            if (list.Count > 0) blocks = list;
        }

        // Numbers must be finite and are clamped to catalog ranges; strings outside the allowed
        // lists, and non-boolean flags (per BoolOf), become null.
        return new PrintDocV2Settings
        {
            Codes = SanitizeCodes(o["codes"], c),
            Markup = PosPrintDocs.BoolOf(o["markup"]),
            FeedTop = PosPrintDocs.NumOf(o["feedTop"]) is { } ft && double.IsFinite(ft) ? Clamp(ft, c.FeedTop) : null,
            Fallback = fallback,
            AutoWhen = whenObj,
            PrepLead = PosPrintDocs.NumOf(o["prepLead"]) is { } pl && double.IsFinite(pl) ? Clamp(pl, c.PrepLead) : null,
            Beep = PosPrintDocs.BoolOf(o["beep"]),
            Drawer = PosPrintDocs.BoolOf(o["drawer"]),
            Cut = PosPrintDocs.StrOf(o["cut"]) is { } cut && c.Cut.Contains(cut) ? cut : null,
            Kitchen = kitchen,
            Blocks = blocks,
        };
    }

    // ----- auto-print decision -----

    public static PrintDocAutoDecision Decide(IReadOnlyList<string> on, PrintDocAutoWhen? when, PrintDocAutoEvent ev, PrintDocsV2Catalog? cat = null)
    {
        var c = cat ?? Catalog;
        // Checks run in a fixed order, and the first failure names the reason: event-off, channel,
        // payMethod, digital, then ask, else auto.
        if (!on.Contains(ev.Event)) return new PrintDocAutoDecision(false, false, "event-off");
        var w = when ?? new PrintDocAutoWhen(null, null, null, null);
        // A missing channel fails any channel filter, even an empty one.
        if (w.Channels != null && (ev.Channel == null || !w.Channels.Contains(ev.Channel)))
            return new PrintDocAutoDecision(false, false, "channel");
        if (w.PayMethods != null)
        {
            // A non-empty method outside the catalog counts as "other", so a filter listing
            // "other" accepts it. A null or empty method never passes a pay filter.
            string? pm = ev.PayMethod is { Length: > 0 } p ? (c.PayMethods.Contains(p) ? p : "other") : null;
            if (pm == null || !w.PayMethods.Contains(pm))
                return new PrintDocAutoDecision(false, false, "payMethod");
        }
        if (w.SkipIfDigital == true && ev.DigitalReceiptSent == true)
            return new PrintDocAutoDecision(false, false, "digital");
        // Ask is reached only after every filter passes, and it takes precedence over printing at
        // once.
        if (w.Ask == true) return new PrintDocAutoDecision(false, true, "ask");
        return new PrintDocAutoDecision(true, false, "auto");
    }

    /// prepLead>0 → run at dueAt−prepLead (held); dueAt already past / unparseable /
    /// absent → now.
    public static (DateTimeOffset At, bool Held) PrepAt(int? prepLead, string? dueAt, DateTimeOffset now)
    {
        // No lead, zero or negative lead, or no due time means run now without holding.
        if (prepLead is not > 0 || dueAt == null) return (now, false);
        // A string without an offset is read as UTC, and the parsed result is converted to UTC.
        if (!DateTimeOffset.TryParse(dueAt, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var due))
            return (now, false);
        var at = due.AddMinutes(-prepLead.Value);
        // With due 12:30Z, lead 20 and now 12:00Z, the result is 12:10 and held. If now is 12:15,
        // it is now and not held.
        return at <= now ? (now, false) : (at, true);
    }

    /// <summary>
    /// Falls back step by step: red, then invert when red is unsupported, then bold when invert is
    /// also unsupported. Any unknown style gives plain.
    /// </summary>
    public static string ModifierStyle(string want, bool red, bool invert) => want switch
    {
        "red" when !red => ModifierStyle("invert", red, invert),
        "red" => "red",
        "invert" when invert => "invert",
        "invert" => "bold",
        "bold" => "bold",
        _ => "plain",
    };
}
