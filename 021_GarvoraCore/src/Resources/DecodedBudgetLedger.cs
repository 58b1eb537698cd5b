namespace Garvora.Core.Resources;

/// <summary>
/// Shares a thread-safe raster byte budget without owning user-facing source
/// bytes or runtime objects. Only successful commits become resident bytes.
/// </summary>
public sealed class DecodedBudgetLedger
{
    private readonly object _gate = new();

    private readonly Dictionary<string, Entry> _entries =
        new(StringComparer.Ordinal);

    private long _budget;
    private long _generation;
    private long _resident;
    private long _pinnedBytes;
    private long _inflight;
    private long _nextId;
    private long _clock;

    /// <summary>Creates a ledger. Negative budgets clamp to zero.</summary>
    public DecodedBudgetLedger(long budgetBytes)
    {
        _budget = Math.Max(0, budgetBytes);
    }

    /// <summary>Current raw byte budget.</summary>
    public long BudgetBytes { get { lock (_gate) return _budget; } }

    /// <summary>Monotonic generation, incremented when the budget changes.</summary>
    public long Generation { get { lock (_gate) return _generation; } }

    /// <summary>Bytes resident in committed entries.</summary>
    public long ResidentBytes { get { lock (_gate) return _resident; } }

    /// <summary>Bytes counted by committed pinned entries.</summary>
    public long PinnedBytes { get { lock (_gate) return _pinnedBytes; } }

    /// <summary>Bytes reserved by uncommitted decode operations.</summary>
    public long InflightBytes { get { lock (_gate) return _inflight; } }

    public DecodedBudgetUsage Usage()
    {
        lock (_gate) return new DecodedBudgetUsage(
            _budget, _resident, _pinnedBytes, _inflight, _entries.Count, _generation);
    }

    /// <summary>Number of committed entries.</summary>
    public int Count { get { lock (_gate) return _entries.Count; } }

    /// <summary>Updates the byte budget and increments <see cref="Generation"/>.</summary>
    public void SetBudget(long budgetBytes)
    {
        lock (_gate)
        {
            var next = Math.Max(0, budgetBytes);
            // The generation changes only when the clamped budget actually differs.
            if (next == _budget) return;
            _budget = next;
            _generation++;
        }
    }

    /// <summary>
    /// Reserves expected decodes. Optional work returns null at the budget
    /// edge; required work bypasses it, including a 0-byte budget.
    /// </summary>
    public DecodeReservation? TryReserve(long estimateBytes, bool required)
    {
        var bytes = Math.Max(0, estimateBytes);
        lock (_gate)
        {
            // The explicit zero check is needed because a 0-byte estimate on an empty ledger would
            // otherwise pass 0 > 0.
            if (!required && (_budget == 0 || _resident + _inflight + bytes > _budget))
                return null;
            _inflight += bytes;
            return new DecodeReservation(++_nextId, bytes, required, _generation);
        }
    }

    /// <summary>Releases a reservation. Cross-thread calls are safe.</summary>
    public void Cancel(DecodeReservation reservation)
    {
        lock (_gate) Close(reservation);
    }

