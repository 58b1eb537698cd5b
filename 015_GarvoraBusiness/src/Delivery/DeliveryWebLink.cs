namespace Garvora.Business.Delivery;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

/// <summary>כינוי מיקום קצר, קוד תמיכה וקישור לדף אזורי השליחים.</summary>
public static class DeliveryWebLink
{
    // base32 של Crockford (ללא I, L, O, U).
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    /// <summary>
    /// The pattern is XXXX-XXXX, then up to two .L or .S segments of five characters, then an
    /// optional .U tag of three. Uppercase only.
    /// </summary>
    private static readonly Regex SupportCodeRe = new(
        @"^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}(\.[LS][0-9A-HJKMNP-TV-Z]{5}){0,2}(\.U[0-9A-HJKMNP-TV-Z]{3})?$");
    private static readonly Regex CodeRe = new(@"^[0-9A-HJKMNP-TV-Z]{8}$");
    private static readonly Regex UserTagRe = new(@"^U[0-9A-HJKMNP-TV-Z]{3}$");

    public const string SupportCodePath = "/admin/account/support-code";

    internal static ulong Fnv1a64(string s)
    {
        // These are the FNV-1a 64 offset basis and prime. Hashing UTF-8 bytes keeps non-ASCII ids
        // stable, and unchecked multiplication wraps modulo 2^64.
        ulong h = 14695981039346656037;
        foreach (byte c in System.Text.Encoding.UTF8.GetBytes(s)) {
            h = unchecked((h ^ c) * 1099511628211);
        }
        return h;
    }

    /// <summary>"L" וחמישה תווים מ-25 הביטים העליונים של FNV-1a 64 על הבעלים והמיקום; ריק אם אחד מהם חסר.</summary>
    public static string LocationAlias(string? ownerId, string? locationId)
    {
        if (string.IsNullOrEmpty(ownerId) || string.IsNullOrEmpty(locationId)) {
            return "";
        }
        // Shifting by 39 leaves 25 bits, which fits an int and makes exactly five 5-bit
        // characters, most significant first. Changing the prefix changes every alias.
        int v = (int)(Fnv1a64("meni-sc/v1|loc|" + ownerId + "|" + locationId) >> 39);
        var chars = new char[5];
        for (int i = 4; i >= 0; i--) {
            chars[i] = Alphabet[v & 31];
            v >>= 5;
        }
        return "L" + new string(chars);
    }

    /// <summary>החלק הראשון של הקוד, אחריו כינוי המיקום ואחריו שאר החלקים שאינם מתחילים ב-L; null אם הקוד ריק.</summary>
    public static string? SupportContext(string? code, string? locAlias)
    {
        // Empty segments are dropped, so "A..B" splits into two parts.
        var parts = (code ?? "").Trim().Split('.').Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        if (parts.Count == 0) {
            return null;
        }
        // Existing L segments are replaced by the given alias, while others keep their order. For
        // example, "ABCD-EFGH.LAAAAA.U123" with "L12345" gives "ABCD-EFGH.L12345.U123".
        IEnumerable<string> rest = parts.Skip(1).Where(p => !p.StartsWith('L'));
        return string.Join(".", new[] { parts[0] }.Concat(!string.IsNullOrWhiteSpace(locAlias) ? new[] { locAlias } : []).Concat(rest));
    }

    /// <summary>display בתבנית XXXX-XXXX, אחרת code בן 8 תווים עם מקף באמצע; userTag תקין מצורף. null אם התוצאה אינה תקינה.</summary>
    public static string? FormatSupportCode(string? code, string? display, string? userTag)
    {
        string? trimmedDisplay = display?.Trim().ToUpperInvariant();
        // A 9-character display with a dash is taken as is. If it then fails the final pattern the
        // result is null, with no fallback to code.
        string? fmt = trimmedDisplay is { Length: 9 } && trimmedDisplay[4] == '-' ? trimmedDisplay : null;
        if (fmt == null) {
            string? codeOnly = code?.Trim().ToUpperInvariant().Replace("-", "", StringComparison.Ordinal);
            if (codeOnly is null || !CodeRe.IsMatch(codeOnly)) {
                return null;
            }
            fmt = codeOnly.Substring(0, 4) + "-" + codeOnly.Substring(4, codeOnly.Length - 4);
        }
        string? ut = userTag?.Trim();
        // An invalid or lowercase userTag is omitted silently.
        string supportCode = ut != null && UserTagRe.IsMatch(ut) ? fmt + "." + ut : fmt!;
        return SupportCodeRe.IsMatch(supportCode) ? supportCode : null;
    }

    public static string? ParseSupportCode(string body)
    {
        try {
            // Malformed JSON or a non-object top level gives null.
            var o = JsonNode.Parse(body ?? "") as JsonObject;
            if (o is null) {
                return null;
            }
            return FormatSupportCode(Str("code"), Str("display"), Str("userTag"));

            string? Str(string k)
            {
                return o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>()?.Trim() : null;
            }
        } catch (JsonException) {
            return null;
        }
    }

    /// <summary>adminWebBase + "/{locale}/courier", עם "?location=" לכינוי המיקום ו-"#sc=" להקשר התמיכה כשהם קיימים.</summary>
    public static string ZonesUrl(string adminWebBase, string locale, string? ownerId, string? locationId, string? supportCode)
    {
        string loc = LocationAlias(ownerId, locationId);
        string search = loc.Length > 0 ? "?location=" + loc : "";
        string? sc = SupportContext(supportCode, loc);
        string hash = sc is null ? "" : "#sc=" + sc;
        // Trailing slashes are trimmed so the path never has "//".
        return $"{adminWebBase.TrimEnd('/')}/{locale}/courier{search}{hash}";
    }
}
