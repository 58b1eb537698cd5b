namespace Garvora.Sync.Autonomy;

/// <summary>Local POS state.</summary>
public sealed record PosStationState
{
    /// <summary>
    /// Format version of this state, starting at 1 for a new record.
    /// </summary>
    public int V { get; init; } = 1;
    public string Iss { get; init; } = "";
    public string Brand { get; init; } = "";
    public string OwnerId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string InstallationId { get; init; } = "";
    public string DeviceJkt { get; init; } = "";
    public long DeviceEpoch { get; init; }
    public string KeyLevel { get; init; } = "";
    public string Certificate { get; init; } = "";
    public string Trust { get; init; } = "";
    public long TrustVersion { get; init; }
    public string Policy { get; init; } = "";
    public long PolicyVersion { get; init; }
    public string Roster { get; init; } = "";
    public long RosterVersion { get; init; }
    /// <summary>
    /// Non-nullable members default to empty values rather than null, so a fresh record can be read
    /// without null checks.
    /// </summary>
    public IReadOnlyList<string> Revocations { get; init; } = Array.Empty<string>();
    public long RevocationsVersion { get; init; }
    public long BundleVersion { get; init; }
    public long BundleExp { get; init; }
    public long BundleSyncUntil { get; init; }
    public IReadOnlyList<PosPersonGrant> People { get; init; } = Array.Empty<PosPersonGrant>();
    public IReadOnlyList<LocalStaffKit> LocalStaff { get; init; } = Array.Empty<LocalStaffKit>();
    public IReadOnlyList<LocalStaffKit> OutgoingKits { get; init; } = Array.Empty<LocalStaffKit>();
    public IReadOnlyList<string> LocalRevocations { get; init; } = Array.Empty<string>();
    /// <summary>
    /// A fresh record starts with a default PIN counter and clock instead of null.
    /// </summary>
    public PinCounterState PinCounter { get; init; } = new();
    public PosClockState Clock { get; init; } = new();
}

/// <summary>
/// Code carries a machine-readable reason alongside the exception message.
/// </summary>
public sealed class PosStationException : Exception
{
    public string Code { get; }
}
