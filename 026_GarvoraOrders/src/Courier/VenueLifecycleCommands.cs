using Garvora.Auth.Canon;

namespace Garvora.Orders.Courier;

/// <summary>
/// Дії життєвого циклу замовлення від імені закладу: запис команди й підтвердження
/// за canon-станом замовлення. Один запис на замовлення.
/// </summary>
public sealed class VenueLifecycleCommands
{
    /// <summary>
    /// Submit polls on the shared canon schedule, while a user recheck reads at once and once more
    /// three seconds later.
    /// </summary>
    public static readonly IReadOnlyList<long> DefaultDelaysMs = CanonConfirm.VerifyDelaysMs;
    public static readonly IReadOnlyList<long> RecheckDelaysMs = [0, 3000];

    /// <summary>
    /// Поточна дія для замовлення: домен, команда та її стан.
    /// </summary>
    public sealed record Entry(string OrderId, string Domain, OwnerLifecycle.Command Cmd, OwnerLifecycle.ActionState State);

    readonly Func<string, string, CancellationToken, Task<OwnerLifecycle.Canon?>> _fetchCanon;
    readonly Func<string, string, OwnerLifecycle.Command, CancellationToken, Task<string?>> _send;
    readonly Func<long, CancellationToken, Task> _sleep;
    private readonly System.Threading.Lock _lock = new();
    /// <summary>
    /// Never modified in place: Mutate swaps in a new dictionary, so a reference returned by
    /// Entries stays a consistent snapshot.
    /// </summary>
    private IReadOnlyDictionary<string, Entry> _entries = new Dictionary<string, Entry>();

    public VenueLifecycleCommands(
        Func<string, string, CancellationToken, Task<OwnerLifecycle.Canon?>> fetchCanon,
        Func<string, string, OwnerLifecycle.Command, CancellationToken, Task<string?>> send,
        Func<long, CancellationToken, Task>? sleep = null)
    {
        _fetchCanon = fetchCanon;
        _send = send;
        _sleep = sleep ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
    }

    public IReadOnlyDictionary<string, Entry> Entries
    {
        // Only the reference read is locked; readers then use the snapshot without holding the
        // lock.
        get { using (_lock.EnterScope()) return _entries; }
    }

    public event Action<IReadOnlyDictionary<string, Entry>>? Changed;

    public Entry? EntryFor(string orderId) => Entries.TryGetValue(orderId, out var e) ? e : null;

    /// <summary>Змінює копію записів під замком; <see cref="Changed"/> викликається поза замком, якщо зміну прийнято.</summary>
    private void Mutate(Func<Dictionary<string, Entry>, bool> f)
    {
        IReadOnlyDictionary<string, Entry> snapshot;
        using (_lock.EnterScope())
        {
            var m = new Dictionary<string, Entry>(_entries);
            // A false result from the callback drops the copy, so nothing changes and Changed is
            // not raised.
            if (!f(m)) return;
            _entries = m;
            snapshot = m;
        }

        // Raised outside the lock so handlers can call back into this class without deadlocking.
        Changed?.Invoke(snapshot);
    }

    private static void Put(Dictionary<string, Entry> m, Entry e, OwnerLifecycle.ActionPhase phase, string? code = null)
        => m[e.OrderId] = e with { State = new OwnerLifecycle.ActionState(e.Cmd.Type, phase, code) };

