using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>Strict JSON reader: valid UTF-8 only, no duplicate keys, no
/// fractions or exponents, integers within the safe range, bounded depth.
/// Any violation fails with ambiguous_json.</summary>
public static class StrictJson
{
    /// <summary>
    /// Equals 2^53 - 1, the largest integer a double holds exactly; larger magnitudes are rejected
    /// rather than rounded.
    /// </summary>
    public const long MaxSafeInt = 9007199254740991L;
    /// <summary>
    /// The root value is depth 0, and Value fails on depth 65, so a value nested 65 containers deep
    /// is rejected.
    /// </summary>
    private const int MaxDepth = 64;

    /// <summary>
    /// No BOM, and throwOnInvalidBytes is true, so malformed sequences throw instead of turning
    /// into U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public static object? Parse(ReadOnlySpan<byte> b)
    {
        // Validating the whole buffer up front lets Str copy raw bytes and decode them later
        // without rechecking. Because quotes and escapes are ASCII, a valid document also yields
        // valid byte runs for every string.
        if (!ValidUtf8(b)) throw Fail();
        var parser = new Parser(b.ToArray());
        parser.Ws();
        var value = parser.Value(0);
        parser.Ws();
        // Anything after the first value fails, for example "1 2" or "{} x".
        if (parser.I != parser.B.Length) throw Fail();
        return value;
    }

    public static object? Parse(string s) => Parse(Encoding.UTF8.GetBytes(s));

    /// <summary>The parsed object, or null when the text is null, not
    /// strict JSON or not an object.</summary>
    public static Dictionary<string, object?>? TryParseObject(string? s)
    {
        if (s == null) return null;
        try
        {
            // A valid array or scalar is not a dictionary, so it also returns null through the as
            // cast.
            return Parse(s) as Dictionary<string, object?>;
        }
        catch (AutonomyException)
        {
            return null;
        }
    }

