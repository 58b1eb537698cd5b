using System.Globalization;
using Garvora.Device;

namespace Garvora.Pos.Card;

/// <summary>
/// The till's payment-via-terminal session. One charge at a time: Start sends
/// the charge to the terminal over the supplied transport; Retry re-sends
/// after a plain decline under a fresh OpId. The flow's exit — onApproved —
/// hands the approved payment off; the till page records the tender. A
/// payment the terminal may have taken but that could not be confirmed stays
/// "charge_unknown" until the operator confirms. A "sent" leftover from a
/// crash mid-charge is reconciled with the terminal itself before anything is
/// needed from the operator.
/// </summary>
public sealed class CardChargeFlow
{
    private readonly ITerminalTransport _transport;
    private readonly IJournalStorage _storage;
    private readonly Action<CardChargeRequest, string, CardTerminalPayment, ReaderTip> _onApproved;
    private readonly Action<PosChargeJournalEntry, bool, string> _onManualDecision;
    private readonly Func<string, string> _newOpId;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;

    /// <summary>The charge being processed. The OpId rides along so a Retry
    /// after a plain decline is sent under a new id; Attempt counts terminal
    /// payments for the failure record.</summary>
    private sealed record Ctx(CardChargeRequest Req, string OpId, int Attempt);

    private Ctx? _ctx;
    private readonly Lock _lock = new();
    private string _recoveryLocation = "";

    public CardChargeFlow(
        ITerminalTransport transport,
        IJournalStorage storage,
        Action<CardChargeRequest, string, CardTerminalPayment, ReaderTip> onApproved,
        Action<PosChargeJournalEntry, bool, string>? onManualDecision = null,
        Func<string, string>? newOpId = null,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _transport = transport;
        _storage = storage;
        _onApproved = onApproved;
        _onManualDecision = onManualDecision ?? ((_, _, _) => { });
        _newOpId = newOpId ?? (o => PosCardCharge.OpId(o, null));
        _time = time ?? TimeProvider.System;
        _delay = delay;
    }

    /// <summary>One charge at a time. A recovery-check session counts too, so
    /// the operator cannot start a second until the terminal's answer lands.</summary>
    public bool Busy => IsBusy(State.Value);
    private static bool IsBusy(CardChargeState s) =>
        s is CardChargeState.Charging or CardChargeState.Reconciling
        || s is CardChargeState.Recovery { Stage: RecoveryStage.Checking };

    /// <summary>The dialog state — idle/charging/declined/unknown/
    /// reconciling/manual/recovery, rendered by the till page.</summary>
    public StateCell<CardChargeState> State { get; } = new(CardChargeState.Idle.Instance);

