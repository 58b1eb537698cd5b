using System.Buffers;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Sync.Autonomy;

/// <summary>
/// RFC 4648 §5 base64url, unpadded: the wire encoding for every transport field and every sealed
/// blob. Decoding is strict — a non-alphabet character, a length ≡ 1 mod 4, or
/// non-zero slack bits are <c>malformed</c>, never silently masked.
/// </summary>
public static class B64u
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_";

    private static int[] BuildTable()
    {
        // Sized 128 so any ASCII character indexes directly; entries left at -1 mark characters
        // outside the alphabet.
        var t = new int[128];
        Array.Fill(t, -1);
        for (var i = 0; i < Alphabet.Length; i++)
            t[Alphabet[i]] = i;
        return t;
    }

    private static readonly int[] DecodeTable = BuildTable();

    /// <summary>Encode raw bytes; the padding is stripped, the two URL-unsafe symbols replaced.</summary>
    public static string Encode(ReadOnlySpan<byte> b) =>
        Convert.ToBase64String(b, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// <summary>
    /// Decode strictly. Throws <c>malformed</c>: a character outside the
    /// alphabet, a length ≡ 1 (mod 4) — the one case that is not 2 or 3 bytes — or non-zero slack
    /// bits, so a value has exactly one decoding.
    /// </summary>
    public static byte[] Decode(string s)
    {
        // Every character is validated before any length check, so a bad character is reported
        // even when the length is also wrong.
        var map = new int[s.Length];
        for (var i = 0; i < s.Length; i++)
        {
            var ch = s[i];
            // Characters at or above 128 fall outside the table and are rejected the same as
            // unmapped ASCII.
            var v = ch < 128 ? DecodeTable[ch] : -1;
            if (v < 0) throw AutonomyException.Of("malformed");
            map[i] = v;
        }

        var rem = s.Length % 4;
        if (rem == 1) throw AutonomyException.Of("malformed");
        // Output length is 3 bytes per full quartet plus 1 for a 2-char tail or 2 for a 3-char
        // tail; e.g. 10 chars give 2*3 + 1 = 7 bytes.
        var output = new byte[s.Length / 4 * 3 + (rem == 0 ? 0 : rem - 1)];
        var j = 0;
        var o = 0;
        for (; j + 4 <= s.Length; j += 4)
        {
            var q = (map[j] << 18) | (map[j + 1] << 12) | (map[j + 2] << 6) | map[j + 3];
            output[o++] = (byte)(q >> 16);
            output[o++] = (byte)(q >> 8);
            output[o++] = (byte)q;
        }

        switch (rem)
        {
            case 2:
                // A 2-char tail carries 12 bits for 8 output bits, so the low 4 bits of the second
                // character must be zero or two strings would decode alike.
                if ((map[j + 1] & 0x0f) != 0) throw AutonomyException.Of("malformed");
                output[o] = (byte)((map[j] << 2) | (map[j + 1] >> 4));
                break;
            case 3:
                // A 3-char tail carries 18 bits for 16 output bits, so the low 2 bits of the last
                // character must be zero.
                if ((map[j + 2] & 0x03) != 0) throw AutonomyException.Of("malformed");
                var q3 = (map[j] << 12) | (map[j + 1] << 6) | map[j + 2];
                output[o] = (byte)(q3 >> 10);
                output[o + 1] = (byte)((q3 >> 2) & 0xff);
                break;
        }

        return output;
    }

    /// <summary>
    /// Decode when the value is untrusted input: <c>null</c> for a missing or malformed value,
    /// never an exception.
    /// </summary>
    public static byte[] TryDecode(string s)
    {
        if (s is null) return null!;
        try { return Decode(s); }
        catch (AutonomyException) { return null!; }
    }

    /// <summary>SHA-256, base64url.</summary>
    public static string Sha256(ReadOnlySpan<byte> b) =>
        Encode(SHA256.HashData(b));

    /// <summary>
    /// Hashes the UTF-8 bytes of the string, so equal text always gives the same hash.
    /// </summary>
    public static string Sha256(string s) =>
        Sha256(Encoding.UTF8.GetBytes(s));
}