    /// <summary>
    /// User action: check that the command still applies, write it, then confirm it against canon.
    /// A command blocked by the current entry is <see cref="Outcome.Busy"/>.
    /// </summary>
    public async Task<Outcome> SubmitAsync(string domain, string orderId, OwnerLifecycle.Command cmd,
        IReadOnlyList<long>? delaysMs = null, CancellationToken ct = default)
    {
        var e = new Entry(orderId, domain, cmd, new OwnerLifecycle.ActionState(cmd.Type, OwnerLifecycle.ActionPhase.Sending));
        bool began = false;
        Mutate(m =>
        {
            var cur = m.GetValueOrDefault(orderId);
            // A rejected entry never blocks, so a failed command can be retried at once.
            if (Blocks(cur, cmd)) return false;
            m[orderId] = e;
            return began = true;
        });
        if (!began) return Outcome.Busy;

        OwnerLifecycle.Canon? read;
        try { read = await _fetchCanon(domain, orderId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { read = null; }
        catch (OperationCanceledException) { SettleLocal(e, "read", Outcome.Unknown); throw; }
        if (read is null) return SettleLocal(e, "read", Outcome.Unknown);
        // The order was re-read before writing; if the command no longer fits that state, nothing
        // is sent.
        if (!OwnerLifecycle.StillApplies(cmd, read)) return SettleLocal(e, "changed", Outcome.Changed);
        // Only validates that the command can be built; the result is discarded and invalid input
        // is rejected without sending.
        try { OwnerLifecycle.BuildSignal(cmd); }
        catch (OwnerLifecycle.InvalidCommandException) { return Settle(e, Outcome.Rejected, "invalid_command"); }

        string? refusal;
        try { refusal = await _send(domain, orderId, cmd, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { refusal = OwnerLifecycle.WriteRefusal(ex); }
        catch (OperationCanceledException) { Settle(e, Outcome.Unknown); throw; }
        if (refusal is not null) return Settle(e, Outcome.Rejected, refusal);

        // If the entry was replaced or dismissed during the send, no confirmation polling happens.
        if (!Update(e, OwnerLifecycle.ActionPhase.Waiting)) return Outcome.Stale;
        return await ConfirmAsync(e, delaysMs ?? DefaultDelaysMs, ct);
    }

    /// <summary>Re-checks an unconfirmed or unknown action against canon.</summary>
    public async Task<Outcome> RecheckAsync(string orderId, IReadOnlyList<long>? delaysMs = null,
        CancellationToken ct = default)
    {
        var e = EntryFor(orderId);
        if (e is null) return Outcome.Stale;
        // Only settled, unresolved entries may be rechecked; pending or rejected ones return
        // Stale.
        if (e.State.Phase is not OwnerLifecycle.ActionPhase.Unconfirmed and not OwnerLifecycle.ActionPhase.Unknown)
            return Outcome.Stale;
        if (!Update(e, OwnerLifecycle.ActionPhase.Waiting)) return Outcome.Stale;
        return await ConfirmAsync(e, delaysMs ?? RecheckDelaysMs, ct);
    }

    /// <summary>Removes a settled entry, but does not cancel sending/waiting.</summary>
    public void Dismiss(string orderId)
        => Mutate(m =>
        {
            var term = m.TryGetValue(orderId, out var e)
                && e.State.Phase is not OwnerLifecycle.ActionPhase.Sending
                and not OwnerLifecycle.ActionPhase.Waiting;
            // A pending entry is kept, so dismissing cannot interrupt an in-flight command.
            return term && m.Remove(orderId);
        });

    public void ClearAll() => Mutate(m =>
    {
        if (m.Count == 0) return false;
        m.Clear();
        return true;
    });

    /// <summary>
    /// Reads canon at the given delays. Confirmation removes the entry, a rejection is shown.
    /// If no read succeeded the result is <see cref="Outcome.Unknown"/>, otherwise <see cref="Outcome.Unconfirmed"/>.
    /// <see cref="Outcome.Stale"/> – the entry was replaced by another command.
    /// </summary>
    private async Task<Outcome> ConfirmAsync(Entry e, IReadOnlyList<long> delaysMs, CancellationToken ct)
    {
        var anyRead = false;
        long elapsed = 0;
        // Delays are offsets from the start, not gaps: for [0, 3000] the first read is immediate
        // and the second waits 3000 ms. Offsets that are not larger than the elapsed time do not
        // sleep.
        foreach (var at in delaysMs)
        {
            try { if (at > elapsed) await _sleep(at - elapsed, ct); }
            catch (OperationCanceledException) { Settle(e, anyRead ? Outcome.Unconfirmed : Outcome.Unknown); throw; }
            elapsed = Math.Max(elapsed, at);
            // Checked before every read, so a replaced or dismissed entry stops the polling.
            if (EntryFor(e.OrderId)?.Cmd.Id != e.Cmd.Id) return Outcome.Stale;

            OwnerLifecycle.Canon? c;
            try { c = await _fetchCanon(e.Domain, e.OrderId, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested) { c = null; }
            catch (OperationCanceledException) { Settle(e, anyRead ? Outcome.Unconfirmed : Outcome.Unknown); throw; }
            // A failed read is skipped and the remaining delays are still tried.
            if (c is null) continue;
            anyRead = true;
            switch (OwnerLifecycle.Resolve(e.Cmd, c))
            {
                case OwnerLifecycle.Resolution.Confirmed: return Settle(e, Outcome.Confirmed);
                case OwnerLifecycle.Resolution.Rejected r: return Settle(e, Outcome.Rejected, r.Code);
            }
        }

        // Unknown means every read failed; Unconfirmed means canon was read but never showed the
        // result. An empty delay list gives Unknown.
        return Settle(e, anyRead ? Outcome.Unconfirmed : Outcome.Unknown);
    }

    /// <summary>Переводить поточний запис у <paramref name="phase"/>; false, якщо запис уже замінено.</summary>
    private bool Update(Entry e, OwnerLifecycle.ActionPhase phase)
    {
        bool ok = false;
        Mutate(m =>
        {
            var cur = m.GetValueOrDefault(e.OrderId);
            if (cur is null || cur.Cmd.Id != e.Cmd.Id) return false;
            Put(m, cur, phase);
            return ok = true;
        });
        return ok;
    }

    /// <summary>Failure before any send (read failed or the state changed): the entry is rejected with a local code.</summary>
    private Outcome SettleLocal(Entry e, string code, Outcome outcome)
    {
        bool ok = false;
        Mutate(m =>
        {
            var cur = m.GetValueOrDefault(e.OrderId);
            if (cur is null || cur.Cmd.Id != e.Cmd.Id) return false;
            Put(m, cur, OwnerLifecycle.ActionPhase.Rejected, code);
            return ok = true;
        });
        return ok ? outcome : Outcome.Stale;
    }

    /// <summary>
    /// Completes the command, but only if the entry still holds the same command.
    /// An entry replaced or dismissed meanwhile is left untouched and the result is <see cref="Outcome.Stale"/>.
    /// </summary>
    private Outcome Settle(Entry e, Outcome outcome, string? code = null)
    {
        var ok = false;
        Mutate(m =>
        {
            var cur = m.GetValueOrDefault(e.OrderId);
            // Matching by command id keeps a late result from overwriting a newer command on the
            // same order.
            if (cur is null || cur.Cmd.Id != e.Cmd.Id) return false;
            ok = true;
            switch (outcome)
            {
                // A confirmed command leaves no entry behind; every other outcome stays visible
                // until dismissed.
                case Outcome.Confirmed: m.Remove(e.OrderId); break;
                case Outcome.Rejected: Put(m, cur, OwnerLifecycle.ActionPhase.Rejected, code); break;
                case Outcome.Unconfirmed: Put(m, cur, OwnerLifecycle.ActionPhase.Unconfirmed); break;
                case Outcome.Unknown: Put(m, cur, OwnerLifecycle.ActionPhase.Unknown); break;
                default: return false;
            }
            return true;
        });
        return ok ? outcome : Outcome.Stale;
    }

    /// <summary>
    /// A new command is blocked while the current entry is sending or waiting, or when the current
    /// not-rejected entry is the same command (same holder, taken_at, attempt and return).
    /// </summary>
    private static bool Blocks(Entry? cur, OwnerLifecycle.Command cmd)
        => cur is not null && cur.State.Phase is not OwnerLifecycle.ActionPhase.Rejected
           && (cur.State.Phase is OwnerLifecycle.ActionPhase.Sending or OwnerLifecycle.ActionPhase.Waiting
               || cur.Cmd is var c && c.HolderSub.Trim() == cmd.HolderSub.Trim() && c.TakenAt.Trim() == cmd.TakenAt.Trim()
               && (c.AttemptId ?? "").Trim() == (cmd.AttemptId ?? "").Trim()
               && (c.ReturnId ?? "").Trim() == (cmd.ReturnId ?? "").Trim());

    public enum Outcome { Confirmed, Rejected, Unconfirmed, Unknown, Stale, Changed, Busy }
}
