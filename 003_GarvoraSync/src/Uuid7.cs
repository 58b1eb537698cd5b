using System.Globalization;
using System.Security.Cryptography;

namespace Garvora.Sync;

/// <summary>UUID v7 (RFC 9562): time-sortable identifiers; format 8-4-4-4-12 lowercase.</summary>
public static class Uuid7
{
    /// <summary>Generates a UUID v7 from the given instant (or now) and a CSPRNG source for the rest.</summary>
    public static string Generate(long? nowMs = null)
    {
        var bytes = new byte[16];
        RandomNumberGenerator.Fill(bytes);
        ulong ms = (ulong)(nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The low 48 bits of the milliseconds go big-endian into bytes 0 to 5; any higher bits are
        // dropped.
        for (int i = 0; i < 6; i++) bytes[i] = (byte)(ms >> (8 * (5 - i)));
        // The high nibble of byte 6 becomes 7, which puts the version digit at index 14.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x70);
        // The top two bits of byte 8 become 10, so the character at index 19 is always 8, 9, a or
        // b, as IsValid requires.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        var hex = Convert.ToHexStringLower(bytes);
        return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
    }

    /// <summary>Strict validator: canonical shape, hex groups, version 7 and variant 10.</summary>
    public static bool IsValid(string? id)
    {
        // Only lowercase hex is accepted, matching Generate's output.
        if (id is null || id.Length != 36) return false;
        for (int i = 0; i < id.Length; i++)
        {
            char c = id[i];
            bool ok = i switch
            {
                8 or 13 or 18 or 23 => c == '-',
                14 => c == '7',
                19 => c is '8' or '9' or 'a' or 'b',
                _ => c is (>= '0' and <= '9') or (>= 'a' and <= 'f'),
            };
            if (!ok) return false;
        }
        return true;
    }

    /// <summary>Milliseconds encoded in the UUIDv7 (0 if the format is not valid).</summary>
    public static long TimestampMs(string id)
    {
        // Does not validate the id. Ids starting "00000000-03e8" give 1000 ms, and text that is
        // not hex gives 0 instead of throwing.
        var bare = id.Replace("-", "", StringComparison.Ordinal);
        if (bare.Length < 12) return 0;
        return long.TryParse(bare[..12], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var ms) ? ms : 0;
    }
}
