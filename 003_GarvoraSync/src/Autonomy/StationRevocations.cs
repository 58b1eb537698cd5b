namespace Garvora.Sync.Autonomy;

/// <summary>
/// The station's kept REVOCATIONS, the v2 posture's <c>revocationsVersion</c>. A grant does not
/// outlive its authority: a live revocation that covers a device refuses it.
///
/// <see cref="Tokens"/> hands out a snapshot of the kept tokens.
/// </summary>
public sealed class StationRevocations
{
    /// <summary>The most revocations kept; beyond it the oldest is dropped, so the file cannot grow
    /// without bound.</summary>
    public const int MaxKept = 1024;

    /// <summary>
    /// One lock guards _items; verification runs outside it so a slow verify never blocks readers.
    /// </summary>
    private readonly object _lock = new();
    private readonly List<(string Token, AutonomyRevocation Rev)> _items = [];

    public StationRevocations(
        IEnumerable<string>? tokens = null, TrustSet? trust = null, DocContext? ctx = null)
    {
        // Without both trust and context no token can be verified, so nothing is loaded and the
        // set starts empty.
        if (tokens is null || trust is null || ctx is null) return;
        foreach (var t in tokens) Accept(t, trust, ctx);
    }

    /// <summary>The kept tokens — for persisting.</summary>
    public IReadOnlyList<string> Tokens { get { lock (_lock) return [.. _items.Select(x => x.Token)]; } }

    /// <summary>The highest kept revocation version.</summary>
    public long MaxVersion { get { lock (_lock) return _items.Count == 0 ? 0 : _items.Max(x => x.Rev.Version); } }

    /// <summary>Verify + keep a presented token. True only when it was NEW and trusted; false for a
    /// duplicate or an untrusted token.</summary>
    public bool Accept(string? token, TrustSet trust, DocContext ctx)
    {
        // A fast path that skips verifying a token already kept.
        lock (_lock) if (_items.Any(x => x.Token == token)) return false;
        AutonomyRevocation rev;
        try { rev = AutonomyDocs.VerifyRevocation(token, trust, ctx); }
        catch (AutonomyException) { return false; }
        lock (_lock)
        {
            // The re-check closes the race across the verify above: two syncs delivering the same
            // token cannot both insert. `rev.Id` keys the set — two revocations for one subject are
            // one fact.
            if (_items.Any(x => x.Token == token || x.Rev.Id == rev.Id)) return false;
            // Only verified revocations are stored, so every kept entry is one the trust set
            // accepted.
            _items.Add((token!, rev));
            // At most one entry is added per call, so removing one keeps the count at MaxKept;
            // index 0 is the oldest insert.
            if (_items.Count > MaxKept) _items.RemoveAt(0);
            return true;
        }
    }

    /// <summary>Does a KEPT, TRUSTED Device revocation cover this installation+epoch? A revocation
    /// of a different location or epoch does not cover.</summary>
    public bool IsDeviceRevoked(string locationId, string installationId, long epoch)
    {
        // Any single matching kept revocation is enough to refuse the device.
        lock (_lock)
            return _items.Any(x => x.Rev.RevokesDevice(locationId, installationId, epoch));
    }
}
