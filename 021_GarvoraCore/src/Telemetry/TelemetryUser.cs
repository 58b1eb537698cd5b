/*
 * Validates support codes and ties each one to the cloud circuit that owns it. ValidCode trims the
 * code and checks its shape, and SupportCodeCloud maps its first letter to a circuit. The For
 * overloads build a user only when that circuit matches the brand's circuit, while Of checks the
 * shape alone.
 */
using System;
using System.Text.RegularExpressions;
using Garvora.Core.Config;

namespace Garvora.Core.Telemetry
{
    public sealed record TelemetryUser(string Sc)
    {
        /// <summary>
        /// The pattern is two four-character groups, up to two ".L" or ".S" segments of five, and
        /// an optional ".U" segment of three, using digits and uppercase letters without I, L, O or
        /// U; lowercase input fails.
        /// </summary>
        static readonly Regex Canonical = new("^[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}(\\.[LS][0-9A-HJKMNP-TV-Z]{5}){0,2}(\\.U[0-9A-HJKMNP-TV-Z]{3})?$", RegexOptions.CultureInvariant);

        public static string? ValidCode(string? sc)
        {
            var t = sc?.Trim();
            // 28 is the longest canonical form: 9 + 2×7 + 5.
            if (t is null or { Length: 0 or > 28 }) return null;
            if (!Canonical.IsMatch(t)) return null;
            return t;
        }

        public static TelemetryUser? Of(string? sc)
        {
            var code = ValidCode(sc);
            return code is null ? null : new TelemetryUser(code);
        }

        // A code is sent to its OWN cloud only.
        public static BrandCircuit? SupportCodeCloud(string? sc) =>
            sc?.Trim() is { Length: > 0 } t
                ? char.ToUpperInvariant(t[0]) switch
                {
                    'R' => BrandCircuit.Yc,
                    'A' or 'C' or 'G' or 'K' or 'M' or 'T' => BrandCircuit.Aws,
                    _ => null,
                }
                : null;

        // The backend that takes the telemetry is decided per brand
        // (BrandInfo.Circuit); for an unknown host: garvora.ru -> YC, the rest -> AWS.
        // A wrong-circuit code yields no user.
        public static TelemetryUser? For(BrandInfo brand, string? sc) =>
            ValidCode(sc) is { } code && SupportCodeCloud(code) == brand.Circuit
                ? new TelemetryUser(code)
                : null;

        public static TelemetryUser? For(string? brandDomain, string? sc)
        {
            // When no brand matches, the trimmed domain decides, so a code starting with R passes
            // only for garvora.ru.
            var circuit = Brands.ByDomain(brandDomain)?.Circuit
                ?? (string.Equals(brandDomain?.Trim(), "garvora.ru", StringComparison.OrdinalIgnoreCase) ? BrandCircuit.Yc : BrandCircuit.Aws);
            return ValidCode(sc) is { } code && SupportCodeCloud(code) == circuit
                ? new TelemetryUser(code)
                : null;
        }
    }
}
