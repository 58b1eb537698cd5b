using System.Text.Json.Nodes;
namespace Garvora.Sync;

/// <summary>Convergence stamp for LAN snapshots: the
/// (<see cref="Rev"/>, <see cref="At"/>, <see cref="Origin"/>, <see cref="Seq"/>)
/// tuple. The strictly-greater accept test is
/// <c>candidate.CompareTo(current) &gt; 0</c> — equal and older are rejected.
/// Pure data + comparison; no UI.</summary>
public readonly record struct LanWaiterStamp(long Rev, long At, string Origin, long Seq)
    : IComparable<LanWaiterStamp>
{
    /// <summary>Total order: <see cref="Rev"/>, then <see cref="At"/>, then
    /// <see cref="Origin"/> by ordinal comparison, then <see cref="Seq"/>.
    /// A greater value compares as newer.</summary>
    public int CompareTo(LanWaiterStamp other)
    {
        // Rev dominates, so a higher Rev wins even with an older At.
        var c = Rev.CompareTo(other.Rev); if (c != 0) return c;
        c = At.CompareTo(other.At); if (c != 0) return c;
        // Ordinal comparison gives the same result on every terminal regardless of culture, so
        // ties on Rev and At break identically everywhere.
        c = string.CompareOrdinal(Origin, other.Origin); if (c != 0) return c;
        // Seq separates snapshots from one origin that share Rev and At.
        return Seq.CompareTo(other.Seq);
    }

    public static bool operator >(LanWaiterStamp a, LanWaiterStamp b) => a.CompareTo(b) > 0;
    public static bool operator <(LanWaiterStamp a, LanWaiterStamp b) => a.CompareTo(b) < 0;
    public static bool operator >=(LanWaiterStamp a, LanWaiterStamp b) => a.CompareTo(b) >= 0;
    public static bool operator <=(LanWaiterStamp a, LanWaiterStamp b) => a.CompareTo(b) <= 0;
}
