using System.Collections.Concurrent;
using System.Collections.Immutable;
using Garvora.Auth.Canon;
using Garvora.Delivery.Lifecycle;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

/// <summary>
/// The live courier's in-flight lifecycle actions, keyed by order (the v1
/// delivery ``OwnerActionsController`` shape: at most one in-flight action
/// per order; an action is busy until it is
/// <see cref="CourierLifecycle.ActionPhase.Rejected"/> or, once confirmed, dropped). Snapshot-immutable for
/// the listening shell. Processing concern ONLY (ESPEC-COURIER-001 §§5/13).
/// </summary>
public sealed class CourierLifecycleController
{
    public sealed record Entry(string OrderId, string Domain, CourierLifecycle.Command Cmd, CourierLifecycle.ActionState State);

    public enum Outcome
    {
        Confirmed,
        Rejected,
        Unconfirmed,
        Unknown,
        Stale,
    }

    /// <summary>
    /// Offsets from the start of a recheck, not gaps: 0 reads at once, 3000 reads about three
    /// seconds later.
    /// </summary>
    public static readonly IReadOnlyList<long> RecheckDelaysMs = [0L, 3000L];

    private readonly Func<string, string, CancellationToken, Task<OrderFile>> _fetchCanon;
    private readonly Func<string, string, CourierLifecycle.Command, CancellationToken, Task<string?>> _send;
    private readonly Func<long, CancellationToken, Task> _sleep;
    private readonly object _lock = new();
    private ImmutableDictionary<string, Entry> _entries = ImmutableDictionary<string, Entry>.Empty;

    /// <summary>
    /// Confirmed outcomes observed by <see cref="DropStaleWith"/> after it
    /// dropped the entry: the running confirmation must still OBSERVE the
    /// outcome once — a result is never dropped on the floor (<see
    /// cref="LostOwnership"/>). One retained outcome per command id.
    /// </summary>
    private readonly Dictionary<string, Outcome> _finished = [];

    public CourierLifecycleController(
        Func<string, string, CancellationToken, Task<OrderFile>> fetchCanon,
        Func<string, string, CourierLifecycle.Command, CancellationToken, Task<string?>> send,
        Func<long, CancellationToken, Task>? sleep = null)
    {
        _fetchCanon = fetchCanon;
        _send = send;
        // The sleep hook exists so delays can be replaced; by default cancellation ends the wait
        // with an exception.
        _sleep = sleep ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
    }

    /// <summary>
    /// Readers get an immutable snapshot without taking the lock; writes happen only under the lock
    /// through Publish.
    /// </summary>
    public IReadOnlyDictionary<string, Entry> Entries => Volatile.Read(ref _entries);

    public Entry? EntryFor(string orderId) => Entries.GetValueOrDefault(orderId);

    public event Action? Changed;

    private static bool Busy(Entry? e) => e is not null
                                          && e.State.Phase != CourierLifecycle.ActionPhase.Rejected;

    private void Publish(ImmutableDictionary<string, Entry> next)
    {
        // An unchanged dictionary raises no event, so no-op updates do not wake listeners.
        if (ReferenceEquals(next, _entries)) return;
        Volatile.Write(ref _entries, next);
        // Changed fires while the lock is held; a handler that calls back into this controller
        // from another thread would block until the lock is released.
        Changed?.Invoke();
    }

    public bool TryBegin(string domain, string orderId, CourierLifecycle.Command cmd)
    {
        lock (_lock)
        {
            // At most one unsettled action per order; a Rejected entry may be replaced by a new
            // command.
            if (Busy(_entries.GetValueOrDefault(orderId))) return false;
            Publish(_entries.SetItem(orderId, new Entry(orderId, domain, cmd,
                StateOf(cmd, CourierLifecycle.ActionPhase.Sending))));
            return true;
        }
    }

