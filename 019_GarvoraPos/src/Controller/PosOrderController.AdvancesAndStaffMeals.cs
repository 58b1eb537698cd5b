/*
 * Handles the money side of a POS taking: advances on an open order, closing a taking as a staff
 * meal, reading and saving the staff-meal policy, quoting equal-part splits of a guest bill, and
 * re-adding recorded visit lines after a refetch. An advance takes two steps: PrepareAdvanceAsync
 * reads the order, asks AdvanceCapsAsync for fiscal capabilities and returns an AdvanceQuote, and
 * TakeAdvanceAsync then issues the receipt and writes the ledger from that quote's file snapshot.
 * The taking state is read through T and changed through SetTaking or Taking.Value, and
 * CloseAsStaffMealAsync resets its Submitting flag on every exit after it sets it. The
 * _compApprovals and _recentMeals collections are shared, so they are always touched under their
 * own lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Advance;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Taking;
using Garvora.Pos.Money.Staff;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

/// <summary>
/// The POS order-taking workflow: order advances, staff meals, comp approvals and
/// equal-part splits of a guest bill.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Builds a summary from a fetched order file: a missing order number becomes 0 and a missing
    /// status becomes "new". The unconfirmed amount, the waiter call and the item ids are fixed at
    /// zero, false or empty, and the language comes from the controller options.
    /// </summary>
    private Garvora.Core.Models.OrderSummary Summary(string id, OrderFile file, string locationId) => new(
        OrderId: id,
        OrderNumber: file.OrderNumber ?? 0,
        LocationId: locationId,
        Status: file.Status ?? "new",
        TotalAmount: file.TotalAmount,
        UnconfirmedAmount: 0,
        SessionStart: file.SessionStart,
        UpdatedAt: file.UpdatedAt,
        QrCode: file.QrCode,
        QrCodeName: file.QrCodeName,
        ItemsCount: file.Items.Count,
        WaiterCallActive: false,
        ItemIds: [],
        InterfaceLanguage: _o.Locale,
        OrderType: file.OrderType);

    /// <summary>
    /// Marks the appended lines as sent in this session, adds them to the taking's sent lines
    /// and syncs each one to the targeted order.
    /// </summary>
    private void AppendVisitLines(IReadOnlyList<TicketLine> lines)
    {
        // An empty list returns before any state changes, so no companion pass or draft save is
        // scheduled.
        if (lines.Count == 0)
        {
            return;
        }

        foreach (TicketLine l in lines)
        {
            // The session map is keyed by line id, so a line appended twice overwrites its entry
            // rather than adding a second one.
            _sessionLineIds[l.LineId] = 0;
        }

        // Existing sent lines stay first, and the new lines follow in the order given.
        SetTaking(t => t with { SentLines = t.SentLines.Concat(lines).ToList() });
        foreach (TicketLine l in lines)
        {
            SyncAppendIfTargeting(l);
        }

        // Companions are reapplied and the draft save is scheduled once, after every line has been
        // appended and synced, not once per line.
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>
    /// Re-adds the recorded visit lines that the refetched order is still missing, only when
    /// the recorded visit belongs to <paramref name="orderId"/>, and shows its flash.
    /// </summary>
    private void ApplyVisitAppend(string orderId)
    {
        (string id, IReadOnlyList<TicketLine> lines, string? flash)? visit = _visitAppend;
        // The order ids are compared ignoring case, so an id that differs only in letter case
        // still matches the recorded visit.
        if (visit is not { } v || !string.Equals(v.id, orderId, StringComparison.OrdinalIgnoreCase))
        {
            return; // nothing recorded for this session: no re-push, no stale flash
        }

        _visitAppend = null; // consumed for this session's lifetime: a retry cannot double-stamp lines
        var t = T;
        // A recorded line counts as present when its id appears in either the taking's unsent
        // lines or its sent lines.
        IReadOnlyList<TicketLine> missing = PosAppointmentCheckout.Missing(
            v.lines,
            t.Lines.Concat(t.SentLines).Select(l => l.LineId));
        if (missing.Count == 0)
        {
            return; // every durable line has come back on the served refetch
        }

        AppendVisitLines(missing);
        // The flash is shown only after lines were re-added; when nothing is missing, the method
        // returned above without it.
        if (v.flash is { } flash)
        {
            _orders.ShowFlash(flash);
        }
    }

    /// <summary>
    /// Checks whether an advance can be taken on the order: reads the order online, checks the
    /// fiscal payment capabilities and quotes the amount still due.
    /// </summary>
    public async Task<AdvancePrepare> PrepareAdvanceAsync(Garvora.Core.Models.OrderSummary o, CancellationToken ct = default)
    {
        // Nothing is fetched while offline, and the quote half of the result stays null on every
        // blocked path.
        if (!_s.IsOnline())
        {
            return new AdvancePrepare(AdvanceBlock.Offline, null);
        }

        OrderFile file;
        try
        {
            // A cancellation of ct escapes; any other failure, including a cancellation that does
            // not come from ct, ends as Offline below.
            file = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct);
        }
        catch (GarvoraCoreException e) when (e.Kind == CoreErrorKind.NotFound)
        {
            _o.OnError?.Invoke(e, "advance: order canon not found");
            return new AdvancePrepare(AdvanceBlock.BillMissing, null);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // a malformed or otherwise unreadable order is treated as offline
            _o.OnError?.Invoke(e, "advance: order canon read failed");
            return new AdvancePrepare(AdvanceBlock.Offline, null);
        }

        // The capabilities can be null when neither source answers, and CapsBlock decides whether
        // that blocks the advance.
        FiscalPayCaps? caps = await AdvanceCapsAsync(o.LocationId, ct);
        AdvanceBlock capsBlock = PosAdvances.CapsBlock(caps);
        if (capsBlock != AdvanceBlock.None)
        {
            return new AdvancePrepare(capsBlock, null);
        }

        var currency = CurrencyFor(o.LocationId);
        PayQuote bill = PayCalc.Quote(file, currency);
        // When nothing is left to pay the result is NothingDue. Otherwise the quote carries the
        // file, the bill total, the advances already taken, the amount due and the capabilities,
        // and TakeAdvanceAsync consumes all of them.
        double due = PosAdvances.Remaining(bill);
        return due <= 0
            ? new AdvancePrepare(AdvanceBlock.NothingDue, null)
            : new AdvancePrepare(AdvanceBlock.None,
                new AdvanceQuote(o, file, o.LocationId, currency, bill.BillTotal,
                    PosAdvances.Total(file.PosPayment, currency), due, caps));
    }

    /// <summary>
    /// The fiscal payment capabilities for an advance: the LAN fiscal status first, then the
    /// cloud <c>fiscal.status</c> command with <see cref="AdvanceCapsTimeout"/>; <c>null</c>
    /// when neither answers.
    /// </summary>
    internal async Task<FiscalPayCaps?> AdvanceCapsAsync(string locationId, CancellationToken ct)
    {
        // The LAN source is tried first; if it yields no capabilities or throws anything other
        // than a cancellation of ct, control falls through to the cloud.
        if (_s.Fiscal.LanStatus is { } lan)
        {
            try
            {
                if (StoredValueWire.FiscalPayCapsOf(await lan(locationId, ct)) is { } caps)
                {
                    return caps;
                }
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
            }
        }

        // The cloud command is reached when there is no LAN source or the LAN attempt gave
        // nothing.
        if (_s.Fiscal.Cloud is { } cloud)
        {
            try
            {
                // The parsed cloud answer is returned as it is, even when null, because no source
                // comes after the cloud.
                return StoredValueWire.FiscalPayCapsOf(await cloud.SendAsync(
                    locationId, "fiscal.status", new JsonObject(),
                    AdvanceCapsTimeout, ct));
            }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
            }
        }

        // Neither source is configured, or both failed.
        return null;
    }

    /// <summary>
    /// Takes an advance on the order: issues the standalone advance receipt and, unless it was
    /// refused, records the payment in the order's advance ledger and shows the fiscal outcome.
    /// </summary>
    public async Task<AdvanceResult> TakeAdvanceAsync(
        AdvanceQuote q, double amount, string method, string? shiftId, string draftKey,
        string lineName,
        ReceiptAudit? audit = null,
        CancellationToken ct = default)
    {
        // The amount is rounded before the check, so the value that was validated is the same one
        // receipted and stored in the ledger.
        var amt = BillMoney.Round2(amount);
        if (PosAdvances.Check(amt, q.Remaining) != AdvanceAmountCheck.Ok)
        {
            // An amount that fails the check against the quoted remainder throws instead of
            // returning a result.
            throw new ArgumentOutOfRangeException(nameof(amount));
        }

        // Any method other than "card" is receipted and recorded as cash.
        var cash = method == "card" ? "card" : "cash";
        string orderId = q.Order.OrderId;
        // The operation id goes to the issuer and onto the ledger entry, which ties the receipt to
        // its record.
        var opId = PosAdvances.OpId(orderId, draftKey);
        var sign = PosAdvances.Sign(q.BillTotal, q.Remaining, amt);
        string? orderNo = q.File.OrderNumber?.ToString(CultureInfo.InvariantCulture)
            ?? q.Order.OrderNumber.ToString(CultureInfo.InvariantCulture);
        // The amount is also passed in minor units: 12.35 becomes 1235 after multiplying by 100
        // and rounding.
        PosReceiptResult res = await _issuer.IssueStandaloneAsync(new StandaloneReceiptInput(
            StandaloneReceiptKind.OrderAdvance, q.LocationId, opId, lineName,
            amt, (int)KotlinMath.RoundToLong(amt * 100), q.Currency, cash, shiftId,
            audit, null, 20000) { OrderId = orderId, OrderNumber = orderNo, PaymentMethodSign = sign, KnownCaps = q.Caps }, ct);
        // For a refused receipt, the first flag is true and no ledger write is attempted.
        if (res.Refused)
        {
            return new AdvanceResult(true, false, res, sign, opId, res.ReceiptCode);
        }

        // the receipt is issued: record the advance in the order's payment ledger
        var entry = new PosAdvanceEntry(
            ReceiptId: res.Receipt?.Id,
            Amount: amt,
            Method: cash,
            PaidAt: NowIso(),
            Sign: sign,
            OpId: opId,
            ShiftId: shiftId,
            Fiscalized: res.Fiscal.Ok);
        // The entry is appended to the ledger read from the quote's file snapshot, not to a fresh
        // read of the order.
        JsonObject fields = PosAdvances.Signal(
            PosAdvances.Next(PosAdvances.RawOf(q.File.PosPayment), entry));
        Garvora.Core.Models.SignalResult write = await _orders.Actions.UpdateOrderFieldsAsync(
            _orders.OrderFolder(q.LocationId), orderId, fields, ct);

        // The fiscal flash appears only when the write succeeds. On failure the receipt stays
        // issued, and the result carries the sync error text, or the raw error when there is no
        // text.
        if (write.Success)
        {
            _orders.ShowFlash(FiscalFlashMessage(res.Fiscal));
        }

        return new AdvanceResult(false, write.Success, res, sign, opId,
            write.Success ? null : SyncErrorText(write.Error) ?? write.Error);
    }

    /// <summary>
    /// Puts the comp approvals recorded for <paramref name="lines"/> onto a payload.
    /// </summary>
    private void PutCompApprovals(JsonObject body, IEnumerable<TicketLine> lines)
    {
        // The approvals map is shared, so it is read under its own lock.
        lock (_compApprovals)
        {
            PosLineComp.PutLineApprovals(body, PosLineComp.LineApprovals(lines, _compApprovals));
        }
    }

    /// <summary>
    /// Appends one draft line to the order; a line with a recorded comp approval is appended
    /// through a field update that carries the approval.
    /// </summary>
    private Task<SignalResult> AppendDraftLineAsync(string domain, string orderId,
        TicketLine line, JsonObject itemJson, CancellationToken ct)
    {
        JsonObject? b;
        lock (_compApprovals)
        {
            // A null result means no approval is recorded for this line.
            b = PosLineComp.LineApprovals(new[] { line }, _compApprovals);
        }

        if (b is null)
        {
            // A line without an approval goes through the plain item append.
            return _orders.Actions.AppendItemJsonAsync(domain, orderId, itemJson, ct);
        }

        // The item is cloned because a System.Text.Json node can belong to only one parent, and
        // itemJson stays owned by the caller.
        var patch = Garvora.Orders.Signals.OrderPayloads.AppendItem(
            (JsonObject)itemJson.DeepClone(), NowIso());
        PosLineComp.PutLineApprovals(patch, b);
        return _orders.Actions.UpdateOrderFieldsAsync(domain, orderId, patch, ct);
    }

    /// <summary>
    /// The location's staff-meal policy, read from the owner's location settings.
    /// </summary>
    public async Task<StaffMealPolicy> StaffMealPolicyAsync(string locationId, CancellationToken ct = default)
    {
        // With no reader, a blank owner, or any failure other than a cancellation, the policy
        // falls back to (0, 0). Any OperationCanceledException propagates, whatever its source.
        Func<string, CancellationToken, Task<string?>>? read = _s.DataText;
        if (read is null)
        {
            return new StaffMealPolicy(0, 0);
        }

        try
        {
            var owner = await _s.OwnerId(ct);
            if (string.IsNullOrWhiteSpace(owner))
            {
                return new StaffMealPolicy(0, 0);
            }

            // The settings key is built from the owner and the location, the same key
            // SaveStaffMealPolicyAsync writes to.
            return PosStaffMeal.FromProfile(await read(TakingLocationSettings.KeyOf(owner, locationId), ct));
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "staff meal policy read failed");
            return new StaffMealPolicy(0, 0);
        }
    }

    /// <summary>
    /// Whether <see cref="SaveStaffMealPolicyAsync"/> can write the policy.
    /// </summary>
    public bool CanSaveStaffMealPolicy => _s.DataSignal is not null;

    /// <summary>
    /// Saves the location's staff-meal policy as a <c>location.update</c> of the owner's
    /// location settings.
    /// </summary>
    public async Task<CompResult> SaveStaffMealPolicyAsync(
        string locationId, StaffMealPolicy policy, CancellationToken ct = default)
    {
        // A missing signal or a blank location returns Nothing before the online check.
        var signal = _s.DataSignal;
        if (signal is null || string.IsNullOrWhiteSpace(locationId))
        {
            return new CompResult(CompOutcome.Nothing);
        }

        if (!_s.IsOnline())
        {
            return new CompResult(CompOutcome.Offline);
        }

        try
        {
            var owner = await _s.OwnerId(ct);
            if (string.IsNullOrWhiteSpace(owner))
            {
                return new CompResult(CompOutcome.NoAccess, _orders.NoStaffAccessText);
            }

            // The normalized policy is sent as a "location.update" scoped to "location:" plus the
            // location id.
            SignalResult outcome = await signal(
                TakingLocationSettings.KeyOf(owner, locationId), PosStaffMeal.NormPatch(policy),
                "location.update", "location:" + locationId, locationId, ct);
            if (!outcome.Success)
            {
                return new CompResult(CompOutcome.Failed, SyncErrorText(outcome.Error));
            }

            // A delivery status of "pending" means the write was accepted but not yet delivered,
            // which is reported as Queued.
            return new CompResult(outcome.DeliveryStatus == "pending"
                ? CompOutcome.Queued : CompOutcome.Done);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "staff meal policy save failed");
            return new CompResult(CompOutcome.Failed, e.Message);
        }
    }

    /// <summary>
    /// The taking location's time zone (the location's <c>pointRules</c> time zone).
    /// </summary>
    public string? StaffMealTimeZone => T.Location?.PointRules?.Timezone;

    /// <summary>
    /// Today's staff meals: this session's own plus those on the synced order list.
    /// </summary>
    public IReadOnlyList<StaffMealEntry> StaffMealsToday()
    {
        string? location = T.Location?.Id;
        // Only synced orders whose staff-meal field parses produce an entry, timestamped by
        // session start or, failing that, by the last update.
        IEnumerable<StaffMealEntry?> synced = _orders.Orders.Orders.Select(o =>
        {
            StaffMealRecord? m = PosStaffMeal.Parse(o.StaffMeal);
            return m is null ? null
                : new StaffMealEntry(o.OrderId, o.LocationId, o.Status,
                    o.SessionStart ?? o.UpdatedAt, m);
        });
        List<StaffMealEntry> recent;
        lock (_recentMeals)
        {
            // The list is copied under the lock, and the merge and filtering below run on that
            // copy outside it. Entries that appear in both sources are not merged here.
            recent = _recentMeals.ToList();
        }

        return PosStaffMeal.OfDay(recent.Concat(synced.OfType<StaffMealEntry>()),
            location, _time.GetUtcNow(), StaffMealTimeZone);
    }

    /// <summary>
    /// Closes the taking as a staff meal: a new order is created with the staff-meal comp
    /// applied, an open order gets the comp as a field update; the comp is recorded as a
    /// manual-discount risk and the taking is closed.
    /// </summary>
    public async Task<CompResult> CloseAsStaffMealAsync(
        StaffMealDraft draft, string reasonLabel, ReceiptApproval approval, CancellationToken ct = default)
    {
        // The checks run in this order: busy or no location, draft problem, delivery block, unsent
        // lines, offline, writer trust. Each one returns before any write.
        var t = T;
        if (t.Submitting || t.Location is not { } loc)
        {
            return new CompResult(CompOutcome.Nothing);
        }

        if (PosStaffMeal.Problem(draft) != StaffMealProblem.None)
        {
            return new CompResult(CompOutcome.Nothing);
        }

        // This pre-check looks only at the order type; open orders are checked again against their
        // stored order below.
        if (PosStaffMeal.Block(t.OrderType, null, false) == StaffMealBlock.Delivery)
        {
            return new CompResult(CompOutcome.Blocked, null, StaffMealBlock.Delivery);
        }

        // unsent lines on an open order: the host asks to send or close them first
        if (t.TargetOrder is not null && t.DraftMode && t.Lines.Count > 0)
        {
            return new CompResult(CompOutcome.Unsent);
        }

        if (!_s.IsOnline())
        {
            return new CompResult(CompOutcome.Offline);
        }

        if (!await _orders.EnsureWriterTrustAsync())
        {
            return new CompResult(CompOutcome.NoAccess, _orders.NoStaffAccessText);
        }

        var who = Actor() is { } actor && !string.IsNullOrWhiteSpace(actor.Item1)
            ? new PosStaffMeal.Who(actor.Item1, string.IsNullOrWhiteSpace(actor.Item2) ? null : actor.Item2)
            : null;

        // An approver is recorded only when the approval carries a non-empty subject.
        PosStaffMeal.Who? approvedBy = approval is { BySub.Length: > 0 }
            ? new PosStaffMeal.Who(approval.BySub, approval.ByName)
            : null;
        string now = NowIso();
        string? number = null;
        string orderId;
        double subtotal;
        SignalResult outcome;
        try
        {
            if (t.TargetOrder is null)
            {
                // a new order, created with the comp already applied
                subtotal = PosStaffMeal.Subtotal(t.Lines);
                if (subtotal <= 0)
                {
                    return new CompResult(CompOutcome.Nothing);
                }

                // A preorder's id is reused, so the staff meal is created under that order.
                orderId = t.Preorder?.OrderId ?? NewOrderId();
                JsonObject payload = CreatePayload(orderId, t);
                // The service fee, tax and approvals keys are dropped from the created payload
                // before the staff-meal patch is merged in, and line approvals are put back from
                // the lines below.
                payload.Remove("serviceFee");
                payload.Remove("tax");
                payload.Remove("posApprovals");
                foreach ((string key, JsonNode? v) in PosStaffMeal.OrderPatch(
                             draft, subtotal, t.Currency, reasonLabel, who, approvedBy,
                             approval?.Ticket, now))
                {
                    // Patch values are cloned because each node already belongs to the patch
                    // object.
                    payload[key] = v?.DeepClone();
                }

                PutCompApprovals(payload, t.Lines);
                // Submitting is set only after every early return, so every exit from here on
                // clears it again: catch, failure and success alike.
                Taking.Value = t with { Submitting = true, Error = null };
                outcome = await _orders.Actions.CreateOrderAsync(
                    loc.S3Prefix, orderId, payload, loc.Id, ct);
            }
            else
            {
                var target = t.TargetOrder;
                // A target order that is already closed returns Nothing without writing.
                if (PosOrderLifecycle.IsClosed(target.Status))
                {
                    // already settled elsewhere: nothing to do
                    return new CompResult(CompOutcome.Nothing);
                }

                orderId = target.OrderId;
                number = target.OrderNumber > 0
                    ? target.OrderNumber.ToString(CultureInfo.InvariantCulture) : null;
                string domain = _orders.OrderFolder(target.LocationId);
                // An order that cannot be read is reported as Offline.
                JsonObject? canon = await CanonOrNullAsync(domain, target.OrderId, ct);
                if (canon is null)
                {
                    return new CompResult(CompOutcome.Offline);
                }

                StaffMealBlock block = PosStaffMeal.Block(t.OrderType, canon, true);
                if (block != StaffMealBlock.None)
                {
                    return new CompResult(CompOutcome.Blocked, null, block);
                }

                // An open order is comped on its saved lines, while a new order uses the taking's
                // unsent lines.
                subtotal = PosStaffMeal.Subtotal(t.SavedLines);
                if (subtotal <= 0)
                {
                    return new CompResult(CompOutcome.Nothing);
                }

                JsonObject patch = PosStaffMeal.OrderPatch(
                    draft, subtotal, t.Currency, reasonLabel, who, approvedBy,
                    approval?.Ticket, now);
                patch["updatedAt"] = now;
                Taking.Value = t with { Submitting = true, Error = null };
                outcome = await _orders.Actions.UpdateOrderFieldsAsync(domain, target.OrderId, patch, ct);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SetTaking(x => x with { Submitting = false });
            _o.OnError?.Invoke(e, "staff meal failed");
            return new CompResult(CompOutcome.Failed, e.Message);
        }
        catch (OperationCanceledException)
        {
            // On cancellation the flag is cleared and the cancellation is rethrown rather than
            // reported as Failed.
            SetTaking(x => x with { Submitting = false });
            throw;
        }

        if (!outcome.Success)
        {
            SetTaking(x => x with { Submitting = false });
            return new CompResult(CompOutcome.Failed, SyncErrorText(outcome.Error));
        }

        lock (_recentMeals)
        {
            // The meal is kept locally as completed, so StaffMealsToday lists it before the synced
            // order list catches up.
            _recentMeals.Add(new StaffMealEntry(
                orderId, loc.Id, "completed", now, PosStaffMeal.RecordOf(draft, subtotal)));
        }

        // The comp is logged as a manual-discount risk for the full subtotal, together with the
        // approval.
        RecordRisk("manual_discount",
            loc.Id, subtotal, PosStaffMeal.Detail(draft, reasonLabel),
            orderId, number, null, approval);
        SetTaking(x => x with
        {
            Submitting = false,
            Lines = System.Array.Empty<TicketLine>(),
            SentLines = System.Array.Empty<TicketLine>(),
            OrderNotes = null,
            Guests = null,
            TabName = null,
            ManualDiscount = null,
            Coupon = null,
            GuestAllergy = null,
        });
        CloseTaking();
        // The refresh matches the path taken: after a create when there was no target order, after
        // an append otherwise.
        LaunchRefresh(t.TargetOrder is null ? RefreshAfterCreate : RefreshAfterAppend);
        return new CompResult(outcome.DeliveryStatus == "pending"
            ? CompOutcome.Queued : CompOutcome.Done);
    }

    /// <summary>
    /// Quotes an equal-part payment of the guest bill: the share for <paramref name="parts"/>
    /// parts and its payment plan, or why no part can be taken.
    /// </summary>
    public async Task<EqualPartQuote> EqualPartQuoteAsync(
        Garvora.Core.Models.OrderSummary o, int parts, string partLineName, CancellationToken ct = default)
    {
        // A guest order that cannot be read refuses the quote with the generic failure text.
        OrderFile? file = await GuestCanonAsync(o, ct);
        if (file is null)
        {
            return new EqualPartQuote.Refused(Texts.FlashActionFailed);
        }

        if (MergedBill.Refusal(o.Status, file, Texts.BillMergedRefused) is { } merged)
        {
            return new EqualPartQuote.Refused(merged);
        }

        var currency = CurrencyFor(o.LocationId);
        PayQuote bill = PayCalc.Quote(file, currency);
        // The bill total is worked in minor units for the split arithmetic.
        long target = GuestCheck.ToMinor(bill.BillTotal);
        IReadOnlyList<PartialView> prior = GuestCheck.Partials(file);
        EqualSplit.Share share = EqualSplit.Compute(
            target, prior, EqualSplit.SharesPaid(file.PosPayment?.Partials), parts, currency);
        // A remainder of one minor unit or less, or a share of zero, is treated as nothing to
        // split; for example, 0.01 left means no part.
        if (share.RemainingMinor <= 1 || share.ShareMinor <= 0)
        {
            return new EqualPartQuote.Nothing();
        }

        // When one share covers what is left, the whole remainder is offered and no part plan is
        // built.
        if (share.Covers)
        {
            return new EqualPartQuote.WholeRemainder(share);
        }

        if (GuestPartGate.Blocked(file) is { } blocked)
        {
            return new EqualPartQuote.Blocked(blocked);
        }

        // In marking countries, the active items are checked against the inventory before a part
        // can be taken.
        if (Garvora.Orders.RuSale.RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country))
        {
            Garvora.Pos.Scan.InventoryIndex inv = await _s.Products.InventoryIndexAsync(ct);
            if (Garvora.Orders.RuSale.RuSaleGate.SaleRefusalText(
                Garvora.Orders.Bill.BillBuilder.ActiveItems(file)
                    .Select(i => new Garvora.Orders.RuSale.RuSaleLine(i.ItemId, i.VariantId, i.ItemName ?? i.ItemId)), inv.Ru,
                true, Texts.EgaisSaleRefused, MarkingSplitRefusedTemplate,
                Garvora.Orders.RuSale.AlcoholRemoteSale.Of(file),
                Texts.AlcoholRemoteRefused) is { } marking)
            {
                return new EqualPartQuote.Refused(marking);
            }
        }

        // The unreconciled-payment check runs only when that service is configured.
        if (_s.PaymentUnreconciled is not null
            && await PaymentUnreconciledAsync(o.OrderId, ct))
        {
            return new EqualPartQuote.Refused(Texts.SyncPaymentUncertain);
        }

        // The plan is built from the share, the target and the tip in minor units, together with
        // the prior partial payments.
        GuestCheck.PartPlan plan = EqualSplit.Plan(share, target, GuestCheck.ToMinor(bill.Tip),
            prior, partLineName, Texts.FiscalServiceLine);
        return new EqualPartQuote.Ready(share, plan);
    }
}
