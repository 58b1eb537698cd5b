// Print-docs sanitizer; mirrors assets/print-docs.c.js.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Print;

public static partial class PosPrintDocs
{
    /// <summary>
    /// Turns a loosely typed JSON print-settings object into typed records, dropping any value
    /// whose JSON type, shape or range does not fit the catalog reached through C. Sanitize walks
    /// the top-level object: first the image table keyed by id, then the per-workspace and
    /// per-device docs maps, then the root docs map. Each docs map passes only kinds the catalog
    /// defines to SanitizeSettings, which cleans each field group and then hands the object to
    /// PosPrintDocsV2.SanitizeDoc. Small helpers reproduce JavaScript trimming, typeof checks,
    /// Number() and Math.round, so numbers and strings are judged by JavaScript rules rather than
    /// .NET defaults.
    /// </summary>
    public const string Section = "printDocs";

    /// <summary>`^(pos|kitchen|delivery|money|hotel|system)\.[a-z][a-z0-9-]*$` — §3.2.</summary>
    [GeneratedRegex(@"^(pos|kitchen|delivery|money|hotel|system)\.[a-z][a-z0-9-]*\z")]
    internal static partial Regex KindRx();

    /// <summary>`^img_[A-Za-z0-9]{1,24}$` — §3.3.</summary>
    [GeneratedRegex(@"^img_[A-Za-z0-9]{1,24}\z")]
    public static partial Regex ImageIdRx();

    /// <summary>The workspace/device key shape, applied before the value.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,120}\z")]
    internal static partial Regex KeyRx();

    /// <summary>`^[a-z]{2,3}(-[A-Za-z0-9]{2,8})?$` — the flow-wide escape hatch.</summary>
    [GeneratedRegex(@"^[a-z]{2,3}(-[A-Za-z0-9]{2,8})?\z")]
    internal static partial Regex LangRx();

    /// <summary>Bare base64 payload of an image.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9+/]+=*\z")]
    private static partial Regex B64Rx();

    /// <summary>
    /// A property, not a field, so every use re-reads PosPrintDocCatalog.Current; nothing here
    /// holds its own copy of the catalog.
    /// </summary>
    private static PosPrintDocCatalog C => PosPrintDocCatalog.Current;

    // ── JsTrim ───────────────────────────────────────────────────────────
    // Exactly JS String.prototype.trim()'s WhiteSpace + LineTerminator set.
    // Char.IsWhiteSpace alone diverges (U+0085 in, BOM out), so a `docs`
    // string trims exactly like print-docs.c.js.

    internal static bool IsJsSpace(char c) => c is (>= '\t' and <= '\r') or ' '
        or '\u00A0' or '\u1680' or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029'
        or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';

    internal static string JsTrim(string s) => JsTrimEnd(JsTrimStart(s));

    internal static string JsTrimStart(string s)
    {
        var i = 0;
        while (i < s.Length && IsJsSpace(s[i])) i++;
        // Returns the same instance when nothing was trimmed, so the common case allocates
        // nothing.
        return i == 0 ? s : s[i..];
    }

    internal static string JsTrimEnd(string s)
    {
        var n = s.Length;
        while (n > 0 && IsJsSpace(s[n - 1])) n--;
        return n == s.Length ? s : s[..n];
    }

    /// <summary>
    /// Cuts by UTF-16 char count, not by code points or bytes.
    /// </summary>
    private static string Slice(string s, int max) => s.Length <= max ? s : s[..max];

    // ── JS value model over JsonNode ─────────────────────────────────────
    // Mirrors the sanitizer's JS checks: typeof x === 'string', typeof v ===
    // 'number', typeof v === 'boolean'.

