namespace Garvora.Courier.Core;

/// <summary>
///     The account boundary for feed loads: a sign-out flag, an epoch that advances
///     on every sign-out, and a monotonic seq that marks the latest load.
/// </summary>
public sealed class CourierSession
{
    private readonly object _lock = new();
    /// <summary>
    /// The epoch changes only in BeginSignOut, so reopening keeps tickets taken after that sign-out
    /// valid.
    /// </summary>
    private int _epoch;
    private long _latestSeq;
    private bool _leaving;
    /// <summary>
    /// Null means never fetched, or cleared by a sign-out.
    /// </summary>
    private long? _locationsFetchedAtMs;

    /// <summary>
    ///     Whether the account is mid sign-out. The predicate only goes false again
    ///     through <see cref="FinishSignOut" /> or <see cref="OnSignedIn" />.
    /// </summary>
    public bool IsLeaving
    {
        get
        {
            lock (_lock)
            {
                return _leaving;
            }
        }
    }

    /// <summary>
    ///     When the location map was last fetched, for the TTL in
    ///     <see cref="LocationsFreshness" />; null means never.
    /// </summary>
    public long? LocationsFetchedAtMs
    {
        get
        {
            lock (_lock)
            {
                return _locationsFetchedAtMs;
            }
        }
    }

    /// <summary>
    ///     Close the boundary for a sign-out: the flag goes up and the generation
    ///     advances under one lock, so no worker that started for this account can
    ///     qualify afterwards. The location fetch time is dropped so a later sign-in
    ///     reloads the map.
    /// </summary>
    public void BeginSignOut()
    {
        lock (_lock)
        {
            _leaving = true;
            // Raising the flag and bumping the epoch together ensures a load cannot pass IsCurrent
            // after the flag drops in FinishSignOut, since its epoch is already old.
            _epoch++;
            _locationsFetchedAtMs = null;
        }
    }

    /// <summary>
    ///     Reopen the boundary when the sign-out settles into the sign-in surface,
    ///     so the next account's loads can start.
    /// </summary>
    public void FinishSignOut()
    {
        lock (_lock)
        {
            // Only the flag is cleared; the epoch bumped at sign-out keeps older tickets stale.
            _leaving = false;
        }
    }

    /// <summary>
    ///     Reopen the boundary for a signal that signs the user in without going
    ///     through sign-out. Idempotent: a live boundary stays open and its epoch
    ///     untouched.
    /// </summary>
    public void OnSignedIn()
    {
        lock (_lock)
        {
            _leaving = false;
        }
    }

    /// <summary>
    ///     Take a ticket before a feed load: current epoch, the account id, and the
    ///     next seq. Later calls advance the seq, so a still-running load becomes
    ///     out-of-date.
    /// </summary>
    public Ticket NewTicket(string sub)
    {
        lock (_lock)
        {
            // Pre-increment: the first ticket has seq 1, and the seq is never reset, even across
            // accounts.
            return new Ticket(_epoch, sub, ++_latestSeq);
        }
    }

    /// <summary>
    ///     Whether the completed ticket may still write, judged together with the
    ///     account id the caller reads after loading. Any of sign-out in progress,
    ///     a boundary change, another account, or a newer load means this write is
    ///     stale.
    /// </summary>
    public bool IsCurrent(Ticket ticket, string nowSub)
    {
        lock (_lock)
        {
            // All four conditions are read under one lock so a concurrent sign-out or new ticket
            // cannot slip between them.
            return !_leaving && ticket.Epoch == _epoch && ticket.Sub == nowSub && ticket.Seq == _latestSeq;
        }
    }

    /// <summary>Record when the location map was fetched.</summary>
    public void NoteLocationsFetched(long atMs)
    {
        lock (_lock)
        {
            // The last writer wins; callers only record a time from a current load.
            _locationsFetchedAtMs = atMs;
        }
    }

    /// <summary>
    ///     The generation and account for one started feed load. Stale when any
    ///     of the boundary epoch, the account id, or the latest seq has changed.
    /// </summary>
    public sealed record Ticket(int Epoch, string Sub, long Seq);
}
