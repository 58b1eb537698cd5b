using System;
using System.Linq;
using System.Text;
using Garvora.Core.Config;

namespace Garvora.Auth.Login;

/// <summary>The 8-character device-flow user code (RFC 8628 §6.1): crockford-lite
/// consonants, so no vowel can spell a word and nothing is ambiguous to read or type.</summary>
public static class UserCode
{
    /// <summary>
    /// 20 consonants over 8 positions gives 20^8, about 2.56e10, possible codes.
    /// </summary>
    public const string Alphabet = "BCDFGHJKLMNPQRSTVWXZ";
    public const int Length = 8;

    /// <summary>The user-entry path: uppercased, spaces and dashes stripped, accepted only
    /// when all eight letters are from <see cref="Alphabet"/>. null otherwise.</summary>
    public static string? Normalize(string? raw)
    {
        if (raw is null) return null;
        var sb = new StringBuilder(Length);
        foreach (var c in raw)
        {
            // Only spaces and dashes are skipped, so "BCDF-GHJK" and "bcdf ghjk" both normalize to
            // "BCDFGHJK"; any other character, such as a digit or a tab, rejects the whole input.
            if (c == ' ' || c == '-') continue;
            var u = char.ToUpperInvariant(c);
            if (Alphabet.IndexOf(u) < 0) return null;
            sb.Append(u);
        }
        // The length is checked only after filtering, so separators can sit anywhere.
        return sb.Length == Length ? sb.ToString() : null;
    }

    /// <summary>4+4 display form; anything else passes through unchanged.</summary>
    public static string Display(string code) =>
        code.Length == Length ? code[..4] + "-" + code[4..] : code;

    /// <summary>The QR payload url: the code rides url-escaped in the fragment as c=.
    /// Returns null unless the url is https, on a known brand host, at
    /// /device-login, and carrying a valid code.</summary>
    public static string? FromUrl(string? raw)
    {
        if (raw is null) return null;
        if (!Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps) return null;
        var host = uri.Host.ToLowerInvariant();
        // The host must equal one brand's AdminWebBase host exactly; subdomains are not accepted.
        if (!Brands.All.Any(b =>
                new Uri(b.AdminWebBase).Host.Equals(host, StringComparison.OrdinalIgnoreCase)))
            return null;
        // The path only has to end in /device-login, and a trailing slash is tolerated.
        if (!uri.AbsolutePath.TrimEnd('/').EndsWith("/device-login", StringComparison.Ordinal))
            return null;
        // The first c= pair in the fragment decides the result; if it is invalid, null is returned
        // without looking at later pairs.
        foreach (var pair in uri.Fragment.TrimStart('#').Split('&'))
        {
            if (pair.StartsWith("c=", StringComparison.Ordinal))
                return Normalize(Uri.UnescapeDataString(pair[2..]));
        }
        return null;
    }
}
