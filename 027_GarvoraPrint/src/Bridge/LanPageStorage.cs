using System;

namespace Garvora.Print.Bridge;

public sealed record LanCertChange(string Pinned, string Presented);

/// <summary>
/// Shared fingerprint-change event bus. Callers report a rotated certificate here;
/// an open pairing flow subscribes and surfaces it.
/// The caller owns clearing it after the user decides (accept or cancel).
/// </summary>
public sealed class LanCertWatch
{
    /// <summary>
    /// One process-wide instance, so reporters and any open flow share the same change without
    /// wiring.
    /// </summary>
    public static LanCertWatch Default { get; } = new();

    private LanCertChange? _changed;

    public LanCertChange? Changed => _changed;

    public event Action<LanCertChange?>? ChangedEvent;

    public void Report(string pinned, string presented)
    {
        // Only the latest change is kept; a new report replaces an earlier one.
        _changed = new LanCertChange(pinned, presented);
        ChangedEvent?.Invoke(_changed);
    }

    public void Clear()
    {
        _changed = null;
        // Subscribers receive null on clear; a flow ignores null, so its own CertChanged stays
        // until it resets.
        ChangedEvent?.Invoke(null);
    }
}
