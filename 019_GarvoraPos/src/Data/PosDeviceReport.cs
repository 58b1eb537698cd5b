/*
 * Validates and normalizes the JSON block in which a terminal describes its platform and screens,
 * and derives the editor's views from it. Sanitize is the hub. It checks app and reportedAt, runs
 * each screen through SanitizeScreen, marks exactly one primary screen, keeps only
 * closed-vocabulary values and trimmed text, and refuses any block whose compact UTF-8 form
 * exceeds BlockMaxBytes. Build passes Raw's output from a local snapshot through Sanitize.
 * EditorView and Fingerprint re-sanitize stored blocks, so they can rely on what Sanitize
 * guarantees, such as px on each screen and one primary. Canonical orders keys so that Fingerprint
 * gives equal strings for equal blocks, and Freshness grades an entry's lastSeenAt against a
 * caller-supplied now.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Data;

/// <summary>Device passport: the block a terminal reports about its own hardware.
/// Closed vocabularies, only what describes the device, a 4096-byte block,
/// refuse rather than repair.</summary>
public static class PosDeviceReport
{
    /// <summary>
    /// Apps gates the whole block: an unknown app makes Sanitize return null. The other lists
    /// filter single fields: an unknown platform becomes "other", an unknown role becomes "free",
    /// an unknown type is dropped and an unknown form is derived from the screens.
    /// </summary>
    public static readonly string[] Apps = { "pos", "customerDisplay" };
    public static readonly string[] Platforms = { "web", "android", "windows", "linux", "ios", "macos", "other" };
    public static readonly string[] Types = { "pc", "posTerminal", "tablet", "phone", "dualScreenTerminal", "tv", "other" };
    public static readonly string[] Forms = { "phone", "touch", "desktop" };
    public static readonly string[] Roles = { "cashier", "customer", "free" };
    public static readonly string[] Kinds = { "pos", "posWithCustomerScreen", "customerScreen" };
    /// <summary>
    /// Counted after invalid screens are skipped, so up to eight valid screens survive even if
    /// earlier entries were rejected.
    /// </summary>
    public const  int               MaxScreens = 8;
    /// <summary>
    /// Kind consults this prefix only when there is no device block at all.
    /// </summary>
    public const  string            DisplayIdPrefix = "cd_";
    /// <summary>
    /// Compared against the UTF-8 byte count of the compact JSON, not the character count.
    /// </summary>
    public const  int               BlockMaxBytes = 4096;
    public static readonly TimeSpan RewriteMin = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan StableFor = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions Compact = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    // ---- Sanitize: inbound, defensive. null ⇒ refuse, touch nothing ----

    // JavaScript's \s. Char.IsWhiteSpace would also match \x0085.
    private static bool JsSpace(char c) => c is '\t' or '\n' or '\v' or '\f' or '\r' or ' ' or '\u00A0'
                                                or '\u1680' or (>= '\u2000' and <= '\u200A') or '\u2028' or '\u2029'
                                                or '\u202F' or '\u205F' or '\u3000' or '\uFEFF';

    /// <summary>The string value of n, or null for any other kind.</summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>A finite number, or null.</summary>
    private static double? Num(JsonNode? n) =>
        n is JsonValue v && v.GetValueKind() == JsonValueKind.Number
        && double.TryParse(v.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
        && double.IsFinite(d) ? d : null;

    /// <summary>true or false only; every other kind is null.</summary>
    private static bool? Bool(JsonNode? n) => n is JsonValue v ? v.GetValueKind() switch
    { JsonValueKind.True => true, JsonValueKind.False => false, _ => null } : null;

    /// <summary>JavaScript's Math.round: halves round up.</summary>
    private static double JsRound(double v) => Math.Floor(v + 0.5);

    /// <summary>A number rounded to an integer in [lo,hi], else null.</summary>
    private static int? IntIn(JsonNode? n, int lo, int hi)
    {
        // Rounds before the range check, so 0.6 with lo 1 becomes 1 and passes, while 0.4 becomes
        // 0 and is refused; -2.5 rounds to -2.
        if (Num(n) is not { } d || JsRound(d) < lo || JsRound(d) > hi) return null;
        return (int)JsRound(d);
    }

    /// <summary>A number in [lo,hi] rounded to digits decimals, else null.</summary>
    private static double? NumIn(double? v, double lo, double hi, int digits) =>
        v is { } d && d >= lo && d <= hi
            ? JsRound(d * Math.Pow(10, digits)) / Math.Pow(10, digits)
            : null;

    /// <summary>
    /// Accepts any string DateTimeOffset.TryParse reads under the invariant culture; a string
    /// without an offset is taken as UTC.
    /// </summary>
    private static bool IsIso(JsonNode? n) =>
        Str(n) is { } s && s.Length > 0 && DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _);

    // ---- Shape ----

    internal static string? Text(JsonNode? n, int max)
    {
        // Non-strings give null, so a number sent for a text field is dropped rather than
        // converted.
        if (Str(n) is not { } s) return null;
        var sp = new StringBuilder(s.Length);
        bool d = false;
        foreach (char c in s)
        {
            // Control characters, DEL and JavaScript whitespace all mark a gap; the character
            // itself is never copied.
            if (c <= '\u001F' || c == '\u007F' || JsSpace(c)) d = true;
            else { if (d && sp.Length > 0) sp.Append(' '); d = false; sp.Append(c); }
        }
        var out_ = new StringBuilder();
        int cnt = 0;
        // The cut counts code points on the collapsed text, so a surrogate pair is never split.
        // Example: "  a\t\tb " collapses to "a b"; with max 2 this keeps "a ", which trims to "a".
        foreach (Rune r in sp.ToString().EnumerateRunes()) // code points, as [...].slice(0, max)
        {
            if (cnt++ >= max) break;
            out_.Append(r.ToString());
        }
        // Trim removes a space left at the cut; it also strips U+0085 at the ends, which the loop
        // keeps.
        string t = out_.ToString().Trim();
        // An all-whitespace or empty result is null, so callers omit the field instead of storing
        // "".
        return t.Length > 0 ? t : null;
    }

    /// <summary>
    /// Both sides must be numbers that round into 1..16384; if either fails, the whole size is
    /// null.
    /// </summary>
    private static (int W, int H)? Size(JsonNode? n)
    {
        if (n is not JsonObject o) return null;
        int? w = IntIn(o["w"], 1, 16384), h = IntIn(o["h"], 1, 16384);
        return w is { } W && h is { } H ? (W, H) : null;
    }

    private static JsonObject Wh(int w, int h) => new() { ["w"] = w, ["h"] = h };

    /// <summary>
    /// -0.0 also passes the integral test and is stored as int 0.
    /// </summary>
    private static JsonNode Number(double d) => d == Math.Floor(d) && Math.Abs(d) < 2147483647
        ? JsonValue.Create((int)d)!          // JSON.stringify of an integral double never prints a point
        : JsonValue.Create(d)!;              // shortest round trip, like System.Text.Json's own double writer

    /// <summary>
    /// Returns null when no pixel size can be found or derived, which makes Sanitize skip the
    /// screen.
    /// </summary>
    private static JsonObject? SanitizeScreen(JsonNode? raw)
    {
        if (raw is not JsonObject o) return null;
        var px = Size(o["px"]);
        double? scale = NumIn(Num(o["scale"]), 0.5, 8, 3);
        var logical = Size(o["logical"]);
        // Example: logical 1280×800 at scale 1.5 gives px 1920×1200.
        if (px is null && logical is { } l && scale is { } sc) px = ((int)JsRound(l.W * sc), (int)JsRound(l.H * sc));
        if (px is null) return null;
        // Example: px 2560 wide and logical 1280 wide give scale 2; a ratio outside 0.5..8 leaves
        // scale null.
        if (scale is null && logical is { } l2) scale = NumIn(px.Value.W / (double)l2.W, 0.5, 8, 3);
        // Logical size is always recomputed from px and scale, so a reported logical that
        // disagrees is replaced, and without a scale it is dropped. Example: px 1920×1080 at 1.25
        // gives 1536×864.
        logical = scale is { } s2 ? ((int)JsRound(px.Value.W / s2), (int)JsRound(px.Value.H / s2)) : null;

        var s = new JsonObject { ["px"] = Wh(px.Value.W, px.Value.H) };
        if (scale is { } sf) s["scale"] = Number(sf);
        // dpi is kept only in 40..1000 and rounded to a whole number.
        if (NumIn(Num(o["dpi"]), 40, 1000, 0) is { } dpi && dpi != 0) s["dpi"] = Number(dpi);
        if (logical is { } lg) s["logical"] = Wh(lg.W, lg.H);
        // Orientation falls back to the logical size if known, else px; a square screen counts as
        // landscape.
        int W = logical?.W ?? px.Value.W, H = logical?.H ?? px.Value.H;
        s["orientation"] = Str(o["orientation"]) is { } ori && (ori == "landscape" || ori == "portrait") ? ori : W >= H ? "landscape" : "portrait";
        if (Bool(o["touch"]) is { } t) s["touch"] = t;
        // Only true is kept; a false primary is simply left out.
        if (Bool(o["primary"]) is true) s["primary"] = true;
        s["role"] = Str(o["role"]) is { } r && Roles.Contains(r) ? r : "free";
        // One decimal: 15.64 becomes 15.6; values outside 1..120 are dropped.
        if (NumIn(Num(o["diagonalIn"]), 1, 120, 1) is { } d2 && d2 != 0) s["diagonalIn"] = Number(d2);
        if (Text(o["model"], 60) is { } m) s["model"] = m;
        return s;
    }

    /// <summary>The logical size when known, else the pixel size.</summary>
    private static (int W, int H) RefSize(JsonObject screen) =>
        Size(screen["logical"]) is { } l ? l : Size(screen["px"])!.Value;

    /// <summary>
    /// Called only with a non-empty list. The main screen is the first cashier screen, else the
    /// first primary, else the first. It is desktop unless its touch is true; a touch screen whose
    /// shorter side is under 600 is a phone. So touch 390×844 is phone and touch 1280×800 is touch.
    /// </summary>
    private static string DeriveForm(List<JsonObject> screens)
    {
        var main = screens.FirstOrDefault(s => Str(s["role"]) == "cashier")
                ?? screens.FirstOrDefault(s => Bool(s["primary"]) == true)
                ?? screens[0];
        var (w, h) = RefSize(main);
        return Bool(main["touch"]) != true ? "desktop" : Math.Min(w, h) < 600 ? "phone" : "touch";
    }

    public static JsonObject? Sanitize(JsonNode? raw)
    {
        if (raw is not JsonObject b) return null;
        // An unknown or missing app refuses the whole block, unlike other unknown values.
        if (Str(b["app"]) is not { } app || !Apps.Contains(app)) return null;
        if (!IsIso(b["reportedAt"])) return null;

        // Non-object entries and screens that fail SanitizeScreen are skipped before Take.
        var screens = (b["screens"] as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Select(SanitizeScreen).OfType<JsonObject>().Take(MaxScreens).ToList();
        // A block with no usable screen is refused.
        if (screens.Count == 0) return null;

        int primary = screens.FindIndex(s => Bool(s["primary"]) == true);
        string mainRole = app == "customerDisplay" ? "customer" : "cashier";
        // The first screen flagged primary wins; otherwise the first screen with the app's main
        // role; otherwise index 0, since Max turns FindIndex's -1 into 0.
        int primaryIdx = primary >= 0 ? primary : Math.Max(0, screens.FindIndex(s => Str(s["role"]) == mainRole));
        // After this loop exactly one screen carries primary; later flagged screens lose the flag.
        for (int i = 0; i < screens.Count; i++)
            if (i == primaryIdx) screens[i]["primary"] = true;
            else screens[i].Remove("primary");

        var d = new JsonObject
        {
            ["v"] = 1,
            ["app"] = app,
            ["platform"] = Str(b["platform"]) is { } pl && Platforms.Contains(pl) ? pl : "other",
        };
        if (Str(b["type"]) is { } ty && Types.Contains(ty)) d["type"] = ty;
        d["form"] = Str(b["form"]) is { } f && Forms.Contains(f) ? f : DeriveForm(screens);

        // os is kept only when its name survives Text; a version alone is dropped.
        if (b["os"] is JsonObject os && Text(os["name"], 40) is { } on)
        {
            var bosObj = new JsonObject { ["name"] = on };
            if (Text(os["version"], 40) is { } ov) bosObj["version"] = ov;
            d["os"] = bosObj;
        }
        // Reads the sanitized platform, so a browser on a platform outside the list, now "other",
        // is dropped.
        if (Str(d["platform"]) == "web" && b["browser"] is JsonObject browser && Text(browser["name"], 40) is { } bn)
        {
            var br = new JsonObject { ["name"] = bn };
            if (Text(browser["version"], 40) is { } bv) br["version"] = bv;
            d["browser"] = br;
        }
        foreach (var k in new[] { "manufacturer", "model" })
            if (Text(b[k], 60) is { } v) d[k] = v;
        if (Text(b["appVersion"], 40) is { } av) d["appVersion"] = av;
        // Raised to at least the kept count: a claimed 1 with two kept screens is stored as 2.
        if (IntIn(b["screenCount"], 1, 16) is { } sc) d["screenCount"] = Math.Max(sc, screens.Count);
        if (Bool(b["screensComplete"]) is { } sc2) d["screensComplete"] = sc2;
        d["screens"] = new JsonArray(screens.ToArray());

        if (b["window"] is JsonObject win && IntIn(win["w"], 1, 16384) is { } ww && IntIn(win["h"], 1, 16384) is { } wh)
        {
            // Presence is checked separately so that an explicit but invalid screen, such as null
            // or 9, drops the window instead of being read as absent. With three kept screens,
            // screen 3 drops it too.
            bool screenProvided = win.ContainsKey("screen");
            int? ws = screenProvided ? IntIn(win["screen"], 0, 7) : null;
            // A window whose screen index points at no kept screen is dropped whole.
            if (!(screenProvided && (ws is null || ws >= screens.Count)))
            {
                var out_ = Wh(ww, wh);
                if (ws is { } wx) out_["screen"] = wx;
                if (Bool(win["fullscreen"]) is { } fs) out_["fullscreen"] = fs;
                d["window"] = out_;
            }
        }

        // Copied as sent, not reformatted to one time format.
        d["reportedAt"] = Str(b["reportedAt"])!;

        // Backstop: never store more than BlockMaxBytes.
        if (Bytes(d) > BlockMaxBytes) return null;
        return d;
    }

    public static int Bytes(JsonNode n) => Encoding.UTF8.GetByteCount(n.ToJsonString(Compact));

    // ---- Kind ----

    public static string Kind(JsonObject? device, string? entryId = null)
    {
        // An app of customerDisplay decides first; the id prefix matters only when device is null,
        // so a pos block under a cd_ id stays pos.
        if (Str(device?["app"]) == "customerDisplay" || (device is null && (entryId ?? "").StartsWith(DisplayIdPrefix, StringComparison.Ordinal)))
            return "customerScreen";
        // Any screen with the customer role makes the terminal a POS with a customer screen.
        if (device?["screens"] is JsonArray screens &&
            screens.Any(s => Str(s?["role"]) == "customer")) return "posWithCustomerScreen";
        return "pos";
    }

    // ---- Freshness ----

    /// <summary>every number comes from now(), never the block's own clock</summary>
    public static string Freshness(JsonObject? entry, DateTimeOffset now)
    {
        // Retired entries are hidden regardless of age.
        if (Str(entry?["status"]) == "retired") return "hidden";
        // A missing or unparseable lastSeenAt hides the entry.
        if (Str(entry?["lastSeenAt"]) is not { } seen
            || !DateTimeOffset.TryParse(seen, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset last))
            return "hidden";
        // A lastSeenAt in the future gives a negative age and reads as fresh. Bounds are
        // inclusive: 3 days is idle, and exactly 14 days is still idle.
        var age = now - last;
        return age <= TimeSpan.FromDays(1) ? "fresh"
             : age <= TimeSpan.FromDays(14) ? "idle"
             : age <= TimeSpan.FromDays(90) ? "stale"
             : "hidden";
    }

    // ---- The editor's view ----

    /// <summary>The pixel size, plus the scale as a percentage when known.</summary>
    private static string Label(JsonObject s)
    {
        // Needs px, so it is called only on sanitized screens. Example: px 1920×1080 at scale 1.25
        // gives "1920×1080, 125 %".
        var (px, py) = Size(s["px"])!.Value;
        string baseS = px + "×" + py;
        return Num(s["scale"]) is { } sc ? baseS + ", " + (int)JsRound(sc * 100) + " %" : baseS;
    }

    /// <summary>The editor's view of an entry's block.</summary>
    public static JsonObject EditorView(string entryId, JsonObject? entry, DateTimeOffset now)
    {
        // The stored block is sanitized again, so one that no longer passes is shown as having no
        // passport.
        var device = Sanitize(entry?["device"]);
        // entryId lets a cd_ entry without a valid block still show as a customer screen.
        string kind = Kind(device, entryId);
        var view = new JsonObject
        {
            ["kind"] = kind,
            ["form"] = Str(device?["form"]),
            ["freshness"] = Freshness(entry, now),
            ["hasPassport"] = device is not null,
        };
        // The empty view carries the same keys as a full one, set to null, empty or false.
        if (device is null)
        {
            view["summary"] = null;
            view["screens"] = new JsonArray();
            view["preview"] = null;
            view["partial"] = false;
            return view;
        }

        // Sanitize guarantees screens is a non-empty array.
        var screens = device["screens"]!.AsArray().OfType<JsonObject>().ToList();
        string mainRole = kind == "customerScreen" ? "customer" : "cashier";
        // Prefers the main role over the primary flag, the reverse of Sanitize's choice. First
        // cannot fail because Sanitize always marks one primary.
        var primary = screens.FirstOrDefault(s => Str(s["role"]) == mainRole)
                   ?? screens.First(s => Bool(s["primary"]) == true);
        // The reported window is the preview when it sits on the main screen;
        // otherwise the main screen's logical size stands in for it.
        JsonObject? win = device["window"] is JsonObject w
            && (!w.ContainsKey("screen") || screens[w["screen"]!.GetValue<int>()] == primary)
            ? Wh(w["w"]!.GetValue<int>(), w["h"]!.GetValue<int>())
            : Size(primary["logical"]) is { } l ? Wh(l.W, l.H) : null;
        // A square preview counts as landscape.
        if (win is not null) win["orientation"] = (int)win["w"]! >= (int)win["h"]! ? "landscape" : "portrait";

        view["summary"] = Label(primary);
        view["screens"] = new JsonArray(screens.Select(s => (JsonNode)new JsonObject
        {
            ["label"] = Label(s),
            ["role"] = Str(s["role"]),
            ["logical"] = Size(s["logical"]) is { } l ? l.W + "×" + l.H : null,
            ["touch"] = Bool(s["touch"]),
        }).ToArray());
        view["preview"] = win;
        // Partial when the block says its list is incomplete, or when it reports more screens than
        // were kept. For example, a screenCount of 3 with two kept screens is partial.
        view["partial"] = Bool(device["screensComplete"]) == false || (IntIn(device["screenCount"], 1, 16) ?? screens.Count) > screens.Count;
        return view;
    }

    // ---- Identity ----

    /// <summary>Compact JSON with keys in ordinal order, so equal blocks print alike.</summary>
    public static string Canonical(JsonNode? n)
    {
        var sb = new StringBuilder();
        Write(sb, n);
        return sb.ToString();
    }

    /// <summary>
    /// Keys are sorted ordinally, so "Z" sorts before "a". Arrays keep their order, and numbers
    /// print from their double value, so int 2 and double 2.0 both give "2".
    /// </summary>
    private static void Write(StringBuilder sb, JsonNode? n)
    {
        if (n is null) { sb.Append("null"); return; }
        if (n is JsonObject o)
        {
            sb.Append('{');
            bool first = true;
            foreach (var (key, v) in o.OrderBy(kv => kv.Key, StringComparer.Ordinal))
            {
                if (!first) sb.Append(',');
                first = false;
                // Keys go through the serializer with Compact, so their quoting and escaping match
                // the rest of the output.
                sb.Append(JsonSerializer.Serialize(key, Compact)).Append(':');
                Write(sb, v);
            }
            sb.Append('}');
            return;
        }
        if (n is JsonArray list)
        {
            sb.Append('[');
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0) sb.Append(',');
                Write(sb, list[i]);
            }
            sb.Append(']');
            return;
        }
        // Numbers print from their value, so one value always prints one way.
        sb.Append(Num(n) is { } d ? d.ToString("R", CultureInfo.InvariantCulture) : n.ToJsonString(Compact));
    }

    /// <summary>The canonical sanitized block without reportedAt and window.</summary>
    public static string Fingerprint(JsonNode? device)
    {
        // Every block that fails Sanitize gives the same empty fingerprint.
        var clean = Sanitize(device);
        if (clean is null) return "";
        // reportedAt and window change from report to report; without them, the same hardware
        // reported later or with a resized window gives the same string.
        clean.Remove("reportedAt");
        clean.Remove("window");
        return Canonical(clean);
    }

    // ---- Build ----

    /// <summary>Builds the block from a local snapshot and sanitizes it.</summary>
    public static JsonObject? Build(PosDeviceSnapshot s, DateTimeOffset now) => Sanitize(Raw(s, now));

    /// <summary>
    /// Writes the snapshot's values as they are, with no vocabulary or range checks; Build relies
    /// on Sanitize for those.
    /// </summary>
    public static JsonObject Raw(PosDeviceSnapshot s, DateTimeOffset now)
    {
        var d = new JsonObject { ["v"] = 1, ["app"] = s.App, ["platform"] = s.Platform };
        if (s.Type is not null) d["type"] = s.Type;
        if (s.Form is not null) d["form"] = s.Form;
        if (s.OsName is not null)
        {
            var o = new JsonObject { ["name"] = s.OsName };
            if (s.OsVersion is not null) o["version"] = s.OsVersion;
            d["os"] = o;
        }
        if (s.Manufacturer is not null) d["manufacturer"] = s.Manufacturer;
        if (s.Model is not null) d["model"] = s.Model;
        if (s.AppVersion is not null) d["appVersion"] = s.AppVersion;
        // Passed through as is; Sanitize later raises it to at least the number of kept screens.
        if (s.ScreenCount is { } cnt) d["screenCount"] = cnt;
        if (s.ScreensComplete is { } sc2) d["screensComplete"] = sc2;
        var arr = new JsonArray();
        foreach (var sc in s.Screens)
        {
            var o = new JsonObject { ["px"] = Wh(sc.PxW, sc.PxH) };
            if (sc.Scale is { } scale)
            {
                o["scale"] = Number(scale);
                // Example: px 2880×1800 at scale 2 gives logical 1440×900.
                o["logical"] = Wh((int)JsRound(sc.PxW / scale), (int)JsRound(sc.PxH / scale));
            }
            if (sc.Dpi is { } dpi) o["dpi"] = Number(dpi);
            if (sc.Orientation is not null) o["orientation"] = sc.Orientation;
            if (sc.Touch is { } t) o["touch"] = t;
            if (sc.Primary) o["primary"] = true;
            o["role"] = sc.Role;
            if (sc.DiagonalIn is { } di) o["diagonalIn"] = Number(di);
            if (sc.Model is not null) o["model"] = sc.Model;
            arr.Add(o);
        }
        d["screens"] = arr;
        if (s.Window is { } w)
        {
            var o = Wh(w.W, w.H);
            if (w.Screen is { } ws) o["screen"] = ws;
            if (w.Fullscreen is { } wf) o["fullscreen"] = wf;
            d["window"] = o;
        }
        // UTC to the second with a Z suffix, a form that IsIso accepts.
        d["reportedAt"] = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        return d;
    }

    // ---- One-line rendering of a block ----

    public static string Describe(JsonObject? device)
    {
        // Expects a sanitized block, since Label reads px from each screen.
        if (device is null) return "—";
        var screens = device["screens"] as JsonArray ?? new JsonArray();
        // A missing type shows as "?", and a missing platform or form shows as empty text.
        return Str(device["platform"]) + " " + (Str(device["type"]) ?? "?") + " " + Str(device["form"]) + " "
            + Kind(device) + " · " + string.Join("; ", screens.OfType<JsonObject>().Select(s => Label(s) + " " + Str(s["role"])));
    }
}