    internal static string? StrOf(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Only a JSON number counts; a numeric string such as "3" gives null here, unlike JsNumber.
    /// </summary>
    internal static double? NumOf(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? NumberOf(v) : null;

    /// <summary>A JS number from a numeric node: doubles straight, other
    /// numeric kinds through their invariant JSON printing.</summary>
    internal static double NumberOf(JsonValue v) =>
        v.TryGetValue<double>(out var d) ? d : double.Parse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only JSON true and false map to a bool; strings such as "true" and the numbers 0 and 1 give
    /// null.
    /// </summary>
    internal static bool? BoolOf(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => (bool?)null,
        } : null;

    /// <summary>
    /// JS Math.round for finite doubles: round half toward +∞.
    /// </summary>
    internal static double JsRound(double d) => Math.Floor(d + 0.5);

    /// <summary>
    /// JS `Number(x)` for the kinds the sanitizer's `const n = Number(v)`
    /// handles.
    /// </summary>
    internal static double JsNumber(JsonNode? n)
    {
        // A missing property and JSON null both arrive as a null node and give 0.
        if (n is null) return 0;
        // Arrays and objects give NaN, so every range check that follows fails.
        if (n is not JsonValue v) return double.NaN;
        switch (v.GetValueKind())
        {
            case JsonValueKind.Number: return NumberOf(v);
            case JsonValueKind.True: return 1;
            case JsonValueKind.False: return 0;
            case JsonValueKind.String:
            {
                // Trim JS whitespace, ''→0, otherwise an invariant float parse.
                var t = JsTrim(v.GetValue<string>());
                // A string that is empty or all whitespace gives 0, as in JavaScript Number("  ").
                if (t.Length == 0) return 0;
                // "1e3" parses to 1000 and "abc" gives NaN.
                return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN;
            }
            default: return double.NaN;
        }
    }

    /// <summary>
    /// Anything that is not a string becomes "", which callers read as absent; trimming runs before
    /// the length cap, so edge spaces do not count against max.
    /// </summary>
    private static string Str(JsonNode? n, int max) =>
        Slice(JsTrim(StrOf(n) ?? ""), max);

    // ── text ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Sanitize a free-text block (§3.2 `text`): strings only; CRLF→LF,
    /// tabs to spaces and trailing whitespace trimmed per line, blank edge
    /// lines dropped, then the catalog's line and char caps.
    /// </summary>
    public static string? SanitizeText(JsonNode? raw) => StrOf(raw) is { } s ? SanitizeText(s) : null;

    /// <summary>The text sanitizer proper, over an already-known string.</summary>
    public static string SanitizeText(string raw)
    {
        // CRLF is replaced before a lone CR, so "a\r\n\r\nb" splits into "a", "", "b" rather than
        // gaining extra blank lines. Only line ends are trimmed, so leading indentation is kept.
        var lines = raw.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Select(l => JsTrimEnd(l.Replace('\t', ' '))).ToList();
        // Leading and trailing blank lines are skipped, but blank lines between text are kept.
        var start = 0;
        while (start < lines.Count && JsTrim(lines[start]).Length == 0) start++;
        var end = lines.Count;
        while (end > start && JsTrim(lines[end - 1]).Length == 0) end--;
        // The line cap applies after the blank edges are dropped. The char cap comes last and can
        // cut mid-line, and an all-blank input yields "" rather than null.
        var kept = lines.Skip(start).Take(end - start).Take(C.Limits.TextLines);
        return Slice(string.Join("\n", kept), C.Limits.TextChars);
    }

    // ── printer / docs block ─────────────────────────────────────────────

    private static PrintDocPrinter? CleanPrinter(JsonNode? raw)
    {
        // A non-object printer, or a mode that is missing or outside the catalog enum, drops the
        // whole printer.
        if (raw is not JsonObject o) return null;
        var mode = StrOf(o["mode"]);
        if (mode is null || !C.Enums.PrinterMode.Contains(mode)) return null;
        var deviceId = Str(o["deviceId"], 120);
        var bridgeId = Str(o["bridgeId"], 120);
        var groupId = Str(o["groupId"], 120);
        var name = Str(o["name"], 80);
        // A device route needs a device id and a group route needs a group id; if either is blank
        // after trimming, the printer is dropped.
        if (mode == "device" && deviceId.Length == 0) return null;
        if (mode == "group" && groupId.Length == 0) return null;
        // Only device and fiscal keep the bridge id and name. Group keeps only its group id, and
        // any other catalog mode keeps only the mode.
        return mode switch
        {
            "device" => new PrintDocPrinter(mode, deviceId, bridgeId.Length > 0 ? bridgeId : null, null,
                name.Length > 0 ? name : null),
            // A fiscal route without a device id keeps only the mode.
            "fiscal" => deviceId.Length > 0
                ? new PrintDocPrinter(mode, deviceId, bridgeId.Length > 0 ? bridgeId : null, null, name.Length > 0 ? name : null)
                : new PrintDocPrinter(mode),
            "group" => new PrintDocPrinter(mode, GroupId: groupId),
            _ => new PrintDocPrinter(mode), // "select"
        };
    }

    private static string? CleanImageRef(JsonNode? n)
    {
        var s = StrOf(n);
        // Accepts a catalog keyword or any well-formed img_ id; it does not check that the id
        // exists in the image table.
        return s is not null && (C.Enums.ImageRef.Contains(s) || ImageIdRx().IsMatch(s)) ? s : null;
    }

    /// <summary>Sanitize one settings doc (§3.2, except `mirror`/`setImage`, prefs-only).</summary>
    public static PrintDocSettings SanitizeSettings(string kind, JsonNode? raw)
    {
        // A non-object yields PrintDocSettings.Empty rather than null.
        if (raw is not JsonObject o) return PrintDocSettings.Empty;
        // def is null for a kind the catalog does not know, which disables the blocks and auto
        // sections below.
        var def = C.Def(kind);
        var d = new PrintDocSettings
        {
            Enabled = BoolOf(o["enabled"]),
            Printer = CleanPrinter(o["printer"]),
        };
        // Numbers are rounded half toward +∞ (2.5 → 3, -2.5 → -2, unlike Math.Round's 2.5 → 2) and
        // then clamped. With a 1..9 copies range, 12 becomes 9 and 0.4 becomes 1; NaN, infinities
        // and non-numbers become null. Rotate is not rounded: only exactly 0 or 90 is kept.
        d = d with
        {
            Copies = NumOf(o["copies"]) is { } copies && double.IsFinite(copies)
                ? (int?)Math.Min((double)C.Limits.CopiesMax, Math.Max((double)C.Limits.CopiesMin, JsRound(copies)))
                : null,
            FeedBottom = NumOf(o["feedBottom"]) is { } fb && double.IsFinite(fb)
                ? (int?)Math.Min((double)C.Limits.FeedBottomMax, Math.Max((double)C.Limits.FeedBottomMin, JsRound(fb)))
                : null,
            Rotate = NumOf(o["rotate"]) is { } rot && rot is 0 or 90 ? (int?)rot : null,
            Header = SanitizeText(o["header"]),
            Footer = SanitizeText(o["footer"]),
        };

        if (o["font"] is JsonObject fo)
        {
            var size = StrOf(fo["size"]);
            var items = StrOf(fo["items"]);
            var face = StrOf(fo["face"]);
            // Each font field is checked against its own enum on its own, so one bad value drops
            // only that field.
            var f = new PrintDocFont(
                size is not null && C.Enums.FontSize.Contains(size) ? size : null,
                items is not null && C.Enums.ItemsSize.Contains(items) ? items : null,
                face is not null && C.Enums.FontFace.Contains(face) ? face : null);
            if (fo["parts"] is JsonObject po)
            {
                var parts = new List<KeyValuePair<string, string>>();
                // Walks the fixed PartNames list rather than the input keys, so unknown part keys
                // are ignored and the output order never depends on the input.
                foreach (var p in PrintDocFont.PartNames)
                {
                    var pv = StrOf(po[p]);
                    if (pv is not null && C.PartSize.Contains(pv)) parts.Add(new(p, pv));
                }
                if (parts.Count > 0) f = f with { Parts = parts };
            }
            // No font override when nothing survived.
            if (!f.IsEmpty) d = d with { Font = f };
        }

        if (o["byChannel"] is JsonObject bo)
        {
            var channels = new List<KeyValuePair<string, PrintDocTextBlock>>();
            // Only catalog channels are read. A channel is kept when its header or footer is a
            // string, even an all-blank one, because that sanitizes to "", not null.
            foreach (var ch in C.Enums.Channels)
            {
                if (bo[ch] is not JsonObject co) continue;
                var tb = new PrintDocTextBlock(SanitizeText(co["header"]), SanitizeText(co["footer"]));
                if (tb.Header is not null || tb.Footer is not null) channels.Add(new(ch, tb));
            }
            if (channels.Count > 0) d = d with { ByChannel = channels };
        }

        if (o["images"] is JsonObject io)
        {
            // Each slot is cleaned on its own; the images entry is dropped only when both slots
            // are null.
            var iref = new PrintDocImageRefs(CleanImageRef(io["top"]), CleanImageRef(io["bottom"]));
            if (iref.Top is not null || iref.Bottom is not null) d = d with { Images = iref };
        }

        if (o["lang"] is JsonObject lo)
        {
            // Escape hatch: a well-formed tag passes through so a newly
            // installed language's seed isn't sanitized away.
            var prim = StrOf(lo["primary"]);
            // Each tag passes if it is in its catalog list or matches LangRx.
            var sec = StrOf(lo["second"]);
            var l = new PrintDocLang(
                prim is not null && (C.Enums.LangPrimary.Contains(prim) || LangRx().IsMatch(prim)) ? prim : null,
                sec is not null && (C.Enums.LangSecond.Contains(sec) || LangRx().IsMatch(sec)) ? sec : null);
            if (l.Primary is not null || l.Second is not null) d = d with { Lang = l };
        }

        // Block toggles only when the def exists.
        if (o["blocks"] is JsonObject bkO && def is not null)
        {
            var bks = new List<KeyValuePair<string, bool>>();
            // Only block ids from the kind's def are read; non-bool values are skipped.
            foreach (var blk in def.Blocks)
                if (BoolOf(bkO[blk.Id]) is { } on) bks.Add(new(blk.Id, on));
            if (bks.Count > 0) d = d with { Blocks = bks };
        }

        if (o["auto"] is JsonObject ao && ao["on"] is JsonArray arr && def is not null)
        {
            var on = new List<string>();
            foreach (var e in arr)
            {
                var ev = StrOf(e);
                // Keeps catalog events in input order and drops repeats, so ["a","a","x"] gives
                // ["a"] when only "a" is defined.
                if (ev is not null && def.Auto.Contains(ev) && !on.Contains(ev)) on.Add(ev);
            }
            // Unlike the other sections, AutoOn is set even when the list is empty, so a present
            // but empty auto.on differs from a missing one.
            d = d with { AutoOn = on };
        }

        // §3.2 v2: an empty v2 part carries nothing.
        var v2 = PosPrintDocsV2.SanitizeDoc(kind, o, C);
        if (!v2.IsEmpty) d = d with { V2 = v2 };
        return d;
    }

    /// <summary>§3.2 `docs` map: only known kinds, each through SanitizeSettings.</summary>
    private static Dictionary<string, PrintDocSettings> DocsMap(JsonNode? raw)
    {
        var m = new Dictionary<string, PrintDocSettings>(StringComparer.Ordinal);
        if (raw is not JsonObject o) return m;
        foreach (var (kind, node) in o)
            if (C.Def(kind) is not null && node is JsonObject) m[kind] = SanitizeSettings(kind, node);
        return m;
    }

    /// <summary>One image (§3.3); null when JS would drop the value.</summary>
    public static PrintDocImage? SanitizeImage(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // A non-string png becomes "" and is rejected at the check below.
        var png = StrOf(o["png"]) ?? "";
        // The data-URL prefix is removed once, with a case-sensitive match, before the length and
        // base64 checks.
        if (png.StartsWith("data:image/png;base64,", StringComparison.Ordinal))
            png = png["data:image/png;base64,".Length..];
        // JsNumber lets the string "120" count as 120. Rounding comes before the range check, so
        // 0.4 becomes 0 and fails, while 100.5 becomes 101.
        var w = JsRound(JsNumber(o["w"]));
        var h = JsRound(JsNumber(o["h"]));
        if (png.Length == 0 || png.Length > C.Limits.ImageB64 || !B64Rx().IsMatch(png)) return null;
        // The check is written in positive form and then negated, so NaN, which fails every
        // comparison, is rejected too.
        if (!(w > 0 && w <= C.Limits.ImageW && h > 0 && h <= C.Limits.ImageH)) return null;
        var name = Str(o["name"], 60);
        return new PrintDocImage(png, (int)w, (int)h, name.Length > 0 ? name : null);
    }

    /// <summary>§3.4 `paper`; null when neither dimension qualifies.</summary>
    public static PrintDocsPaper? SanitizePaper(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        // Width must equal an allowed value exactly, with no rounding; 80.5 or NaN never matches.
        int? width = NumOf(o["width"]) is { } w && C.Limits.PaperWidths.Any(x => x == w) ? (int)w : null;
        int? chars = NumOf(o["chars"]) is { } c && double.IsFinite(c)
            ? (int?)Math.Min((double)C.Limits.PaperCharsMax, Math.Max((double)C.Limits.PaperCharsMin, JsRound(c)))
            : null;
        // A paper object is returned when at least one dimension survives.
        return width is null && chars is null ? null : new PrintDocsPaper(width, chars);
    }

    /// <summary>Sanitize the whole masters doc (the JS `app.prints`).</summary>
    public static PrintDocsSection? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var images = new Dictionary<string, PrintDocImage>(StringComparer.Ordinal);
        if (o["images"] is JsonObject imgObj)
            foreach (var (id, node) in imgObj)
            {
                // The cap counts only accepted images and follows input order, so once the limit
                // is reached later valid entries are ignored.
                if (images.Count >= C.Limits.Images) break;
                // A bad id is skipped before its value is sanitized.
                if (!ImageIdRx().IsMatch(id)) continue;  // id shape first (JS order)
                if (SanitizeImage(node) is { } img) images[id] = img;
            }
        var byWs = new Dictionary<string, IReadOnlyDictionary<string, PrintDocSettings>>(StringComparer.Ordinal);
        if (o["byWorkspace"] is JsonObject wsObj)
            foreach (var (ws, node) in wsObj)
                if (KeyRx().IsMatch(ws) && node is JsonObject wo)
                    byWs[ws] = DocsMap(wo["docs"]);
        var byDevice = new Dictionary<string, PrintDocsDeviceBranch>(StringComparer.Ordinal);
        if (o["byDevice"] is JsonObject devObj)
            foreach (var (dev, node) in devObj)
                if (KeyRx().IsMatch(dev) && node is JsonObject bo)
                    byDevice[dev] = new PrintDocsDeviceBranch(DocsMap(bo["docs"]), SanitizePaper(bo["paper"]));
        // The root docs map is built last, but it uses the same DocsMap rules as the branches.
        return new PrintDocsSection(images, DocsMap(o["docs"]), byWs, byDevice);
    }
}