    /// <summary>
    /// Closes a reservation and commits actual bytes under the key. Already
    /// closed reservations fail; optional ones fail when the result would
    /// exceed the budget.
    /// </summary>
    public bool Commit(DecodeReservation reservation, string key, long actualBytes, bool pin)
    {
        ArgumentNullException.ThrowIfNull(key);
        var bytes = Math.Max(0, actualBytes);
        lock (_gate)
        {
            if (reservation.Closed) return false;
            // The reservation closes even when the commit fails below, so a failed commit still
            // releases its in-flight bytes and needs no Cancel.
            Close(reservation);
            var old = _entries.TryGetValue(key, out var o) ? o : null;
            // Replacing a key counts only the change in size. Example: an old 300-byte entry
            // replaced by 500 bytes gives a delta of 200.
            var delta = bytes - (old?.Bytes ?? 0);
            // Runs after Close, so this reservation's own estimate is no longer in _inflight and
            // is not counted twice. Example: budget 1000, resident 600, only this 200-byte
            // reservation in flight; committing 400 gives 600 + 400 + 0 = 1000, which fits.
            if (!reservation.Required && _resident + delta + _inflight > _budget)
                return false;
            // Dropping first takes the old size out of the resident and pinned totals before the
            // new size is added back.
            if (old is not null) Drop(key, old);
            var entry = new Entry(bytes)
            {
                Pins = (old?.Pins ?? 0) + (pin ? 1 : 0),
                LastUse = ++_clock,
            };
            _entries[key] = entry;
            _resident += bytes;
            if (entry.Pins > 0) _pinnedBytes += bytes;
            return true;
        }
    }

    /// <summary>Pins one committed entry; missing keys return false.</summary>
    public bool Pin(string key)
    {
        lock (_gate)
            if (_entries.TryGetValue(key, out var e))
            {
                // Pinned bytes are added only when the count goes from 0 to 1.
                if (e.Pins++ == 0) _pinnedBytes += e.Bytes;
                e.LastUse = ++_clock;
                return true;
            }
        return false;
    }

    /// <summary>Unpins one committed entry; missing keys are a no-op.</summary>
    public void Unpin(string key)
    {
        lock (_gate)
        {
            // Stops the pin count from going below zero.
            if (!_entries.TryGetValue(key, out var e) || e.Pins == 0) return;
            if (--e.Pins == 0) _pinnedBytes -= e.Bytes;
        }
    }

    /// <summary>Marks a committed entry most recent; false if missing.</summary>
    public bool Touch(string key)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var e)) return false;
            e.LastUse = ++_clock;
            return true;
        }
    }

    /// <summary>Returns true when a committed entry has at least one pin.</summary>
    public bool IsPinned(string key)
    {
        lock (_gate) return _entries.TryGetValue(key, out var e) && e.Pins > 0;
    }

    /// <summary>Drops best-effort inventory without closing reservations.</summary>
    public void Remove(string key)
    {
        lock (_gate)
            if (_entries.TryGetValue(key, out var e))
                Drop(key, e);
    }

    /// <summary>
    /// Returns least-recently-used unpinned keys to remove. Pinned entries are
    /// never returned. True returns every eligible entry; false returns just
    /// enough to cover the overflow past the budget.
    /// </summary>
    public IReadOnlyList<string> EvictionCandidates(bool all = false)
    {
        lock (_gate)
        {
            // Overflow to cover. Example: budget 1000, resident 900, in flight 300 gives 200. With
            // all, the cap is never reached.
            var target = all ? long.MaxValue : _resident + _inflight - _budget;
            if (target <= 0) return Array.Empty<string>();
            var result = new List<string>();
            long planned = 0;
            foreach (var (key, e) in _entries
                .Where(p => p.Value.Pins == 0).OrderBy(p => p.Value.LastUse))
            {
                // Checked before adding, so the last key may overshoot the target. The list may
                // fall short when unpinned bytes cannot cover it.
                if (planned >= target) break;
                result.Add(key);
                planned += e.Bytes;
            }
            return result;
        }
    }

    private void Close(DecodeReservation r)
    {
        // Close is idempotent, so a Cancel after Commit, or a second Cancel, never subtracts
        // twice.
        if (r.Closed) return;
        r.Closed = true;
        _inflight -= r.EstimateBytes;
    }

    private void Drop(string key, Entry e)
    {
        _entries.Remove(key);
        _resident -= e.Bytes;
        if (e.Pins > 0) _pinnedBytes -= e.Bytes;
    }

    private sealed class Entry
    {
        public Entry(long bytes) => Bytes = bytes;
        public long Bytes { get; }
        public int Pins { get; set; }
        public long LastUse { get; set; }
    }
}