    /// <summary>Starts the charge of one order — or reuses a charge that is
    /// already approved for it. When the till was closed with a charge
    /// approved but unrecorded, the journal holds that approval; charging the
    /// same amount for the same order again would take the money twice. So
    /// when the journal holds an approved charge for this order and amount,
    /// the session reopens on it under its original OpId — the till page
    /// records it instead of charging again.</summary>
    public Task StartAsync(CardChargeRequest req)
    {
        Action? notify = null;
        Func<Task>? act = null;
        lock (_lock)
        {
            // Busy covers Charging, Reconciling and a Recovery still Checking. A second Start
            // during any of these is dropped silently, not queued.
            if (Busy) return Task.CompletedTask;
            var journaled = PosCardCharge.ReadJournal(_storage, req.LocationId);
            var reusable = PosCardCharge.ReusableApprovedCharge(journaled, req.OrderId, req.AmountMinor);
            // The journal holds one entry per location. A null entry with a null match falls
            // through to a fresh charge, and a matching approved entry goes to the reuse branch.
            if (journaled != null && reusable == null)
            {
                // An unfinished charge for a DIFFERENT order/amount: starting a
                // new one would overwrite this journal entry and strand it
                // un-reconciled. Block until the operator has checked on it.
                act = OpenRecoveryLocked(req.LocationId, journaled);
            }
            else if (reusable != null)
            {
                // The reused charge keeps the journaled device, name and vendor. The hand-off then
                // names the terminal that actually took the money, not the one picked for this
                // request.
                var ctx = new Ctx(req with
                {
                    DeviceId = reusable.DeviceId,
                    TerminalName = string.IsNullOrEmpty(reusable.DeviceName) ? req.TerminalName : reusable.DeviceName,
                    Vendor = string.IsNullOrEmpty(reusable.Vendor) ? req.Vendor : reusable.Vendor,
                }, reusable.OpId, reusable.Attempt);
                _ctx = ctx;
                // Idle, not Charging: nothing is sent to the terminal, and the approval is
                // announced outside the lock below.
                State.Value = CardChargeState.Idle.Instance;
                // Only the transaction id survives in the journal. Auth code, RRN, brand, last
                // four and entry mode are null for a reused charge.
                var pay = new CardTerminalPayment(
                    string.IsNullOrEmpty(reusable.DeviceId) ? null : reusable.DeviceId,
                    ctx.Req.Vendor,
                    reusable.TransactionId,
                    null, null, null, null, null);
                var tip = ReaderTip.Of(reusable.TipMinor, reusable.TipUnknown);
                notify = () => _onApproved(ctx.Req, ctx.OpId, pay, tip);
            }
            else
            {
                // Attempt starts at 1. RetryAsync bumps it so the journal entry records how many
                // terminal payments this order has seen.
                _ctx = new Ctx(req, _newOpId(req.OrderId), 1);
                act = BeginChargeLocked();
            }
        }

        // Callbacks and the terminal call run outside the lock. The till page may call back into
        // this flow, for example Settled, without deadlocking.
        notify?.Invoke();
        return act?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>Re-sends the same sale to the terminal after a plain decline.</summary>
    public Task RetryAsync()
    {
        Func<Task>? act;
        lock (_lock)
        {
            var ctx = _ctx;
            // Retry is allowed from any Declined state, including the unavailable case, which sets
            // CanRetry. CanRetry itself is not checked here.
            if (ctx == null || State.Value is not CardChargeState.Declined) return Task.CompletedTask;
            // A fresh OpId is needed because the terminal may remember the old id as declined.
            // Resending under it could be answered from that record instead of charging.
            _ctx = new Ctx(ctx.Req, _newOpId(ctx.Req.OrderId), ctx.Attempt + 1);
            act = BeginChargeLocked();
        }
        return act?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>The decline dialog is closed — the charge is settled.</summary>
    public void DismissDeclined()
    {
        lock (_lock)
        {
            var ctx = _ctx;
            // A declined entry is settled, so its journal entry goes. Otherwise the next start for
            // another order would be blocked in recovery.
            if (ctx != null) PosCardCharge.ClearJournal(_storage, ctx.Req.LocationId, ctx.OpId);
            _ctx = null;
            State.Value = CardChargeState.Idle.Instance;
        }
    }

    /// <summary>The operator ruled on an unknown or manual charge (the shell
    /// shows "Money went through" / "Not charged").
    /// YES — the journal entry becomes "approved" and onApproved hands it off.
    /// NO — the charge is settled as unpaid, nothing else recorded.</summary>
    public void OperatorResolves(bool paid)
    {
        PosChargeJournalEntry? entry;
        string? how;
        Action? notify;
        lock (_lock)
        {
            var ctx = _ctx;
            if (ctx == null) return;
            var s = State.Value;
            // Only Unknown and Manual accept an operator ruling. In any other state the call is
            // ignored, so a late click after the state moved on changes nothing.
            var h = s is CardChargeState.Unknown ? "charge_unknown"
                : s is CardChargeState.Manual ? "manual_terminal" : null;
            how = h;
            if (h == null) return;
            // The entry is built as "sent" before any rewrite. The decision callback receives the
            // pre-decision record for the risk journal.
            entry = JournalEntry(ctx, "sent");
            if (paid)
            {
                // A manual yes carries no transaction id or card data. The tip is asserted known
                // and zero, since ReaderTip.Of gets no amount.
                var approve = ApproveLocked(ctx, new TerminalChargeResult("approved", null, null, null, null, null, null, null, false, TipUnknown: false));
                // The decision is logged before the approval hand-off, so the risk record precedes
                // the tender.
                notify = () => { _onManualDecision(entry, true, how); approve(); };
            }
            else
            {
                PosCardCharge.ClearJournal(_storage, ctx.Req.LocationId, ctx.OpId);
                State.Value = new CardChargeState.Declined(ctx.Req.TerminalName, null, CanRetry: false, Settled: true);
                notify = () => _onManualDecision(entry, false, how);
            }
        }
        notify();
    }

    /// <summary>The approved payment was recorded as a tender — the journal
    /// entry is settled.</summary>
    public void Settled(string locationId, string opId)
    {
        lock (_lock)
        {
            PosCardCharge.ClearJournal(_storage, locationId, opId);
            // The context is dropped only if it still belongs to this opId. A settle for an older
            // reused charge leaves a newer session alone.
            if (_ctx?.OpId == opId) _ctx = null;
        }
    }

    /// <summary>The till page asks, when it opens, whether an unfinished
    /// payment is waiting in the journal. An approved one is shown for
    /// recording straight away; any other is checked with the terminal, and
    /// the returned task runs that check.</summary>
    public Task CheckPendingAsync(string locationId)
    {
        Func<Task>? act;
        lock (_lock)
        {
            // A live context means a session is still open, for example a decline not yet
            // dismissed. Recovery then waits so it cannot overwrite that context's dialog.
            if (Busy || _ctx != null) return Task.CompletedTask;
            var entry = PosCardCharge.ReadJournal(_storage, locationId);
            if (entry == null) return Task.CompletedTask;
            act = OpenRecoveryLocked(locationId, entry);
        }
        return act?.Invoke() ?? Task.CompletedTask;
    }

    /// <summary>The operator confirms a recovery check's "charge_unknown"
    /// entry was paid (mirroring <see cref="OperatorResolves"/> for a
    /// current-session unknown) — the journal entry becomes "approved" and the
    /// state turns to the Approved recovery stage.</summary>
    public void RecoveryOperatorPaid()
    {
        PosChargeJournalEntry? applied;
        lock (_lock)
        {
            if (State.Value is not CardChargeState.Recovery recovery || recovery.Stage != RecoveryStage.Unknown) return;
            var updated = recovery.Entry with { Stage = "approved" };
            // _recoveryLocation is the location recorded when recovery opened. These handlers take
            // no location and rely on it.
            PosCardCharge.WriteJournal(_storage, _recoveryLocation, updated);
            State.Value = new CardChargeState.Recovery(updated, RecoveryStage.Approved);
            applied = updated;
        }
        // The callback runs outside the lock. The null-forgiving operator is sound because every
        // path that reaches it assigned applied.
        _onManualDecision(applied!, true, "recovery_unknown");
    }

    /// <summary>The operator confirms a recovery check's "charge_unknown"
    /// entry was NOT paid — the journal entry is cleared and the flow returns
    /// to idle.</summary>
    public void RecoveryOperatorNotPaid()
    {
        PosChargeJournalEntry? applied;
        lock (_lock)
        {
            if (State.Value is not CardChargeState.Recovery recovery || recovery.Stage != RecoveryStage.Unknown) return;
            var entry = recovery.Entry;
            PosCardCharge.ClearJournal(_storage, _recoveryLocation, entry.OpId);
            State.Value = CardChargeState.Idle.Instance;
            applied = entry;
        }
        _onManualDecision(applied!, false, "recovery_unknown");
    }

    /// <summary>The operator dismisses the Approved recovery state because the
    /// sale was recorded another way — the journal entry is cleared without
    /// handing it back to the till.</summary>
    public void RecoveryDismissApproved()
    {
        PosChargeJournalEntry? applied;
        lock (_lock)
        {
            if (State.Value is not CardChargeState.Recovery recovery || recovery.Stage != RecoveryStage.Approved) return;
            var entry = recovery.Entry;
            PosCardCharge.ClearJournal(_storage, _recoveryLocation, entry.OpId);
            State.Value = CardChargeState.Idle.Instance;
            applied = entry;
        }
        _onManualDecision(applied!, true, "recovery_dismissed");
    }

    /// <summary>The operator closed the recovery dialog without resolving the
    /// checked charge. Keep the journal entry and revisit it on the next
    /// till-page open.</summary>
    public void HideRecovery()
    {
        lock (_lock)
        {
            // Hiding is refused while Checking. The pending check would otherwise write its result
            // into a state the operator already left.
            if (State.Value is not CardChargeState.Recovery { Stage: not RecoveryStage.Checking }) return;
            State.Value = CardChargeState.Idle.Instance;
        }
    }

    /// <summary>Classifies an unfinished entry: an approved charge is shown
    /// for recording straight away; anything else is checked with the
    /// terminal by opId. The state is already on the Recovery card by the
    /// time this returns — the async check itself is handed back to the
    /// caller to run.</summary>
    private Func<Task>? OpenRecoveryLocked(string locationId, PosChargeJournalEntry entry)
    {
        // This is stored before branching because the operator handlers later clear or rewrite the
        // journal under this location.
        _recoveryLocation = locationId;
        if (entry.Stage == "approved")
        {
            State.Value = new CardChargeState.Recovery(entry, RecoveryStage.Approved);
            return null;
        }
        State.Value = new CardChargeState.Recovery(entry, RecoveryStage.Checking);
        return async () =>
        {
            var decision = PosCardCharge.DecideReconcile(
                await Reconcile(entry.OpId, entry.DeviceId));
            lock (_lock)
            {
                switch (decision)
                {
                    case PosReconcileDecision.Approved approved:
                        // A missing transaction id from the terminal keeps the journaled one. A
                        // negative tip is clamped to 0.
                        var updated = entry with
                        {
                            Stage = "approved",
                            TransactionId = approved.TransactionId ?? entry.TransactionId,
                            TipMinor = Math.Max(0, approved.TipMinor),
                            TipUnknown = approved.TipUnknown,
                        };
                        PosCardCharge.WriteJournal(_storage, locationId, updated);
                        State.Value = new CardChargeState.Recovery(updated, RecoveryStage.Approved);
                        break;
                    case PosReconcileDecision.Declined:
                        PosCardCharge.ClearJournal(_storage, locationId, entry.OpId);
                        // The location is now known to be unpaid, but the flow has no _ctx. Retry
                        // on this Declined state does nothing.
                        State.Value = new CardChargeState.Declined(entry.DeviceName, null, false, false);
                        break;
                    default:
                        // Anything neither approved nor declined leaves the journal entry as it
                        // was. The operator must rule, or it is checked again on the next open.
                        State.Value = new CardChargeState.Recovery(entry, RecoveryStage.Unknown);
                        break;
                }
            }
        };
    }

    /// <summary>Sends the current context to the terminal as a charge. Runs
    /// under the lock: the outcome handler decides under it, the callbacks
    /// run out of it.</summary>
    private Func<Task>? BeginChargeLocked()
    {
        var c = _ctx;
        if (c == null) return null;
        // The entry is journaled as "sent" before the terminal is contacted. A crash during the
        // charge then leaves a record to reconcile, never a silent payment.
        PosCardCharge.WriteJournal(_storage, c.Req.LocationId, JournalEntry(c, "sent"));
        State.Value = new CardChargeState.Charging(c.Req.TerminalName, c.Req.AmountMinor, c.Req.Currency);
        return async () =>
        {
            TerminalOutcome<TerminalChargeResult> res;
            try
            {
                res = await _transport.ChargeAsync(new TerminalChargeRequest(
                    c.OpId,
                    c.Req.AmountMinor,
                    c.Req.Currency,
                    c.Req.OrderNumber,
                    string.IsNullOrEmpty(c.Req.DeviceId) ? null : c.Req.DeviceId,
                    c.Req.ReaderTip));
            }
            catch (Exception ex)
            {
                // A thrown transport error becomes an outcome. DecideCharge then classifies it
                // like any other failure, and the state never stays stuck on Charging.
                res = new TerminalOutcome<TerminalChargeResult>(false, false, null, ex.Message);
            }
            await HandleOutcome(c, res);
        };
    }

    private async Task HandleOutcome(Ctx c, TerminalOutcome<TerminalChargeResult> res)
    {
        Action? notify = null;
        var needsReconcile = false;
        lock (_lock)
        {
            switch (PosCardCharge.DecideCharge(res))
            {
                case PosChargeDecision.Unavailable un:
                    // Nothing happened at the terminal — the charge is definitely settled.
                    PosCardCharge.ClearJournal(_storage, c.Req.LocationId, c.OpId);
                    State.Value = new CardChargeState.Declined(c.Req.TerminalName, un.Reason, CanRetry: true, Settled: true);
                    break;
                case PosChargeDecision.Manual:
                    State.Value = new CardChargeState.Manual(c.Req.TerminalName, c.Req.AmountMinor, c.Req.Currency);
                    break;
                case PosChargeDecision.Approved a:
                    notify = ApproveLocked(c, a.Result);
                    break;
                case PosChargeDecision.Declined d:
                    PosCardCharge.ClearJournal(_storage, c.Req.LocationId, c.OpId);
                    State.Value = new CardChargeState.Declined(c.Req.TerminalName, d.Reason, CanRetry: false, Settled: true);
                    break;
                default:
                    // A sent entry stays in the journal; the flow first tries to
                    // settle it with the terminal by opId.
                    State.Value = new CardChargeState.Reconciling(c.Req.TerminalName);
                    needsReconcile = true;
                    break;
            }
        }
        notify?.Invoke();
        // Reconciling is awaited outside the lock, since the backoff wait can take a long time.
        if (needsReconcile) await ReconcileCharge(c);
    }

    /// <summary>Resolves a "sent" charge with the terminal itself: approved —
    /// the result is handed off like a normal approval; declined — nothing
    /// was taken; an unfinished terminal transaction or a lost connection —
    /// the money may be taken, so the charge awaits the operator's answer.</summary>
    private async Task ReconcileCharge(Ctx c)
    {
        var decision = PosCardCharge.DecideReconcile(
            await Reconcile(c.OpId, c.Req.DeviceId));

        Action? notify = null;
        lock (_lock)
        {
            switch (decision)
            {
                // The terminal reported the tip it actually charged — the
                // hand-off repairs the recorded charge from it.
                case PosReconcileDecision.Approved approved:
                    notify = ApproveLocked(c, new TerminalChargeResult(
                        "approved", approved.TransactionId, null, null, null, null, null, null, false,
                        TipMinor: approved.TipMinor, TipUnknown: approved.TipUnknown));
                    break;
                case PosReconcileDecision.Declined:
                    PosCardCharge.ClearJournal(_storage, c.Req.LocationId, c.OpId);
                    State.Value = new CardChargeState.Declined(c.Req.TerminalName, null, CanRetry: false, Settled: true);
                    break;
                default:
                    // Either the payment really is not settled AND the terminal did
                    // not complete it (charging again now could take the money
                    // twice), or the terminal could not be asked and the money may
                    // be taken. Both end as unknown: the sent journal entry is
                    // already there, and the operator's answer settles it.
                    State.Value = new CardChargeState.Unknown(c.Req.TerminalName, c.Req.AmountMinor, c.Req.Currency);
                    break;
            }
        }
        notify?.Invoke();
    }

    /// <summary>Routes reconciliation with the actual reader and time source
    /// into the backoff schedule.</summary>
    private Task<TerminalOutcome<TerminalTransactionStatus>> Reconcile(string opId, string? deviceId) =>
        ReconcileWait.UntilSettledAsync(
            _transport,
            opId,
            string.IsNullOrEmpty(deviceId) ? null : deviceId,
            time: _time,
            delay: _delay);

    /// <summary>Records the approved charge as "approved" in the journal and
    /// returns the notification for the till page. The notification carries
    /// the reader tip too, so the till page can record it while recording the
    /// tender.</summary>
    private Action ApproveLocked(Ctx c, TerminalChargeResult r)
    {
        // ApproveLocked is an approval; nothing is taken yet. The approved journal entry must be
        // written before the hand-off so a crash before Settled is reused, not recharged.
        var tip = ReaderTip.Of(r.TipMinor, r.TipUnknown);
        var entry = JournalEntry(c, "approved", r.TransactionId) with
        {
            TipMinor = tip.Minor,
            TipUnknown = tip.Unknown,
        };
        PosCardCharge.WriteJournal(_storage, c.Req.LocationId, entry);
        State.Value = CardChargeState.Idle.Instance;
        var pay = new CardTerminalPayment(string.IsNullOrEmpty(c.Req.DeviceId) ? null : c.Req.DeviceId,
            c.Req.Vendor, r.TransactionId, r.AuthCode, r.Rrn, r.CardBrand, r.Last4, r.EntryMode);
        return () => _onApproved(c.Req, c.OpId, pay, tip);
    }

    /// <summary>
    /// The timestamp comes from the injected TimeProvider, so tests can fix it.
    /// </summary>
    private PosChargeJournalEntry JournalEntry(Ctx c, string stage, string? transactionId = null) => new(
        c.OpId, c.Req.AmountMinor, c.Req.Currency, stage,
        c.Req.DeviceId, c.Req.TerminalName, c.Req.Vendor, c.Req.OrderId, c.Req.OrderNumber,
        c.Attempt, IsoNow(), transactionId);

    /// <summary>UTC instant as ISO-8601 with up to seven fractional digits.</summary>
    private string IsoNow() => _time.GetUtcNow().UtcDateTime
        .ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", CultureInfo.InvariantCulture);
}
