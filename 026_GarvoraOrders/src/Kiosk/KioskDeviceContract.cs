/*
 * Pure kiosk contract rules for config revisions, pause precedence, checkout timing, device
 * binding, readiness checks, presence freshness, override merging and secret scanning, with no
 * I/O. A config revision is built in three steps: RevisionScope drops the excluded keys,
 * CanonicalJson writes the rest in a fixed form, and Fnv1a32Hex hashes that text. Pause values
 * pass through NormalizePause before EffectivePause picks a winner. Timestamps are parsed only
 * through ParseMs, which hands off to KioskJson. No static state changes after the readonly lists
 * are built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Orders.Kiosk;

/// Kiosk device contract v1: pure state for revision, pause precedence, render outcome and
/// output/print settings. No I/O.
public sealed record KioskPause(bool Active = false, string? Message = null, string? Since = null);
/// <summary>
/// Source is "local", "device" or "location" for the pause that won, and null when no pause is
/// active.
/// </summary>
public sealed record KioskEffectivePause(bool Active, string? Source = null, string? Message = null, string? Since = null);

public static partial class KioskDeviceContract
{
    public const int Version = 1;
    public const string AppId = "pos";
    public const string Subtype = "kiosk";
    public const string PresenceSection = "kiosk";
    public const int HeartbeatSec = 120;
    public const long OnlineMaxAgeSec = 5 * 60;
    public const long StaleMaxAgeSec = 30 * 60;
    public const int PauseMessageMax = 120;
    public const string RevisionPrefix = "kc1-";
    /// Server presence sends this instead of the PIN; the record never holds a PIN.
    public const string ExitPinSentinel = "\0server-checked";
    public static readonly IReadOnlyList<string> Platforms = new[] { "android", "web", "windows", "linux" };
    /// <summary>
    /// The match is exact and case-sensitive, so "Android" or null gives false.
    /// </summary>
    public static bool IsPlatform(string? v) => v != null && Platforms.Contains(v);
    /// <summary>
    /// Only the first group is anchored. Names such as exitPin must match whole, while token,
    /// secret, password, apiKey and privateKey match anywhere in the key, ignoring case, so
    /// "accessToken" matches and "pinCode" does not.
    /// </summary>
    [GeneratedRegex("^(exitPin|pin|pinHash|pairingPin|pairingCode|localPin)$|token|secret|password|apiKey|privateKey", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SecretKeyRe();
    public static bool IsSecretKey(string key) => SecretKeyRe().IsMatch(key);

    /// JCS (RFC 8785) number serialization: shortest-round-trip double in ECMAScript
    /// Number-to-String form (plain decimal in the middle range, exponent form outside it).
    public static string CanonicalNumber(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return "null";
        if (d == 0) return "0";
        var neg = d < 0;
        // The "R" format gives round-trip digits. A string such as "1.5E-07" is then split into
        // mantissa digits, decimal point position and exponent.
        var a = d.ToString("R", CultureInfo.InvariantCulture).TrimStart('-');
        var e = 0;
        var ei = a.IndexOfAny(['E', 'e']);
        if (ei >= 0) { e = int.Parse(a[(ei + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture); a = a[..ei]; }
        var dot = a.IndexOf('.');
        var pos = dot >= 0 ? dot : a.Length;
        var digits = (dot >= 0 ? a.Remove(dot, 1) : a);
        var lead = 0;
        while (lead < digits.Length - 1 && digits[lead] == '0') lead++;
        digits = digits[lead..]; pos -= lead;
        digits = digits.TrimEnd('0');
        if (digits.Length == 0) return "0";
        var k = digits.Length;
        // n is the decimal exponent, so the value is 0.digits × 10^n. For 123.45, k=5 and n=3, and
        // the second branch gives "123.45". For 0.001, n=-2, and the third branch gives "0.001".
        var n = pos + e;
        string outStr;
        if (k <= n && n <= 21) outStr = digits + new string('0', n - k);
        else if (0 < n && n <= 21) outStr = digits[..n] + "." + digits[n..];
        else if (-6 < n && n <= 0) outStr = "0." + new string('0', -n) + digits;
        else
        {
            // This covers n > 21 or n ≤ -6. For 1.5e-7, n=-6, which gives "1.5e-7". For 1e21,
            // n=22, which gives "1e+21".
            var exp = n - 1;
            var mant = k == 1 ? digits : digits[0] + "." + digits[1..];
            outStr = mant + "e" + (exp >= 0 ? "+" : "-") + Math.Abs(exp).ToString(CultureInfo.InvariantCulture);
        }
        return (neg ? "-" : "") + outStr;
    }

    private static void CanonicalString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var ch in s)
        {
            if (ch == '"') sb.Append("\\\"");
            else if (ch == '\\') sb.Append("\\\\");
            else if (ch == '\b') sb.Append("\\b");
            else if (ch == '\t') sb.Append("\\t");
            else if (ch == '\n') sb.Append("\\n");
            else if (ch == '\f') sb.Append("\\f");
            else if (ch == '\r') sb.Append("\\r");
            else if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
            else sb.Append(ch);
        }
        sb.Append('"');
    }

    private static void CanonicalInto(StringBuilder sb, JsonNode? e)
    {
        switch (e)
        {
            case null: sb.Append("null"); return;
            case JsonArray arr:
                sb.Append('[');
                for (var i = 0; i < arr.Count; i++) { if (i > 0) sb.Append(','); CanonicalInto(sb, arr[i]); }
                sb.Append(']');
                return;
            case JsonObject obj:
                sb.Append('{');
                var first = true;
                // Keys are sorted by ordinal (UTF-16 code unit) comparison, so the same object
                // always gives the same text whatever its insertion order.
                foreach (var k in obj.Select(p => p.Key).OrderBy(x => x, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    CanonicalString(sb, k);
                    sb.Append(':');
                    CanonicalInto(sb, obj[k]);
                }
                sb.Append('}');
                return;
        }
        switch (e.GetValueKind())
        {
            case System.Text.Json.JsonValueKind.String: CanonicalString(sb, e.GetValue<string>()); return;
            case System.Text.Json.JsonValueKind.True: sb.Append("true"); return;
            case System.Text.Json.JsonValueKind.False: sb.Append("false"); return;
            case System.Text.Json.JsonValueKind.Number:
                // Numbers are read back through their JSON text as double and reformatted. Text
                // that doesn't parse is written as null.
                sb.Append(double.TryParse(e.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var dv) ? CanonicalNumber(dv) : "null");
                return;
            default: sb.Append("null"); return;
        }
    }

    /// RFC 8785 canonical JSON of exactly this loaded value — sorted keys, compact
    /// (no whitespace), ECMAScript number form above. Keys preserved as-is (no escaping
    /// beyond JSON string rules).
    public static string CanonicalJson(JsonNode e) { var sb = new StringBuilder(); CanonicalInto(sb, e); return sb.ToString(); }

    /// 32-bit FNV-1a over UTF-8 bytes, 8 lowercase hex.
    public static string Fnv1a32Hex(string s)
    {
        uint h = 0x811c9dc5;
        // The multiply wraps modulo 2^32 under unchecked. An empty string hashes to the offset
        // basis "811c9dc5".
        foreach (var b in Encoding.UTF8.GetBytes(s)) { h ^= b; h = unchecked(h * 0x01000193); }
        return h.ToString("x8", CultureInfo.InvariantCulture);
    }

    /// Keys left out of the revision: exitPin, exitPinSet and pause.
    public static readonly IReadOnlySet<string> RevisionExcludedKeys =
        new HashSet<string>([
            "exitPin", "exitPinSet", "pause",
        ], StringComparer.Ordinal);

    /// <summary>
    /// Leaving exitPin, exitPinSet and pause out of the scope means that pausing or changing the
    /// PIN leaves the revision unchanged.
    /// </summary>
    public static JsonObject RevisionScope(JsonNode? kiosk) => KioskJson.CloneWithout(kiosk as JsonObject, RevisionExcludedKeys);

    /// <summary>
    /// The result is "kc1-" plus 8 hex characters, 12 in all.
    /// </summary>
    public static string ConfigRevision(JsonNode kiosk) => RevisionPrefix + Fnv1a32Hex(CanonicalJson(RevisionScope(kiosk)));

    public static KioskPause NormalizePause(JsonNode? raw)
    {
        if (raw is not JsonObject o) return new KioskPause();
        // Only a strict boolean true counts as active. Any other value, or a missing key, leaves
        // the pause inactive.
        var active = KioskJson.StrictBool(KioskJson.Get(o, "active")) == true;
        var message = KioskJson.Str(KioskJson.Get(o, "message"));
        var since = KioskJson.Str(KioskJson.Get(o, "since"));
        return new KioskPause(
            active,
            message == null ? null : TruncUtf16(message, PauseMessageMax),
            since != null && ParseMs(since) != null ? since : null);
    }

    private static string TruncUtf16(string s, int n)
    {
        if (s.Length <= n) return s;
        // This avoids splitting a surrogate pair. With n=120 and s[119] a high surrogate, only 119
        // chars are kept.
        var cut = char.IsHighSurrogate(s[n - 1]) ? n - 1 : n;
        return s[..cut];
    }

    public static KioskEffectivePause EffectivePause(JsonNode? location, JsonNode? device, JsonNode? local)
    {
        // Precedence is local, then device, then location. The first active pause wins and carries
        // its own message and since.
        foreach (var (source, raw) in new (string, JsonNode?)[] { ("local", local), ("device", device), ("location", location) })
        {
            var p = NormalizePause(raw);
            if (p.Active) return new KioskEffectivePause(true, source, p.Message, p.Since);
        }
        return new KioskEffectivePause(false);
    }

    public static string ApplyTiming(string phase, bool hasCart = false)
    {
        return phase switch
        {
            "paying" or "payment-unknown" => "after-payment",
            "order-type" or "checkout" or "confirmation" => "after-guest",
            "menu" => !hasCart ? "now" : "after-guest",
            _ => "now",
        };
    }

    /// An explicit id wins or is reported missing; otherwise none, a single automatic match,
    /// or all candidates sorted as ambiguous.
    public static KioskBinding<T> ResolveBinding<T>(
        IEnumerable<T> candidates,
        string? explicitId,
        Func<T, string> id,
        Func<T, string>? sortKey = null)
    {
        sortKey ??= id;
        var uniq = new Dictionary<string, T>(StringComparer.Ordinal);
        var order = new List<string>();
        foreach (var c in candidates)
        {
            var cid = id(c);
            // Empty ids are skipped. For duplicate ids the first candidate wins, and order keeps
            // first-seen order for the count below.
            if (cid.Length > 0 && uniq.TryAdd(cid, c)) order.Add(cid);
        }
        // A whitespace-only explicit id counts as absent. A non-empty one wins even over a single
        // automatic match, and yields ExplicitMissing if no candidate has that id.
        var explicitTrim = (explicitId ?? "").Trim();
        if (explicitTrim.Length > 0)
            return uniq.TryGetValue(explicitTrim, out var match)
                ? new KioskBinding<T>.Explicit(match)
                : new KioskBinding<T>.ExplicitMissing(explicitTrim);
        return order.Count switch
        {
            0 => KioskBinding<T>.None.Instance,
            1 => new KioskBinding<T>.Auto(uniq[order[0]]),
            _ => new KioskBinding<T>.Ambiguous(order.Select(k => uniq[k]).OrderBy(sortKey, StringComparer.Ordinal).ThenBy(id, StringComparer.Ordinal).ToList()),
        };
    }

    public static KioskBinding<KioskShiftRef> SelectShift(IEnumerable<KioskShiftRef> open, string? pinnedShiftId)
        => ResolveBinding(open, pinnedShiftId, s => s.Id, s => s.OpenedAt + "|" + s.Id);

    public static bool CanReprint(string kind) => kind is "order-number" or "guest-receipt";

    public static bool NeedsAttention(string outcome) =>
        outcome is "offline" or "no-paper" or "error" or "unsupported" or "unknown";

    public static IReadOnlyList<string> RequiredChecks(KioskSettings s)
    {
        var outputs = s.Outputs;
        // Terminal payment only counts when pay-at-counter is off.
        var terminal = s.TerminalPayment && !s.PayAtCounter;
        var checks = new List<string> { "location", "menu", "pin" };
        if (terminal) checks.AddRange(["bridge", "terminal"]);
        if (terminal || outputs.FiscalRequired) checks.Add("shift");
        if (outputs.OrderNumberRequired) checks.Add("output:order-number");
        if (outputs.GuestReceiptRequired) checks.Add("output:guest-receipt");
        if (outputs.FiscalRequired) checks.Add("output:fiscal");
        // Any required output also needs the bridge, added once. For example, with only
        // OrderNumberRequired and no terminal the result is location, menu, pin,
        // output:order-number, bridge.
        if (outputs.OrderNumberRequired || outputs.GuestReceiptRequired || outputs.FiscalRequired)
            if (!checks.Contains("bridge")) checks.Add("bridge");
        return checks;
    }

    public static string Freshness(string? lastSeenAt, long nowMs)
    {
        if (string.IsNullOrWhiteSpace(lastSeenAt)) return "unknown";
        if (ParseMs(lastSeenAt) is not { } seen) return "unknown";
        // Age is in seconds, and a future timestamp clamps to 0. A device last seen 600 s ago is
        // past 300 but within 1800, so it is "stale".
        var age = Math.Max(0, nowMs - seen) / 1000.0;
        if (age <= OnlineMaxAgeSec) return "online";
        if (age <= StaleMaxAgeSec) return "stale";
        return "offline";
    }

    public static readonly IReadOnlyList<string> DeviceOverrideKeys = ["appearance", "orderTypes", "idleTimeoutSec", "idlePromptSec", "confirmationSec"];

    public static JsonObject ApplyDeviceOverrides(JsonNode? location, JsonNode? overrides)
    {
        var obj = KioskJson.CloneWithout(location as JsonObject, null);
        if (overrides is not JsonObject o) return obj;
        // Only the listed keys are taken from overrides. Each replaces the location value whole,
        // except appearance.
        foreach (var key in DeviceOverrideKeys)
        {
            if (!o.TryGetPropertyValue(key, out var v)) continue;
            // An appearance object is merged one level into the location's appearance, and its
            // attract object one level further. A non-object appearance replaces the whole value.
            if (key == "appearance" && v is JsonObject app)
            {
                var baseApp = KioskJson.Get(obj, key) as JsonObject;
                var merged = KioskJson.CloneWithout(baseApp, null);
                foreach (var (ak, av) in app)
                {
                    if (ak == "attract" && av is JsonObject att)
                    {
                        var baseAtt = KioskJson.CloneWithout(KioskJson.Get(baseApp, "attract") as JsonObject, null);
                        foreach (var (k2, v2) in att) baseAtt[k2] = KioskJson.Clone(v2);
                        merged[ak] = baseAtt;
                    }
                    else merged[ak] = KioskJson.Clone(av);
                }
                obj[key] = merged;
            }
            else obj[key] = KioskJson.Clone(v);
        }
        return obj;
    }

    /// Recursive credential-key scan; null values, the empty string and the server sentinel
    /// are exempt. Returns sorted dotted paths, arrays as [i].
    public static IReadOnlyList<string> FindSecrets(JsonNode? e, string path = "")
    {
        var output = new List<string>();
        void Scan(JsonNode? x, string p)
        {
            switch (x)
            {
                case JsonArray arr: for (var i = 0; i < arr.Count; i++) Scan(arr[i], $"{p}[{i}]"); return;
                case JsonObject obj:
                    foreach (var (k, v) in obj)
                    {
                        var key = p.Length == 0 ? k : p + "." + k;
                        // Null, empty-string and sentinel values are exempt, so a key such as
                        // exitPin set to "" is not reported. A non-empty string or a number is
                        // reported, for example exitPin: 1234.
                        var exempt = v == null || (KioskJson.IsString(v) && (v.GetValue<string>().Length == 0 || v.GetValue<string>() == ExitPinSentinel));
                        // A reported key is not descended into. Paths look like "a.b[0].c", and
                        // the path argument serves as their prefix.
                        if (IsSecretKey(k) && !exempt) output.Add(key);
                        else Scan(v, key);
                    }
                    return;
            }
        }
        Scan(e, path);
        output.Sort(StringComparer.Ordinal);
        return output;
    }

    /// <summary>
    /// Freshness compares this value with nowMs, so it is used as milliseconds.
    /// </summary>
    public static long? ParseMs(string? s) => KioskJson.ParseMs(s);
}
