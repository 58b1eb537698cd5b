using System.Globalization;

namespace Garvora.Core.Update;

/// <summary>
/// Dotted app versions ("1.4", "v2.0.3", "2.0.3.0"): up to four numeric parts, a leading "v" and
/// anything after "-" or "+" (a pre-release or build tag) ignored; missing parts count as 0.
/// </summary>
public static class AppVersion
{
    public static bool TryParse(string? text, out Version version)
    {
        version = new Version(0, 0, 0, 0);
        var s = text?.Trim() ?? "";
        if (s.StartsWith('v') || s.StartsWith('V')) s = s[1..];
        var tag = s.IndexOfAny(['-', '+']);
        if (tag >= 0) s = s[..tag];
        var parts = s.Split('.');
        if (parts.Length is < 1 or > 4) return false;
        var n = new int[4];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out n[i])) return false;
        version = new Version(n[0], n[1], n[2], n[3]);
        return true;
    }

    /// <summary>True only when both parse and <paramref name="candidate"/> is strictly higher.</summary>
    public static bool IsNewer(string? candidate, string? current) =>
        TryParse(candidate, out var a) && TryParse(current, out var b) && a > b;

    /// <summary>The same version however written ("1.2" and "v1.2.0"); text that does not parse
    /// matches only itself.</summary>
    public static bool Same(string? a, string? b) =>
        TryParse(a, out var x) && TryParse(b, out var y)
            ? x == y
            : string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);

    /// <summary>Major.minor.patch, with the fourth part only when it is not 0; unparsable text is
    /// shown trimmed as it came.</summary>
    public static string Display(string? text)
    {
        if (!TryParse(text, out var v)) return text?.Trim() ?? "";
        return v.Revision == 0 ? v.ToString(3) : v.ToString(4);
    }
}
