/*
 * Drives one card payment at a time from the button press, through the terminal charge, to the
 * journal that records it, and reopens charges whose outcome a crash or a lost reply left
 * undecided. Each public method reads and changes state under _lock. Work that waits on the
 * terminal or calls back into the host is handed out as a delegate and run only after the lock is
 * released. A "sent" record is written before the terminal is asked, rewritten as "approved" on
 * success, and cleared once the attempt is declined, dismissed or settled. Two fields remember
 * journal writes and clears that failed, so that later reads can reuse or finish them.
 */
using System.Globalization;
using Garvora.Device;

namespace Garvora.Pos.Card;

/// <summary>
/// The press-to-journal flow of a card payment: state transitions, the
/// journal written before each charge is spent, and the recovery of charges
/// whose outcome was not known. Callbacks run after the lock is released.
/// </summary>
public sealed class CardChargeFlow
{
    private readonly ITerminalTransport _transport;
    private readonly IJournalStorage? _storage;
    /// <summary>
    /// Receives the request, op id, payment and tip; every path builds it as a closure and invokes
    /// it only after the lock is left.
    /// </summary>
    private readonly Action<CardChargeRequest, string, CardTerminalPayment, ReaderTip> _onApproved;
    /// <summary>
    /// Gets the entry, whether it was treated as paid, and a reason code such as "charge_unknown";
    /// like _onApproved, it runs after the lock.
    /// </summary>
    private readonly Action<PosChargeJournalEntry, bool, string> _onManualDecision;
    private readonly Func<string, string> _newOpId;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Guards State, _ctx and the bookkeeping fields below; delegates returned by the *Locked
    /// methods must run only after it is left.
    /// </summary>
    private readonly Lock _lock = new();

    public StateCell<CardChargeState> State { get; } = new(CardChargeState.Idle.Instance);
    public bool Busy => IsBusy(State.Value);

    /// <summary>
    /// Busy covers the states where a terminal call or status check is still in flight; Manual,
    /// Unknown, Declined, JournalFault and non-Checking recovery do not block a new start.
    /// </summary>
    private static bool IsBusy(CardChargeState s) => s is CardChargeState.Charging or CardChargeState.Reconciling
        or CardChargeState.Recovery {Stage: RecoveryStage.Checking};

    /// <summary>
    /// Serves as the detail of a synthetic Unreadable read and, in Fault, as the marker that turns
    /// that read into a WriteFailed fault instead of ReadFailed.
    /// </summary>
    private const string ClearFailedError = "finished card payment record could not be removed";

    /// <summary>
    /// The attempt in progress, or the last one not yet settled or dismissed; null tells RetryAsync
    /// and SetAsideCorruptJournalAsync that a fault came from a pending check, not a charge.
    /// </summary>
    private Ctx? _ctx;
    /// <summary>
    /// Location of the last pending check or opened recovery; the Recovery* answers, and a retry or
    /// set-aside without a context, act on it.
    /// </summary>
    private string _recoveryLocation = "";
    /// <summary>
    /// An approved entry whose journal write failed, held so the same order and amount can still be
    /// reused while the journal holds that op id.
    /// </summary>
    private (string Location, PosChargeJournalEntry Entry)? _approvedUnpersisted;
    /// <summary>
    /// A closed op whose journal clear failed; the next read that still finds that op clears it
    /// again before reporting the journal empty.
    /// </summary>
    private (string Location, string OpId)? _closedUncleared;

    public CardChargeFlow(
        ITerminalTransport transport, IJournalStorage? storage,
        Action<CardChargeRequest, string, CardTerminalPayment, ReaderTip> onApproved,
        Action<PosChargeJournalEntry, bool, string>? onManualDecision = null,
        Func<string, string>? newOpId = null,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _transport = transport;
        _storage = storage;
        _onApproved = onApproved;
        // A missing manual decision callback becomes a no-op, so it can be invoked without checks.
        _onManualDecision = onManualDecision ?? ((_, _, _) => { });
        _newOpId = newOpId ?? (o => PosCardCharge.OpId(o, null));
        _time = time ?? TimeProvider.System;
        _delay = delay!;
    }

