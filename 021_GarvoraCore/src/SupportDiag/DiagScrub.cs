/*
 * Masks sensitive data before it goes into diagnostics. ScrubString rewrites free text with a
 * fixed order of regex replacements. ScrubNode copies a JSON tree, blanking values under
 * secret-looking keys and scrubbing every string. NormalizeData turns journal data into a small
 * dictionary of scrubbed primitives, capped by DiagContract.JournalDataMaxBytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Core.SupportDiag;

public static class DiagScrub
{
    /// <summary>
    /// Case-insensitive substring match, so "accessToken" and "PIN" both count as secret keys.
    /// </summary>
    private static readonly Regex SecretKey = new(@"(token|secret|password|passwd|authorization|cookie|apikey|api_key|pin|cvv|otp|session)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static readonly Regex Jwt = new(@"eyJ[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}\.[A-Za-z0-9_-]{5,}", RegexOptions.CultureInvariant);
    internal static readonly Regex Bearer = new(@"(?<![A-Za-z0-9_])(Bearer|Basic)\s+[A-Za-z0-9._~+/=-]{8,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    internal static readonly Regex Email = new(@"([A-Za-z0-9._%+-])[A-Za-z0-9._%+-]*@([A-Za-z0-9.-]+\.[A-Za-z]{2,})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches 13 to 19 digits, each optionally followed by one space or dash, with no letter,
    /// digit or underscore on either side.
    /// </summary>
    private static readonly Regex Pan = new(@"(?<![A-Za-z0-9_])(?:[0-9][ -]?){12,18}[0-9](?![A-Za-z0-9_])", RegexOptions.CultureInvariant);
    private static readonly Regex Phone = new(@"(?:\+?[0-9][0-9 ()-]{7,}[0-9])", RegexOptions.CultureInvariant);
    internal static readonly Regex UrlQuery = new(@"(https?://[^\s?#""']+)\?[^\s#""']*", RegexOptions.CultureInvariant);

    private static string Digits(string s) => new(s.Where(c => c >= '0' && c <= '9').ToArray());

    public static bool IsSecretKey(string key) => SecretKey.IsMatch(key);

    public static string ScrubString(string s)
    {
        // A null input returns "", and an empty input is returned as is.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        // Query strings are removed first, keeping scheme, host and path, so tokens in the query
        // never reach the later patterns.
        var t = UrlQuery.Replace(s, m => m.Groups[1].Value);
        t = Jwt.Replace(t, "[redacted]");
        t = Bearer.Replace(t, m => m.Groups[1].Value + " [redacted]");
        t = Email.Replace(t, m => m.Groups[1].Value + "***@" + m.Groups[2].Value);
        // Cards are masked before phone numbers. The "****" plus four digits result is too short
        // to match the phone pattern.
        t = Pan.Replace(t, m =>
        {
            var d = Digits(m.Value);
            if (d.Length < 13 || d.Length > 19) return m.Value;
            // For example, "1234 5678 9012 3456" has 16 digits and becomes "****3456".
            return "****" + d[^4..];
        });
        t = Phone.Replace(t, m =>
        {
            var d = Digits(m.Value);
            if (d.Length < 9 || d.Length > 15) return m.Value;
            // For example, "+1 555 010 9999" has 11 digits, so the whole match, plus sign
            // included, becomes "***99".
            return "***" + d[^2..];
        });
        return t;
    }

    public static JsonNode? ScrubNode(JsonNode? v, int depth = 0)
    {
        // Anything nested more than 12 levels deep is replaced by the redacted string, so a deep
        // tree cannot recurse without limit.
        if (depth > 12) return JsonValue.Create("[redacted]");
        switch (v)
        {
            case null: return null;
            case JsonObject o:
            {
                var n = new JsonObject();
                foreach (var (k, val) in o)
                    n[k] = IsSecretKey(k) ? JsonValue.Create("[redacted]") : ScrubNode(val, depth + 1);
                return n;
            }
            case JsonArray a:
            {
                var n = new JsonArray();
                foreach (var x in a) n.Add(ScrubNode(x, depth + 1));
                return n;
            }
            case JsonValue jv when jv.TryGetValue<string>(out var s):
                return JsonValue.Create(ScrubString(s));
            default:
                // Numbers and booleans are cloned, because a node cannot be attached to a second
                // parent.
                return v.DeepClone();
        }
    }

    public static IReadOnlyDictionary<string, object?>? NormalizeData(IEnumerable<KeyValuePair<string, object?>>? data)
    {
        // A null input returns null. Keys are compared ordinally, so for a repeated key the later
        // value replaces the earlier one.
        if (data is null) return null;
        var outDict = new Dictionary<string, object?>(StringComparer.Ordinal);
        var used = 0;
        foreach (var (key, raw) in data)
        {
            object? val;
            if (IsSecretKey(key)) val = "[redacted]";
            else switch (raw)
            {
                case null: val = null; break;
                case bool b: val = b; break;
                case int or long or double or float or decimal or short or byte or uint or ulong: val = raw; break;
                case string s: val = Cut(ScrubString(s), 200); break;
                case Enum e: val = e.ToString(); break;
                case Exception ex: val = Cut(ScrubString(string.IsNullOrEmpty(ex.Message) ? ex.GetType().Name : ex.Message), 200); break;
                // Values of other types are skipped. They are not added and are not counted toward
                // the budget.
                default: continue;
            }
            // Estimates the cost in characters: key length, plus value text length (4 for null),
            // plus 4. For example, "orderId" with "A123" costs 7+4+4 = 15. The first entry that
            // passes 1024 stops the loop, and every later entry is dropped.
            used += key.Length + (val is null ? 4 : Convert.ToString(val, System.Globalization.CultureInfo.InvariantCulture)!.Length) + 4;
            if (used > DiagContract.JournalDataMaxBytes) break;
            outDict[key] = val;
        }
        return outDict.Count == 0 ? null : outDict;
    }

    /// <summary>
    /// Cuts by UTF-16 code units and keeps the first max of them.
    /// </summary>
    internal static string Cut(string s, int max) => s.Length <= max ? s : s[..max];
}