    internal static bool ValidUtf8(ReadOnlySpan<byte> b)
    {
        try
        {
            // Counting characters is enough to force full decoding; the strict encoding throws on
            // the first invalid sequence.
            StrictUtf8.GetCharCount(b);
            return true;
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns rather than throws, so call sites write throw Fail() and the compiler sees the
    /// branch end.
    /// </summary>
    internal static AutonomyException Fail() => AutonomyException.Of(AutonomyCodes.AmbiguousJson);

    private sealed class Parser
    {
        public readonly byte[] B;
        /// <summary>
        /// Cursor into B shared by every reader method; each advances it past what it consumed.
        /// </summary>
        public int I;

        public Parser(byte[] b)
        {
            B = b;
        }

        private static bool IsDigit(byte c) => c >= '0' && c <= '9';

        public void Ws()
        {
            while (I < B.Length && B[I] is 0x20 or 0x09 or 0x0a or 0x0d) I++;
        }

        public object? Value(int depth)
        {
            // Also catches end of input where a value is required, for example after a colon or
            // comma.
            if (depth > MaxDepth || I >= B.Length) throw Fail();
            var c = B[I];
            switch (c)
            {
                case (byte)'{': return Obj(depth);
                case (byte)'[': return Arr(depth);
                case (byte)'"': return Str();
                // Matches the exact word only. "truex" consumes "true" and then fails at the
                // caller on the stray "x".
                case (byte)'t': return Lit("true", true);
                case (byte)'f': return Lit("false", false);
                case (byte)'n': return Lit("null", null);
                case (byte)'-': return Num();
            }
            if (IsDigit(c)) return Num();
            throw Fail();
        }

        private object? Lit(string word, object? value)
        {
            if (I + word.Length > B.Length) throw Fail();
            for (var k = 0; k < word.Length; k++)
                if (B[I + k] != word[k]) throw Fail();
            I += word.Length;
            return value;
        }

        private Dictionary<string, object?> Obj(int depth)
        {
            I++;
            var obj = new Dictionary<string, object?>(StringComparer.Ordinal);
            Ws();
            if (I < B.Length && B[I] == '}') { I++; return obj; }
            while (true)
            {
                // After a comma this requires another key, so a trailing comma as in {"a":1,}
                // fails on the closing brace.
                Ws();
                if (I >= B.Length || B[I] != '"') throw Fail();
                var key = Str();
                if (obj.ContainsKey(key)) throw Fail(); // duplicate keys are ambiguous
                Ws();
                if (I >= B.Length || B[I] != ':') throw Fail();
                I++;
                Ws();
                obj[key] = Value(depth + 1);
                Ws();
                if (I >= B.Length) throw Fail();
                if (B[I] == '}') { I++; return obj; }
                if (B[I] != ',') throw Fail();
                I++;
            }
        }

        private List<object?> Arr(int depth)
        {
            I++;
            var list = new List<object?>();
            Ws();
            if (I < B.Length && B[I] == ']') { I++; return list; }
            while (true)
            {
                Ws();
                // A trailing comma as in [1,] reaches Value with "]" and fails there.
                list.Add(Value(depth + 1));
                Ws();
                if (I >= B.Length) throw Fail();
                if (B[I] == ']') { I++; return list; }
                if (B[I] != ',') throw Fail();
                I++;
            }
        }

        private long Num()
        {
            var start = I;
            if (B[I] == '-') I++;
            if (I >= B.Length || !IsDigit(B[I])) throw Fail();
            // A leading 0 consumes only itself. For "01" the number ends as 0 and the caller then
            // fails on the stray "1".
            if (B[I] == '0') I++; // no leading zeros
            else
                while (I < B.Length && IsDigit(B[I])) I++;
            // Only the byte straight after the digits is checked; a fraction or exponent there
            // means a non-integer.
            if (I < B.Length && B[I] is (byte)'.' or (byte)'e' or (byte)'E') throw Fail(); // integers only
            var text = Encoding.ASCII.GetString(B, start, I - start);
            // "-0" is rejected as a second spelling of zero. The length cap rejects oversize text
            // before parsing: "-9007199254740991" is 17 characters and passes, while
            // 9007199254740992 passes the cap but fails the range check below.
            if (text == "-0" || text.Length > 17) throw Fail();
            if (!long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
                throw Fail();
            if (n > MaxSafeInt || n < -MaxSafeInt) throw Fail();
            return n;
        }

        private static int HexVal(int c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        private int Hex4()
        {
            if (I + 4 > B.Length) return -1;
            var value = 0;
            for (var k = 0; k < 4; k++)
            {
                var digit = HexVal(B[I + k]);
                if (digit < 0) return -1;
                value = (value << 4) | digit;
            }
            I += 4;
            return value;
        }

        /// <summary>
        /// Writes the code point as 1 to 4 UTF-8 bytes. The 4-byte branch is reached only through a
        /// surrogate pair, so cp never exceeds 0x10FFFF.
        /// </summary>
        private static void AppendCodePoint(List<byte> o, int cp)
        {
            if (cp < 0x80)
            {
                o.Add((byte)cp);
            }
            else if (cp < 0x800)
            {
                o.Add((byte)(0xC0 | (cp >> 6)));
                o.Add((byte)(0x80 | (cp & 0x3F)));
            }
            else if (cp < 0x10000)
            {
                o.Add((byte)(0xE0 | (cp >> 12)));
                o.Add((byte)(0x80 | ((cp >> 6) & 0x3F)));
                o.Add((byte)(0x80 | (cp & 0x3F)));
            }
            else
            {
                o.Add((byte)(0xF0 | (cp >> 18)));
                o.Add((byte)(0x80 | ((cp >> 12) & 0x3F)));
                o.Add((byte)(0x80 | ((cp >> 6) & 0x3F)));
                o.Add((byte)(0x80 | (cp & 0x3F)));
            }
        }

        public string Str()
        {
            // Skips the opening quote that the caller has already checked.
            I++;
            var bytes = new List<byte>();
            while (true)
            {
                if (I >= B.Length) throw Fail(); // unterminated
                var c = B[I];
                if (c == '"')
                {
                    I++;
                    return Encoding.UTF8.GetString(bytes.ToArray());
                }
                // Raw bytes below 0x20 must be escaped; DEL (0x7F) and non-ASCII bytes are
                // accepted raw.
                if (c < 0x20) throw Fail(); // raw control chars are illegal
                if (c != '\\')
                {
                    bytes.Add(c);
                    I++;
                    continue;
                }
                I++;
                if (I >= B.Length) throw Fail();
                var esc = B[I];
                I++;
                switch (esc)
                {
                    case (byte)'"':
                    // An escaped slash decodes to "/"; Jcs writes it raw, so such input is never
                    // canonical.
                    case (byte)'/':
                    case (byte)'\\':
                        bytes.Add(esc);
                        continue;
                    case (byte)'b': bytes.Add(0x08); continue;
                    case (byte)'f': bytes.Add(0x0C); continue;
                    case (byte)'n': bytes.Add(0x0A); continue;
                    case (byte)'r': bytes.Add(0x0D); continue;
                    case (byte)'t': bytes.Add(0x09); continue;
                    case (byte)'u': break;
                    default: throw Fail();
                }
                var cp = Hex4();
                if (cp < 0) throw Fail();
                // Accepts only a high surrogate D800 to DBFF followed by an escaped low surrogate
                // DC00 to DFFF; a lone high or low surrogate fails.
                if (cp >= 0xD800 && cp <= 0xDFFF)
                {
                    // only a high surrogate followed by an escaped low surrogate
                    if (cp >= 0xDC00 || I + 6 > B.Length || B[I] != '\\' || B[I + 1] != 'u') throw Fail();
                    I += 2;
                    var low = Hex4();
                    // A bad hex value from Hex4 is -1, which this range check also rejects.
                    if (low < 0xDC00 || low > 0xDFFF) throw Fail();
                    cp = 0x10000 + ((cp - 0xD800) << 10) + (low - 0xDC00);
                }
                AppendCodePoint(bytes, cp);
            }
        }
    }
}
