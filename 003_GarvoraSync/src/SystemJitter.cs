using System.Security.Cryptography;

namespace Garvora.Sync;

/// <summary>
/// Production jitter, drawn uniformly from the OS CSPRNG via <see cref="RandomNumberGenerator.Fill"/>.
/// The sampling lives here, apart from the deterministic delay formula, so tests script the
/// seam rather than control the hardware RNG.
/// </summary>
public sealed class SystemJitter : IJitterSource
{
    /// <summary>The process-wide jitter source; the OS CSPRNG holds no state of its own.</summary>
    public static SystemJitter Instance { get; } = new();

    /// <summary>Uniform in <c>[min, max]</c> inclusive; <c>min</c> on a degenerate range.</summary>
    public long Next(long min, long max)
    {
        // Also covers min equal to max, where the only value is min, and avoids a zero modulus.
        if (max <= min) return min;
        // The range is inclusive: for min 0 and max 3 the modulus is 4, giving 0 through 3.
        return min + (long)(RandomULong() % (ulong)(max - min + 1));
    }

    /// <summary>Unbiased 64-bit draw. The modulus bias is under 2<sup>-32</sup> over any 32-bit
    /// range a backoff window uses, so rejection sampling buys nothing here.</summary>
    private static ulong RandomULong()
    {
        Span<byte> buf = stackalloc byte[8];
        RandomNumberGenerator.Fill(buf);
        // Host byte order is used; any order is equally uniform for random bytes.
        return BitConverter.ToUInt64(buf);
    }
}
