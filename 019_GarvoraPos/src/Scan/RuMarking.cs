using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Garvora.Orders.RuSale;

namespace Garvora.Pos.Scan
{
    /// <summary>
    /// RU marking-code (DataMatrix) + GTIN helpers.
    ///
    /// GS1 DataMatrix: "01" + 14-digit GTIN + "21" + serial, optionally an ASCII 0x1D (GS1
    /// Group Separator) between serial and crypto tail, then "91"/"92"/"93" + crypto tail.
    /// Scanners may prepend a symbology id ("]d2" DataMatrix / "]Q3" QR).
    ///
    /// The raw code is kept verbatim in <see cref="RuMarkingCode.Raw"/>.
    /// </summary>
    public sealed record RuMarkingCode(
        string Raw,
        string? Gtin = null,
        string? Serial = null,
        string? CryptoTail = null);

    public static partial class RuMarking
    {
        private const char Gs = '\u001d'; // GS1 Group Separator (0x1D)

        // Leading symbology id some scanners prepend (e.g. "]d2" DataMatrix, "]Q3" QR).
        [GeneratedRegex(@"^[\])][A-Za-z0-9]{1,4}\z")]
        private static partial Regex ReSymbologyPrefix();

        /// <summary>
        /// Matches only the start, with no end anchor; the caller adds the length check.
        /// </summary>
        [GeneratedRegex("^01[0-9]{14}21")]
        private static partial Regex ReMarkingHead();

        // "01" + GTIN(14) + "21" + remainder (serial, optional GS1, crypto marker and tail).
        [GeneratedRegex(@"^01([0-9]{14})21(.*)$", RegexOptions.Singleline)]
        private static partial Regex ReMarkingFull();

        [GeneratedRegex(@"^(?:91|92|93)(.*)$", RegexOptions.Singleline)]
        private static partial Regex ReCryptoAiHead();

        /// <summary>
        /// The lazy first group splits at the earliest 91/92/93. The tail needs at least one
        /// character, so a marker at the very end stays in the serial.
        /// </summary>
        [GeneratedRegex(@"^(.*?)(?:91|92|93)(.+)$", RegexOptions.Singleline)]
        private static partial Regex ReCryptoAiSplit();

        /// <summary>RU marking-code country gate. Delegates to the canonical RuSaleGate.</summary>
        public static bool IsRuMarkingCountry(string? country) =>
            RuSaleGate.IsRuMarkingCountry(country);

        private static string StripSymbologyPrefix(string raw)
        {
            // Only 1 to 5 characters before the first "01" can be a prefix, the most the prefix
            // regex allows. For example, "]d201…" gives i = 3 and "]d2" is cut off; i = 0 or no
            // "01" leaves raw unchanged.
            var i = raw.IndexOf("01", StringComparison.Ordinal);
            return i > 0 && i <= 5 && ReSymbologyPrefix().IsMatch(raw.Substring(0, i))
                ? raw.Substring(i)
                : raw;
        }

        /// <summary>Parse a raw marking code into GTIN/serial/crypto tail. With a GS1
        /// separator the serial ends at the separator; without one the serial ends at the
        /// first "91"/"92"/"93" crypto marker, or takes the whole remainder. Structured
        /// values are stored without GS1; empty parts become null. Returns null when the
        /// code does not match the "01" + GTIN + "21" layout. The raw value is kept verbatim.</summary>
        public static RuMarkingCode? ParseRuMarkingCode(string raw)
        {
            var body = StripSymbologyPrefix(KotlinText.Trim(raw));
            var m = ReMarkingFull().Match(body);
            if (!m.Success) return null;
            var gtin = m.Groups[1].Value;
            var serial = m.Groups[2].Value;
            string? cryptoTail;

            // Group 2 holds everything after "21", so the first GS anywhere ends the serial.
            var sep = serial.IndexOf(Gs);
            if (sep >= 0)
            {
                // GS1 form: serial + "<GS1>" + "91"/"92"/"93" + crypto tail.
                var afterGs1 = serial.Substring(sep + 1);
                serial = serial.Substring(0, sep);
                // Crypto tail stored without the leading 91/92/93 marker.
                var cryptMatch = ReCryptoAiHead().Match(afterGs1.Replace(Gs.ToString(), "", StringComparison.Ordinal));
                cryptoTail = cryptMatch.Success
                    ? cryptMatch.Groups[1].Value
                    : (afterGs1.Length == 0 ? null : afterGs1);
            }
            else
            {
                // Bare-serial form: serial up to the first "91"/"92"/"93" crypto-tail
                // marker; absent → all serial.
                var m91 = ReCryptoAiSplit().Match(serial);
                if (m91.Success)
                {
                    serial = m91.Groups[1].Value;
                    cryptoTail = m91.Groups[2].Value;
                }
                else
                {
                    cryptoTail = null;
                }
            }

            // Raw is the caller's string, untrimmed and with any symbology prefix still on.
            return new RuMarkingCode(raw, gtin,
                string.IsNullOrEmpty(serial) ? null : serial,
                string.IsNullOrEmpty(cryptoTail) ? null : cryptoTail);
        }

        /// <summary>True iff the raw string LOOKS like a RU GS1 marking code: after any
        /// symbology prefix, "01" + 14-digit GTIN + "21" at the start and at least 25 chars.</summary>
        public static bool LooksLikeMarkingCode(string raw)
        {
            var body = StripSymbologyPrefix(KotlinText.Trim(raw));
            // 25 is "01" plus 14 digits plus "21" (18 characters), then at least 7 more.
            return body.Length >= 25 && ReMarkingHead().IsMatch(body);
        }
        /// <summary>GTIN lookup keys to try: the GTIN itself and, for a 14-digit GTIN with a
        /// leading '0', the 13-digit form without it.</summary>
        public static IReadOnlyList<string> GtinLookupCandidates(string gtin)
        {
            var c = new List<string> { gtin };
            // For example, "04600000000001" also yields "4600000000001".
            if (gtin.Length == 14 && gtin.StartsWith('0')) c.Add(gtin[1..]);
            return c;
        }
    }
}