    public async Task<Outcome> RunAsync(string orderId,
        IReadOnlyList<long>? delaysMs = null, CancellationToken ct = default)
    {
        Entry? e;
        lock (_lock)
        {
            e = EntryFor(orderId);
            // Only an entry still Sending may send, and it is moved to Waiting before the send, so a
            // second RunAsync for the same begin returns Stale instead of sending again.
            if (e is null || e.State.Phase != CourierLifecycle.ActionPhase.Sending
                || !Update(e, CourierLifecycle.ActionPhase.Waiting)) return Outcome.Stale;
        }

        string? refusal;
        try
        {
            refusal = await _send(e.Domain, orderId, e.Cmd, ct).ConfigureAwait(false);
        }
        // A cancelled send may still have landed: the entry is left Unknown, so it can be rechecked
        // or dismissed instead of staying Waiting.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { Update(e, CourierLifecycle.ActionPhase.Unknown); throw; }
        catch (CourierLifecycle.InvalidCommandException) { return Settle(e, Outcome.Rejected, "invalid_command"); }
        catch (Exception ex) { refusal = CourierLifecycle.WriteRefusal(ex); }

        if (refusal != null) return Settle(e, Outcome.Rejected, refusal);
        // The entry may have been dropped or settled while the send ran; then the outcome comes
        // from LostOwnership instead of polling.
        if (!Update(e, CourierLifecycle.ActionPhase.Waiting)) return LostOwnership(e);
        return await ConfirmAsync(e, delaysMs ?? CanonConfirm.VerifyDelaysMs, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Another finder re-check on an UNRESOLVED action (Unconfirmed/Unknown),
    /// keyed on its own retained entry (ESPEC-COURIER-001 §13.8[f]; the v1
    /// shape, ``OwnerActionsController.RecheckAsync``): the received-push gap.
    /// </summary>
    public async Task<Outcome> RecheckAsync(string orderId,
        IReadOnlyList<long>? delaysMs = null, CancellationToken ct = default)
    {
        var e = EntryFor(orderId);
        // Only unresolved entries may be rechecked; Sending, Waiting and Rejected ones
        // return Stale.
        if (e is null || e.State.Phase is not (CourierLifecycle.ActionPhase.Unconfirmed
            or CourierLifecycle.ActionPhase.Unknown)) return Outcome.Stale;
        if (!Update(e, CourierLifecycle.ActionPhase.Waiting)) return LostOwnership(e);
        return await ConfirmAsync(e, delaysMs ?? RecheckDelaysMs, ct).ConfigureAwait(false);
    }

    public void Dismiss(string orderId)
    {
        lock (_lock)
        {
            if (_entries.GetValueOrDefault(orderId) is
                {
                    // In-flight and checking entries are never dismissed, so a running
                    // confirmation keeps its entry.
                    State.Phase: CourierLifecycle.ActionPhase.Unconfirmed
                        or CourierLifecycle.ActionPhase.Unknown
                        or CourierLifecycle.ActionPhase.Rejected
                })
                Publish(_entries.Remove(orderId));
        }
    }

    public void ClearAll()
    {
        lock (_lock)
        {
            // Retained outcomes go too, so a confirmation still running after this reports Stale.
            _finished.Clear();
            Publish(ImmutableDictionary<string, Entry>.Empty);
        }
    }

    /// <summary>
    /// Drop terminal and verified live assignment facts that a later holder
    /// change made stale. This is parity with
    /// <c>Garvora.Desktop.SyncClient.OwnerActionsController.DropStaleWith</c>:
    /// ``holder_assigned`` is in-flight only while it still describes the exact
    /// canonical holder; ``receive_return`` is exempt until its own clear signal.
    /// Other exact terminal/non-terminal assignment facts settle as the same
    /// stale-assignment state, never to action-specific semantics.
    /// Missing / unreadable canon keeps the existing confirmation polling UX.
    /// </summary>
    public void DropStaleWith(IReadOnlyList<CourierOrder> live)
    {
        lock (_lock)
        {
            var liveByOrder = new Dictionary<string, CourierOrder>();
            // A later duplicate order id replaces an earlier one.
            foreach (var order in live) liveByOrder[order.OrderId] = order;

            var next = _entries;
            foreach (var (orderId, entry) in _entries)
            {
                if (!liveByOrder.TryGetValue(orderId, out var current)) continue;
                // receive_return entries are never touched here, whatever the holder.
                if (entry.Cmd.Type == "receive_return") continue;

                // Both holder sub and takenAt must match after trimming; a re-take by the same
                // courier with a new takenAt counts as a change.
                var holderStillMatches =
                    (current.CourierSub ?? "").Trim() == entry.Cmd.HolderSub.Trim()
                    && (current.TakenAt ?? "").Trim() == entry.Cmd.TakenAt.Trim();
                if (holderStillMatches) continue;

                switch (CourierLifecycle.Resolve(entry.Cmd, current.LifecycleCanon()))
                {
                    case CourierLifecycle.Resolution.Confirmed:
                        // The holder left before our confirm poll could see the
                        // retained write; still report the observed outcome once.
                        _finished[entry.Cmd.Id] = Outcome.Confirmed;
                        next = next.Remove(orderId);
                        break;
                    case CourierLifecycle.Resolution.Rejected(var code):
                        next = next.SetItem(orderId, entry with
                        {
                            State = StateOf(entry.Cmd, CourierLifecycle.ActionPhase.Rejected, code),
                        });
                        break;
                    default:
                        // Any unresolved resolution settles as stale_assignment, so the action is
                        // no longer busy and a new one may begin.
                        next = next.SetItem(orderId, entry with
                        {
                            State = StateOf(entry.Cmd, CourierLifecycle.ActionPhase.Rejected, "stale_assignment"),
                        });
                        break;
                }
            }
            Publish(next);
        }
    }

    /// <summary>
    /// This action no longer owns a live entry: hand a retained outcome back
    /// ONCE, report Rejected when its own entry was settled meanwhile, and
    /// map anything else to Stale.
    /// </summary>
    private Outcome LostOwnership(Entry e)
    {
        lock (_lock)
        {
            // Remove makes the retained outcome single-use; a second call for the same command
            // gets Stale or Rejected.
            if (_finished.Remove(e.Cmd.Id, out var outcome)) return outcome;
            var current = _entries.GetValueOrDefault(e.OrderId);
            // Rejected only if the same command's entry is still present and settled; a replaced
            // or removed entry gives Stale.
            return current?.Cmd.Id == e.Cmd.Id
                   && current.State.Phase == CourierLifecycle.ActionPhase.Rejected
                ? Outcome.Rejected : Outcome.Stale;
        }
    }

    private async Task<Outcome> ConfirmAsync(Entry e, IReadOnlyList<long> delaysMs, CancellationToken ct)
    {
        var anyRead = false;
        long elapsed = 0;
        foreach (var at in delaysMs)
        {
            // Delays are absolute offsets: for 0 and 3000 it reads at once, then sleeps 3000 ms;
            // out-of-order offsets never sleep backwards.
            // A cancelled wait or read leaves the entry as an ended poll would, so it can be
            // rechecked or dismissed instead of staying Waiting.
            if (at > elapsed)
            {
                try { await _sleep(at - elapsed, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                { Update(e, anyRead ? CourierLifecycle.ActionPhase.Unconfirmed : CourierLifecycle.ActionPhase.Unknown); throw; }
            }
            elapsed = Math.Max(elapsed, at);

            var current = EntryFor(e.OrderId);
            // Checked before every read so a drop, dismissal or newer command ends polling without
            // a late write.
            if (current?.Cmd.Id != e.Cmd.Id
                || current.State.Phase == CourierLifecycle.ActionPhase.Rejected)
                return LostOwnership(e);

            OrderFile? file;
            try { file = await _fetchCanon(e.Domain, e.OrderId, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { Update(e, anyRead ? CourierLifecycle.ActionPhase.Unconfirmed : CourierLifecycle.ActionPhase.Unknown); throw; }
            catch (Exception) { file = null; }

            if (file != null)
            {
                anyRead = true;
                switch (CourierLifecycle.Resolve(e.Cmd, file.LifecycleCanon()))
                {
                    case CourierLifecycle.Resolution.Confirmed:
                        return Settle(e, Outcome.Confirmed, null);
                    case CourierLifecycle.Resolution.Rejected(var code):
                        return Settle(e, Outcome.Rejected, code);
                }
            }
        }
        return Settle(e, anyRead ? Outcome.Unconfirmed : Outcome.Unknown, null);
    }

    private static CourierLifecycle.ActionState StateOf(CourierLifecycle.Command cmd, CourierLifecycle.ActionPhase phase, string? code = null)
        => new(cmd.Type, phase, code);

    private bool Update(Entry e, CourierLifecycle.ActionPhase phase)
    {
        lock (_lock)
        {
            var current = _entries.GetValueOrDefault(e.OrderId);
            if (current?.Cmd.Id != e.Cmd.Id) return false;
            if (current.State.Phase == CourierLifecycle.ActionPhase.Rejected) return false;
            Publish(_entries.SetItem(e.OrderId, current with { State = StateOf(e.Cmd, phase) }));
            return true;
        }
    }

    private Outcome Settle(Entry e, Outcome outcome, string? code)
    {
        lock (_lock)
        {
            var current = _entries.GetValueOrDefault(e.OrderId);
            // A replaced or removed entry is never overwritten; the caller gets the outcome
            // DropStaleWith retained for it, else Stale, and this outcome is discarded.
            if (current?.Cmd.Id != e.Cmd.Id) return LostOwnership(e);
            var next = outcome switch
            {
                Outcome.Confirmed => _entries.Remove(e.OrderId),
                Outcome.Rejected => _entries.SetItem(e.OrderId, current with
                {
                    State = StateOf(e.Cmd, CourierLifecycle.ActionPhase.Rejected, code),
                }),
                Outcome.Unconfirmed => _entries.SetItem(e.OrderId, current with
                {
                    State = StateOf(e.Cmd, CourierLifecycle.ActionPhase.Unconfirmed),
                }),
                Outcome.Unknown => _entries.SetItem(e.OrderId, current with
                {
                    State = StateOf(e.Cmd, CourierLifecycle.ActionPhase.Unknown),
                }),
                _ => _entries,
            };
            Publish(next);
            return outcome;
        }
    }
}