    /// <summary>Starts a charge for the request unless one is already under way.</summary>
    public Task StartAsync(CardChargeRequest req)
    {
        Action? approved; Func<Task>? go;
        using (_lock.EnterScope())
        {
            // A second press while a charge, reconcile or recovery check runs does nothing.
            if (Busy) return Task.CompletedTask;
            go = StartLocked(req, null, 1, out approved);
        }
        // The approval of a reused charge runs before any new terminal work; both happen outside
        // the lock.
        approved?.Invoke();
        return go?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Journal read and the new attempt. Returns the work to run after the
    /// lock: a fresh charge or a recovery check; null when a fault or a
    /// reused approval took over.
    /// </summary>
    private Func<Task>? StartLocked(CardChargeRequest req, string? keepOpId, int attempt, out Action? approved)
    {
        approved = null;
        // The read already retries a clear left pending in _closedUncleared, so a closed op still
        // in storage reads as Missing.
        var read = ReadForChargeLocked(req.LocationId);
        // The context is stored even on a fault, keeping a retried attempt's op id, so RetryAsync
        // can restart this same attempt.
        if (!read.Readable) { _ctx = new Ctx(req, keepOpId ?? _newOpId(req.OrderId), attempt); State.Value = Fault(req.TerminalName, read); return null; }
        var pending = read.Entry;
        // An approved journal entry for this order and amount is reused first; failing that, the
        // held unpersisted approval, if the journal still holds its op id.
        var reuse = PosCardCharge.ReusableApprovedCharge(pending, req.OrderId, req.AmountMinor)
                    ?? UnpersistedApproval(req, pending);
        if (pending is not null && reuse is null)
        {
            // A fresh press over an unfinished charge honours recovery
            // first. A retry of that same attempt charges again under its
            // own op id.
            if (keepOpId is not null && pending.OpId == keepOpId && pending.Stage == "sent")
            {
                _ctx = new Ctx(req, keepOpId, attempt);
                return BeginChargeLocked();
            }
            return OpenRecoveryLocked(req.LocationId, pending);
        }
        if (reuse is not null)
        {
            // The reused charge's own device, op id and attempt replace the request's; its
            // terminal name and vendor apply only when not empty.
            var ctx = new Ctx(req with { DeviceId = reuse.DeviceId,
                TerminalName = string.IsNullOrEmpty(reuse.DeviceName) ? req.TerminalName : reuse.DeviceName,
                Vendor = string.IsNullOrEmpty(reuse.Vendor) ? req.Vendor : reuse.Vendor }, reuse.OpId, reuse.Attempt);
            _ctx = ctx;
            State.Value = CardChargeState.Idle.Instance;
            // Only the transaction id is kept in the journal, so auth code, RRN, brand, last four
            // digits and entry mode are null for a reused approval.
            var payment = new CardTerminalPayment(string.IsNullOrEmpty(reuse.DeviceId) ? null : reuse.DeviceId,
                ctx.Req.Vendor, reuse.TransactionId, null, null, null, null, null);
            var tip = ReaderTip.Of(reuse.TipMinor, reuse.TipUnknown);
            approved = () => _onApproved(ctx.Req, ctx.OpId, payment, tip);
            return null;
        }
        _ctx = new Ctx(req, keepOpId ?? _newOpId(req.OrderId), attempt);
        return BeginChargeLocked();
    }

    private JournalRead ReadForChargeLocked(string locationId)
    {
        var read = PosCardCharge.ReadJournalState(_storage, locationId);
        // Example: clearing op X failed, so _closedUncleared is (loc, X). The next read at loc
        // finds X, clears it again and reports Missing, or, if that clear fails too, returns
        // Unreadable with ClearFailedError.
        if (read.Status == JournalReadStatus.Valid && _closedUncleared is { } closed
            && closed.Location == locationId && closed.OpId == read.Entry!.OpId)
        {
            if (!PosCardCharge.ClearJournal(_storage, locationId, closed.OpId))
                return new JournalRead(JournalReadStatus.Unreadable, null, ClearFailedError);
            _closedUncleared = null;
            return JournalRead.Missing;
        }
        return read;
    }

    /// <summary>
    /// Order matters: missing storage wins, then Corrupt, then the clear-failure marker, so a read
    /// that failed only while clearing shows as a write fault.
    /// </summary>
    private CardChargeState.JournalFault Fault(string terminalName, JournalRead read) => new(terminalName,
        _storage is null ? JournalFaultKind.NotConfigured
            : read.Status == JournalReadStatus.Corrupt ? JournalFaultKind.Corrupt
            : read.Error == ClearFailedError ? JournalFaultKind.WriteFailed
            : JournalFaultKind.ReadFailed,
        read.Error);

    /// <summary>
    /// An approved result whose journal write failed is reused only for the
    /// same location and while the journal still holds that same charge.
    /// </summary>
    private PosChargeJournalEntry? UnpersistedApproval(CardChargeRequest req, PosChargeJournalEntry? pending)
    {
        // Nothing is reused when the held approval belongs to another location.
        if (_approvedUnpersisted is not var (location, unsafeEntry) || location != req.LocationId) return null;
        // A null pending entry never matches, so once the journal lost the op's record the held
        // approval is not reused.
        return pending?.OpId == unsafeEntry.OpId
            ? PosCardCharge.ReusableApprovedCharge(unsafeEntry, req.OrderId, req.AmountMinor)
            : null;
    }

    private void ClearClosedLocked(string locationId, string opId)
    {
        // Closing an op also forgets any held approval for it.
        if (_approvedUnpersisted is (_, var approved) && approved.OpId == opId)
            _approvedUnpersisted = null;
        // On success, a remembered failed clear is dropped only if it is this op; on failure, this
        // op replaces whatever was remembered.
        if (PosCardCharge.ClearJournal(_storage, locationId, opId))
        {
            if (_closedUncleared is (_, var closed) && closed == opId)
                _closedUncleared = null;
        }
        else
            _closedUncleared = (locationId, opId);
    }

    /// <summary>
    /// A successful write drops any held approval, even one for another op; a failed write replaces
    /// it with this entry.
    /// </summary>
    private void WriteApprovedLocked(string locationId, PosChargeJournalEntry entry) =>
        _approvedUnpersisted = PosCardCharge.WriteJournal(_storage, locationId, entry)
            ? null
            : (locationId, entry);

    /// <summary>
    /// Retries after a journal fault (the pending check again, or the same
    /// attempt) or after a decline (a new attempt, unless the journal holds
    /// another charge, which is recovered first).
    /// </summary>
    public Task RetryAsync()
    {
        Action? approved = null; Func<Task>? go;
        using (_lock.EnterScope())
        {
            var c = _ctx;
            if (State.Value is CardChargeState.JournalFault)
            {
                // A check fault goes Idle and checks the last location again. A charge fault
                // reruns StartLocked with the same op id and attempt, so that op's "sent" record
                // is charged again rather than recovered.
                if (c is null) { State.Value = CardChargeState.Idle.Instance; go = CheckPendingLocked(_recoveryLocation); }
                else go = StartLocked(c.Req, c.OpId, c.Attempt, out approved);
            }
            else if (c is not null && State.Value is CardChargeState.Declined)
            {
                // After a decline, the next try gets a new op id and the attempt number plus one:
                // a declined attempt 2 retries as attempt 3.
                var pending = ReadForChargeLocked(c.Req.LocationId);
                var reusable = new Ctx(c.Req, _newOpId(c.Req.OrderId), c.Attempt + 1);
                if (!pending.Readable)
                {
                    // On a read fault the new context is stored, so a retry from that fault starts
                    // the new attempt.
                    _ctx = reusable;
                    State.Value = Fault(c.Req.TerminalName, pending);
                    return Task.CompletedTask;
                }
                var p = pending.Entry;
                // A pending record of another op is recovered first and the declined context
                // stays. The declined op's own record, or none, lets the new attempt begin.
                if (p is not null && p.OpId != c.OpId) go = OpenRecoveryLocked(c.Req.LocationId, p);
                else { _ctx = reusable; go = BeginChargeLocked(); }
            }
            else return Task.CompletedTask;
        }
        approved?.Invoke();
        return go?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>
    /// Set aside only a journal already found corrupt. On failure the fault
    /// stays, showing the set-aside error when there is one.
    /// </summary>
    public Task SetAsideCorruptJournalAsync()
    {
        Action? approved = null; Func<Task>? go; PosChargeJournalEntry unsafeEntry;
        using (_lock.EnterScope())
        {
            // Any other state, including a read or write fault, returns without touching storage.
            if (State.Value is not CardChargeState.JournalFault { Kind: JournalFaultKind.Corrupt } f)
                return Task.CompletedTask;
            var ctx = _ctx;
            var location = ctx?.Req.LocationId ?? _recoveryLocation;
            // The invariant-culture UTC stamp with milliseconds goes to the set-aside and also
            // forms the reported op id, whatever the machine's locale.
            var stamp = _time.GetUtcNow().UtcDateTime.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
            if (!PosCardCharge.SetAsideCorruptJournal(_storage, location, stamp, out var error))
            {
                // The fault keeps its kind and terminal name; only the detail changes, and only
                // when an error is returned.
                State.Value = f with { Detail = error ?? f.Detail };
                return Task.CompletedTask;
            }
            // The reported entry carries amount 0, stage "corrupt" and attempt 1, with currency
            // and order fields taken from the context when there is one.
            unsafeEntry = new PosChargeJournalEntry("journal-corrupt-" + stamp, 0,
                ctx?.Req.Currency ?? "", "corrupt", "",
                f.TerminalName, "", ctx?.Req.OrderId, ctx?.Req.OrderNumber, 1, IsoNow());
            // Without a context, the tuple only sets Idle and yields null; with one, the same
            // attempt starts again against the journal as it now reads.
            go = ctx is null ? (State.Value = CardChargeState.Idle.Instance, (Func<Task>?)null).Item2
                : StartLocked(ctx.Req, ctx.OpId, ctx.Attempt, out approved);
        }
        // The set-aside is reported first, then any reused approval, then the new terminal work.
        _onManualDecision(unsafeEntry, false, "journal_set_aside");
        approved?.Invoke();
        return go?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>Ends the current attempt and closes its journal record.</summary>
    public void DismissDeclined()
    {
        using (_lock.EnterScope())
        {
            // The current op's record is cleared whatever the state, and dropping the context lets
            // CheckPendingAsync run again.
            if (_ctx is not null) ClearClosedLocked(_ctx.Req.LocationId, _ctx.OpId);
            _ctx = null;
            State.Value = CardChargeState.Idle.Instance;
        }
    }

    // ── Unknown and manual recovery ────────────────────────────────────────

    /// <summary>
    /// The operator's answer for a charge whose outcome stayed unknown or that
    /// was taken on the terminal by hand.
    /// </summary>
    public void OperatorResolves(bool paid)
    {
        PosChargeJournalEntry? entry; string? how; Action act;
        using (_lock.EnterScope())
        {
            // Only an Unknown or Manual state with a context accepts an answer; otherwise nothing
            // happens.
            if (_ctx is not { } c) return;
            how = State.Value switch
            {
                CardChargeState.Unknown => "charge_unknown",
                CardChargeState.Manual => "manual_terminal",
                _ => null
            };
            if (how is null) return;
            // The reported entry is the op's "sent" record rebuilt from the context and stamped
            // now.
            entry = JournalEntry(c, "sent");
            if (paid)
            {
                // Paid is approved like a terminal result with no transaction id or card data and
                // a known tip of 0, so the record becomes "approved".
                var approve = ApproveLocked(c, new("approved", null, null, null, null,
                    null, null, null, false, 0, false));
                act = () => { _onManualDecision(entry, true, how); approve(); };
            }
            else
            {
                // Not paid closes the op's record; the context stays for RetryAsync or
                // DismissDeclined.
                ClearClosedLocked(c.Req.LocationId, c.OpId);
                State.Value = new CardChargeState.Declined(c.Req.TerminalName, null, false, true);
                act = () => _onManualDecision(entry, false, how);
            }
        }
        act();
    }

    // ── Settled ────────────────────────────────────────────────────────────

    /// <summary>
    /// The payment was recorded: close its journal record and end the attempt
    /// if it is the current one.
    /// </summary>
    public void Settled(string locationId, string opId)
    {
        using (_lock.EnterScope())
        {
            ClearClosedLocked(locationId, opId);
            // State is not changed here, and a context for another op is kept.
            if (_ctx?.OpId == opId) _ctx = null;
        }
    }

    /// <summary>Looks for a charge left unfinished at this location and opens its recovery.</summary>
    public Task CheckPendingAsync(string locationId)
    {
        Func<Task>? go;
        using (_lock.EnterScope())
        {
            // No check runs while an attempt is held, so the current attempt's record is not
            // opened as a recovery.
            if (Busy || _ctx is not null) return Task.CompletedTask;
            go = CheckPendingLocked(locationId);
        }
        return go?.Invoke() ?? Task.CompletedTask;
    }

    private Func<Task>? CheckPendingLocked(string locationId)
    {
        _recoveryLocation = locationId;
        var pending = ReadForChargeLocked(locationId);
        // Without a context there is no terminal name, so the fault shows an empty one; RetryAsync
        // repeats this check.
        if (!pending.Readable) { State.Value = Fault("", pending); return null; }
        PosChargeJournalEntry? entry = pending.Entry;
        // An empty journal leaves State unchanged.
        if (entry is null) return null;
        return OpenRecoveryLocked(locationId, entry);
    }

    public void RecoveryOperatorPaid()
    {
        PosChargeJournalEntry? paid = null;
        using (_lock.EnterScope())
        {
            if (State.Value is not CardChargeState.Recovery { Stage: RecoveryStage.Unknown } rec) return;
            // The entry stays in the journal as approved until a clear such as
            // RecoveryDismissApproved or Settled removes it.
            paid = rec.Entry with { Stage = "approved" };
            WriteApprovedLocked(_recoveryLocation, paid);
            State.Value = new CardChargeState.Recovery(paid, RecoveryStage.Approved);
        }
        _onManualDecision(paid, true, "recovery_unknown");
    }

    public void RecoveryOperatorNotPaid()
    {
        PosChargeJournalEntry? rec;
        using (_lock.EnterScope())
        {
            if (State.Value is not CardChargeState.Recovery { Stage: RecoveryStage.Unknown } r) return;
            rec = r.Entry;
            // The callback reports the entry as it was read before the clear.
            ClearClosedLocked(_recoveryLocation, rec.OpId);
            State.Value = CardChargeState.Idle.Instance;
        }
        _onManualDecision(rec, false, "recovery_unknown");
    }

    public void RecoveryDismissApproved()
    {
        PosChargeJournalEntry? paid = null;
        using (_lock.EnterScope())
        {
            if (State.Value is not CardChargeState.Recovery { Stage: RecoveryStage.Approved } rec) return;
            paid = rec.Entry;
            ClearClosedLocked(_recoveryLocation, paid.OpId);
            State.Value = CardChargeState.Idle.Instance;
        }
        _onManualDecision(paid, true, "recovery_dismissed");
    }

    public void HideRecovery()
    {
        using (_lock.EnterScope())
        {
            // Hiding keeps the journal record, so the next check or press opens it again; a
            // running check cannot be hidden.
            if (State.Value is not CardChargeState.Recovery { Stage: var st } ||
                st == RecoveryStage.Checking) return;
            State.Value = CardChargeState.Idle.Instance;
        }
    }

    private Func<Task>? OpenRecoveryLocked(string locationId, PosChargeJournalEntry entry)
    {
        _recoveryLocation = locationId;
        // An approved record needs no terminal call and is shown at once.
        if (entry.Stage == "approved")
        {
            State.Value = new CardChargeState.Recovery(entry, RecoveryStage.Approved);
            return null;
        }
        State.Value = new CardChargeState.Recovery(entry, RecoveryStage.Checking);
        // The status check runs after the lock is left; its result is applied under the lock
        // again.
        return async () =>
        {
            var d = PosCardCharge.DecideReconcile(await Reconcile(entry.OpId, entry.DeviceId));
            lock (_lock)
            {
                if (d is PosReconcileDecision.Approved a)
                {
                    // Example: a reconcile tip of -5 is stored as 0, and a null transaction id
                    // keeps the one the record already had.
                    var tx = entry with { Stage = "approved",
                        TransactionId = a.TransactionId ?? entry.TransactionId,
                        TipMinor = Math.Max(0, a.TipMinor), TipUnknown = a.TipUnknown };
                    WriteApprovedLocked(locationId, tx);
                    State.Value = new CardChargeState.Recovery(tx, RecoveryStage.Approved);
                }
                else if (d is PosReconcileDecision.Declined)
                {
                    ClearClosedLocked(locationId, entry.OpId);
                    // Recovery has no request, so the decline shows the record's device name.
                    State.Value = new CardChargeState.Declined(entry.DeviceName, null, false, false);
                }
                else State.Value = new CardChargeState.Recovery(entry, RecoveryStage.Unknown);
            }
        };
    }

    // ── Charging ───────────────────────────────────────────────────────────

    private Func<Task>? BeginChargeLocked()
    {
        if (_ctx is not { } c) return null;
        // The write gate refuses any spending in design mode.
        if (Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(
                Garvora.Pos.Design.Session.PosWritePoint.Terminal, nameof(BeginChargeLocked)))
        {
            // A refused press writes no journal record and shows a decline, so nothing is left to
            // recover.
            State.Value = new CardChargeState.Declined(c.Req.TerminalName, "design_mode", true, false);
            return null;
        }
        string? error;
        // The press goes on the record before it is spent on a card:
        // a crash from here on cannot make the journal believe no charge
        // was born while one may have left.
        if (!PosCardCharge.TryWriteJournal(_storage, c.Req.LocationId, JournalEntry(c, "sent"), out error))
        { State.Value = new CardChargeState.JournalFault(c.Req.TerminalName, _storage is null ? JournalFaultKind.NotConfigured : JournalFaultKind.WriteFailed, error); return null; }
        // State becomes Charging only after the "sent" record is stored, so Busy blocks a second
        // press for the whole terminal call.
        State.Value = new CardChargeState.Charging(c.Req.TerminalName, c.Req.AmountMinor, c.Req.Currency);
        return async () =>
        {
            TerminalOutcome<TerminalChargeResult> res;
            try
            {
                // The op id sent to the terminal is the one the journal record holds, which lets a
                // later status check ask about this charge.
                res = await _transport.ChargeAsync(new TerminalChargeRequest(c.OpId,
                    c.Req.AmountMinor, c.Req.Currency, c.Req.OrderNumber,
                    string.IsNullOrEmpty(c.Req.DeviceId) ? null : c.Req.DeviceId, c.Req.ReaderTip));
            }
            catch (Exception ex) { res = new TerminalOutcome<TerminalChargeResult>(false, false, null, ex.Message); }
            // A thrown transport error becomes a failed outcome carrying its message, so its state
            // is decided like any other result.
            await HandleOutcome(c, res);
        };
    }

    private async Task HandleOutcome(Ctx c, TerminalOutcome<TerminalChargeResult> res)
    {
        Action? approved = null; bool reconcile = false;
        using (_lock.EnterScope())
        {
            // Each decision closes the record (unavailable, declined), keeps "sent" for the
            // operator (manual), rewrites it as approved, or keeps it and asks the terminal.
            switch (PosCardCharge.DecideCharge(res))
            {
                case PosChargeDecision.Unavailable u:
                    ClearClosedLocked(c.Req.LocationId, c.OpId);
                    State.Value = new CardChargeState.Declined(c.Req.TerminalName,
                        u.Reason, true, true);
                    break;
                // Manual keeps the "sent" record, so OperatorResolves or a later recovery can
                // settle it.
                case PosChargeDecision.Manual:
                    State.Value = new CardChargeState.Manual(c.Req.TerminalName,
                        c.Req.AmountMinor, c.Req.Currency);
                    break;
                case PosChargeDecision.Approved a:
                    approved = ApproveLocked(c, a.Result); break;
                case PosChargeDecision.Declined dd:
                    ClearClosedLocked(c.Req.LocationId, c.OpId);
                    State.Value = new CardChargeState.Declined(c.Req.TerminalName, dd.Reason, false, true);
                    break;
                // Result absent or unreadable: the outcome is unknown, so
                // ask the terminal.
                default:
                    State.Value = new CardChargeState.Reconciling(c.Req.TerminalName);
                    reconcile = true;
                    break;
            }
        }
        approved?.Invoke();
        // The wait runs outside the lock while Reconciling keeps Busy true.
        if (reconcile) await ReconcileCharge(c);
    }

    private async Task ReconcileCharge(Ctx c)
    {
        // Waits for a settled status through the transport, using the injected clock and delay.
        var d = PosCardCharge.DecideReconcile(await Reconcile(c.OpId, c.Req.DeviceId));
        Action? approved = null;
        using (_lock.EnterScope())
        {
            if (d is PosReconcileDecision.Approved a)
                approved = ApproveLocked(c, new TerminalChargeResult("approved", a.TransactionId, null, null, null, null, null, null, false, a.TipMinor, a.TipUnknown));
            else if (d is PosReconcileDecision.Declined)
            {
                // The status check reports the charge as declined.
                ClearClosedLocked(c.Req.LocationId, c.OpId);
                State.Value = new CardChargeState.Declined(c.Req.TerminalName, null, false, true);
            }
            else State.Value = new CardChargeState.Unknown(c.Req.TerminalName,
                c.Req.AmountMinor, c.Req.Currency);
        }
        approved?.Invoke();
    }

    /// <summary>
    /// The approved branch, for this attempt's charge and for reconcile
    /// alike: journal write, reader tip, and the callback to run
    /// after the lock.
    /// </summary>
    private Action ApproveLocked(Ctx c, TerminalChargeResult r)
    {
        // The same tip goes to the journal and to the callback.
        var tip = ReaderTip.Of(r.TipMinor, r.TipUnknown);
        // If this write fails, the entry is held in _approvedUnpersisted, so a new press for the
        // same order and amount can reuse it.
        WriteApprovedLocked(c.Req.LocationId, JournalEntry(c, "approved", r.TransactionId) with { TipMinor = tip.Minor, TipUnknown = tip.Unknown });
        // State is Idle before the callback runs, so the host sees an idle flow when it records
        // the payment and calls Settled.
        State.Value = CardChargeState.Idle.Instance;
        var payment = new CardTerminalPayment(string.IsNullOrEmpty(c.Req.DeviceId) ? null : c.Req.DeviceId,
            c.Req.Vendor, r.TransactionId, r.AuthCode, r.Rrn, r.CardBrand, r.Last4, r.EntryMode);
        return () => _onApproved(c.Req, c.OpId, payment, tip);
    }

    /// <summary>
    /// Every entry gets a fresh IsoNow stamp; only approved writes pass a transaction id.
    /// </summary>
    private PosChargeJournalEntry JournalEntry(Ctx c, string stage, string? transactionId = null) =>
        new(c.OpId, c.Req.AmountMinor, c.Req.Currency, stage,
            c.Req.DeviceId, c.Req.TerminalName, c.Req.Vendor, c.Req.OrderId, c.Req.OrderNumber,
            c.Attempt, IsoNow(), transactionId);

    /// <summary>
    /// An empty device id is sent as null, as in the charge itself.
    /// </summary>
    private Task<TerminalOutcome<TerminalTransactionStatus>> Reconcile(string opId, string? deviceId) =>
        ReconcileWait.UntilSettledAsync(_transport, opId, string.IsNullOrEmpty(deviceId) ? null : deviceId,
            null, null, _time, _delay);

    /// <summary>
    /// Invariant-culture UTC stamp; the F digits drop trailing zeros of the fraction.
    /// </summary>
    private string IsoNow() =>
        _time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// One attempt: the request, the op id sent to the terminal and written to the journal, and a
    /// count that starts at 1 and grows by one per retry after a decline.
    /// </summary>
    private sealed record Ctx(CardChargeRequest Req, string OpId, int Attempt);
}
