using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;
using Json = System.Text.Json.Nodes;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

/// <summary>
/// Waiter cancel / complete without payment / reopen / line changes, plus the
/// money side of an order: gift card, corporate allowance, debt ledger and the
/// guest directory. Every mutation of a saved order goes to its folder.
/// </summary>
public sealed partial class PosOrderController
{
        // —— Lifecycle: waiter cancel / complete / reopen / line changes ——

        /// <summary>
        /// OWL `confirmVoidTicket` — cancel the whole open ticket (nothing of it is
        /// saved yet, so it is simply discarded) or the targeted saved order (waiter,
        /// reason, optional approval). A rejected cancel → `Failed` with text and no
        /// local mutation.
        /// </summary>
        public async Task<LifecycleResult> CancelTicketOrderAsync(string reason, ReceiptApproval? approval,
            CancellationToken ct = default)
        {
            var t = T;
            // A submit already in flight wins. Starting a cancel alongside it would race the same
            // order.
            if (t.Submitting) return new(LifecycleOutcome.Nothing);
            var target = t.TargetOrder;
            if (target is null)
            {
                // Open ticket: nothing of it is saved yet → simply discard it
                // (OWL `_voidTicket` → `kill?.(); setPersisted(null)`).
                if (t.Lines.Count == 0) return new(LifecycleOutcome.Nothing);
                DiscardTicket();
                return new(LifecycleOutcome.Done);
            }
            var loc = LocationFor(target.LocationId);
            if (loc is null) return new(LifecycleOutcome.Failed);
            // The trust check runs only when online. Offline, the cancel goes ahead and can come
            // back as Pending.
            if (_s.IsOnline() && !await _orders.EnsureWriterTrustAsync())
                return new(LifecycleOutcome.NoAccess, _orders.NoStaffAccessText);
            string why = PosOrderLifecycle.NormalizeReason(reason);
            var who = Actor();
            SignalResult res;
            try
            {
                res = await _orders.Actions.CancelOrderAsync(_orders.OrderFolder(target.LocationId),
                    target.OrderId, why,
                    who is { } w && !string.IsNullOrWhiteSpace(w.Item1)
                        ? new CancelledBy(w.Item1, string.IsNullOrWhiteSpace(w.Item2) ? null : w.Item2, null) : null,
                    ct, OrdersApproval(approval));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "order cancel failed");
                return new(LifecycleOutcome.Failed, ex.Message);
            }
            if (!res.Success) return new(LifecycleOutcome.Failed, SyncErrorText(res.Error));
            // OWL `recordCancelRisk`.
            double amount = target.TotalAmount > 0 ? target.TotalAmount : t.Subtotal;
            string? orderNumber = target.OrderNumber > 0
                ? target.OrderNumber.ToString(CultureInfo.InvariantCulture) : null;
            RecordRisk("order_cancel", loc.Id, amount,
                PosOrderLifecycle.CancelRiskDetail(target.OrderNumber, why),
                orderId: target.OrderId, orderNumber: orderNumber, approval: approval,
                reason: why);
            // Drop the cancelled order's lines locally too (OWL `OrderUi.cancelTicket`).
            SetTaking(x => x.TargetOrder?.OrderId != target.OrderId ? x
                : x with { Lines = Array.Empty<TicketLine>(), SentLines = Array.Empty<TicketLine>() });
            if (T.TargetOrder?.OrderId == target.OrderId) CloseTaking();
            LaunchRefresh(RefreshAfterAppend);
            // A signal that is accepted but not yet delivered is reported as Pending, not Done.
            return new(res.DeliveryStatus == "pending" ? LifecycleOutcome.Queued : LifecycleOutcome.Done);
        }

        /// <summary>
        /// Complete the targeted order without payment. An open ticket is submitted
        /// and completed; a saved order first saves its unsent changes, then marks
        /// its live (not cancelled / rejected) lines completed.
        /// </summary>
        public async Task<LifecycleResult> CompleteNoPaymentAsync(CancellationToken ct = default)
        {
            var t = T;
            if (t.Submitting || t.Location is null) return new(LifecycleOutcome.Nothing);
            if (t.TargetOrder is null)
            {
                // Open ticket: plain create+complete.
                if (t.Lines.Count == 0) return new(LifecycleOutcome.Nothing);
                var created = await SubmitTicketAsync(ct, true, false);
                return created.OrderId is null
                    ? new(LifecycleOutcome.Failed, T.Error)
                    : new(created.Offline ? LifecycleOutcome.Queued : LifecycleOutcome.Done);
            }
            var target = t.TargetOrder;
            if (PosOrderLifecycle.IsClosed(target.Status)) return new(LifecycleOutcome.Nothing);
            // Nothing open to complete: no live item lines.
            var lineIds = t.SavedLines
                .Concat(t.DraftMode ? t.Lines : Array.Empty<TicketLine>())
                .Where(l => l.WorkflowStatus is not ("cancelled" or "rejected"))
                .Select(l => l.LineId).ToList();
            if (lineIds.Count == 0)
                return new(LifecycleOutcome.Nothing);
            // OWL `assertCanViewDeliveredOrder`.
            if (_s.IsOnline() && !await _orders.EnsureWriterTrustAsync())
                return new(LifecycleOutcome.NoAccess, _orders.NoStaffAccessText);
            // && binds tighter than ||, so pending lines force a save only in draft mode, while a
            // changed tab name, order type or guest allergy forces one on its own.
            if (t.DraftMode && t.Lines.Count > 0 || t.TabNameChanged
                || t.OrderTypeChanged || t.GuestAllergyChanged)
            {
                var saved = await SubmitTicketAsync(ct, false, false);
                if (saved.OrderId is null) return new(LifecycleOutcome.Failed, T.Error);
                // A failed changes-save must not let complete through to a stale
                // payment view pinned to the un-updated order (OWL does the same).
                if (T.Active && T.TargetOrder?.OrderId == target.OrderId && T.UnsentCount > 0)
                    return new(LifecycleOutcome.Failed, T.Error);
            }
            SignalResult res;
            try
            {
                res = await _orders.Actions.UpdateOrderFieldsAsync(
                    _orders.OrderFolder(target.LocationId), target.OrderId,
                    PosOrderLifecycle.CompletedUpdate(lineIds, NowIso()), ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "complete without payment failed");
                return new(LifecycleOutcome.Failed, ex.Message);
            }
            if (!res.Success) return new(LifecycleOutcome.Failed, SyncErrorText(res.Error));
            // Re-read after the awaits, for the same reason as in cancel. Only the still-open
            // target order is cleared.
            if (T.Active && T.TargetOrder?.OrderId == target.OrderId)
            {
                SetTaking(x => x with { Lines = Array.Empty<TicketLine>(), SentLines = Array.Empty<TicketLine>() });
                CloseTaking();
            }
            LaunchRefresh(RefreshAfterAppend);
            return new(res.DeliveryStatus == "pending" ? LifecycleOutcome.Queued : LifecycleOutcome.Done);
        }

        /// <summary>
        /// Preview of editing a closed order (OWL `reopenAcrossView`): canonical
        /// read + prior-payment decision. Offline or a failed canonical read →
        /// Offline; a non-closed order → Nothing; a blocking decision → Blocked.
        /// </summary>
        public async Task<(LifecycleResult, ReopenPlan?)> PlanReopenAsync(OrderSummary o,
            CancellationToken ct = default)
        {
            // Reopen is planned only online. A canonical read that returns nothing is reported as
            // Offline too, not Failed.
            if (!_s.IsOnline()) return (new(LifecycleOutcome.Offline), null);
            if (!PosOrderLifecycle.IsClosed(o.Status)) return (new(LifecycleOutcome.Nothing), null);
            var canon = await CanonOrNullAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct);
            if (canon is null) return (new(LifecycleOutcome.Offline), null);
            var decision = PosOrderLifecycle.Decide(canon);
            if (decision is PriorPaymentDecision.Blocked blocked)
                return (new(LifecycleOutcome.Blocked, blocked.Reason), null);
            return (new(LifecycleOutcome.Done),
                new ReopenPlan(o, canon, decision, PosOrderLifecycle.ReopenNeedsPin(decision, CanVoidNow)));
        }

        /// <summary>
        /// Apply a <see cref="ReopenPlan"/> (OWL `reopenOrderAcross`): writes the
        /// reopen patch (status in_progress, prior-payment decision, actor and
        /// approver) via `updateOrderFields`, then opens the order for adding items.
        /// A plan that needs a PIN is refused without an approval.
        /// </summary>
        public async Task<LifecycleResult> ReopenAsync(ReopenPlan plan,
            ReceiptApproval? approval, CancellationToken ct = default)
        {
            // A missing approval on a PIN-gated plan returns Nothing, not Failed, and nothing is
            // written.
            if (plan.NeedsPin && approval is null) return new(LifecycleOutcome.Nothing);
            // Unlike cancel and complete, reopen always requires writer trust, even offline.
            if (!await _orders.EnsureWriterTrustAsync())
                return new(LifecycleOutcome.NoAccess, _orders.NoStaffAccessText);
            var who = Actor();
            var patch = PosOrderLifecycle.ReopenPatch(
                plan.Canon, plan.Decision,
                who is { } w && !string.IsNullOrWhiteSpace(w.Item1)
                    ? new PosOrderLifecycle.Who(w.Item1, w.Item2) : null,
                approval is { BySub.Length: > 0 } ap ? new PosOrderLifecycle.Who(ap.BySub, ap.ByName) : null,
                NowIso());
            SignalResult res;
            try
            {
                res = await _orders.Actions.UpdateOrderFieldsAsync(
                    _orders.OrderFolder(plan.Order.LocationId), plan.Order.OrderId, patch, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "order reopen failed");
                return new(LifecycleOutcome.Failed, ex.Message);
            }
            if (!res.Success) return new(LifecycleOutcome.Failed, SyncErrorText(res.Error));
            // The local summary is given the same in_progress status the patch writes, so
            // add-items opens before the refresh catches up.
            StartAddItems(plan.Order with { Status = "in_progress" }, null);
            LaunchRefresh(RefreshAfterAppend);
            return new(res.DeliveryStatus == "pending" ? LifecycleOutcome.Queued : LifecycleOutcome.Done);
        }

        /// <summary>
        /// OWL `_openOrderRiskHistory`: the risk-history deep link for the currently
        /// targeted order; the owner id is best effort. The caller opens the
        /// returned URL in the browser.
        /// </summary>
        public async Task<string?> RiskHistoryUrlAsync(string adminBase, string locale,
            CancellationToken ct = default)
        {
            var o = T.TargetOrder;
            if (o is null) return null;
            string? owner = null;
            try
            {
                // The owner lookup is best effort. On failure the owner stays null and the link is
                // still built.
                owner = await _s.OwnerId(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
            }
            return PosCabinetLink.RiskHistory(adminBase, locale, owner, o.LocationId, o.OrderId);
        }

        /// <summary>
        /// Moves one line of the targeted order to a new workflow status.
        /// Optimistic locally; `false` with the prior state restored on a
        /// failed/throw/refused apply.
        /// </summary>
        public async Task<bool> TransitionLineAsync(string lineId, string next,
            CancellationToken ct = default)
        {
            var target = T.TargetOrder;
            var prev = target is not null
                ? T.Lines.FirstOrDefault(l => string.Equals(l.LineId, lineId, StringComparison.OrdinalIgnoreCase))
                : null;
            if (target is null || prev is null) return false;
            // This is an optimistic local change. Revert restores the captured line if the send
            // fails, is refused or throws.
            SetTaking(x => x with
            {
                Lines = x.Lines.Select(l => l.LineId == lineId ? l with { WorkflowStatus = next } : l).ToList()
            });
            bool ok = await SendLineChangeAsync(target.LocationId, target.OrderId,
                ServeFlow.ItemStatusChangesPayload([lineId], next, false), ct);
            if (!ok) Revert(target.OrderId, prev);
            return ok;
        }

        /// <summary>Bare line "prepare ahead" (BO <c>onPrepAhead</c> → sets
        /// <c>prepAhead</c> and clears <c>held</c>); only on a held line.</summary>
        public async Task<bool> PrepAheadLineAsync(string lineId, CancellationToken ct = default)
        {
            var target = T.TargetOrder;
            var prev = target is not null
                ? T.Lines.FirstOrDefault(l => string.Equals(l.LineId, lineId, StringComparison.OrdinalIgnoreCase))
                : null;
            // Only a held line can be prepared ahead. Any other line returns false without a local
            // change.
            if (target is null || prev is null || !prev.Held) return false;
            SetTaking(x => x with
            {
                Lines = x.Lines.Select(l => l.LineId == lineId ? l with { Held = false } : l).ToList()
            });
            var changes = new Json.JsonObject
            {
                ["itemChanges"] = new Json.JsonArray(new Json.JsonObject
                {
                    ["lineId"] = lineId, ["held"] = false, ["prepAhead"] = true,
                })
            };
            bool ok = await SendLineChangeAsync(target.LocationId, target.OrderId, changes, ct);
            if (!ok) Revert(target.OrderId, prev);
            return ok;
        }

        private async Task<bool> SendLineChangeAsync(string locationId, string orderId, Json.JsonObject payload,
            CancellationToken ct)
        {
            // Writer gate BEFORE the ack wait (OWL `assertCanViewDeliveredOrder`):
            // no signal without proven staff membership, regardless of connectivity.
            if (Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.OrderSignal, nameof(SendLineChangeAsync))) return false;
            if (!await _orders.EnsureWriterTrustAsync()) return false;
            Garvora.Core.Models.SignalResult res;
            try
            {
                res = await _orders.Actions.UpdateOrderFieldsAsync(
                    _orders.OrderFolder(locationId), orderId, payload, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "line change failed");
                return false;
            }
            // A refresh runs only on success. On failure the caller's revert is what restores the
            // view.
            if (res.Success) LaunchRefresh(RefreshAfterAppend);
            return res.Success;
        }

        private void Revert(string orderId, TicketLine prev) => SetTaking(x => x with
        {
            Lines = x.Lines.Select(l => l.LineId == prev.LineId ? prev : l).ToList()
        });

    // —— Gift-card redemption (BO OrderViewModal.applyGiftCard) ——

    /// <summary>
    /// BO `applyGiftCard`: card lookup by code for the order's location and currency.
    /// </summary>
    public async Task<GiftCardPreview> GiftCardLookupAsync(OrderSummary o, string code,
        CancellationToken ct = default)
    {
        return await _giftCards.LookupAsync(await OwnerAsync(ct), o.LocationId,
            code, CurrencyFor(o.LocationId), ct);
    }

    /// <summary>
    /// BO `applyGiftCard`: redeem part of a card; a result with no applied amount
    /// means nothing was applied. The redeemed part is held per order id for the
    /// resubmit and written to the order folder right away (best effort).
    /// </summary>
    public async Task<GiftCardRedeemed> GiftCardRedeemAsync(OrderSummary o, GiftCardPreview card,
        long amountMinor, CancellationToken ct = default)
    {
        Design.Session.PosWriteGate.Current.Ensure(Design.Session.PosWritePoint.StoredValue, nameof(GiftCardRedeemAsync));
        var res = await _giftCards.RedeemAsync(await OwnerAsync(ct),
            o.LocationId, o.OrderId, card.CardId, amountMinor,
            CurrencyFor(o.LocationId), ct);
        // A zero or negative applied amount stores no part and sends no folder signal. The caller
        // gets the result as is.
        if (res.AppliedMinor <= 0) return res;
        // Parts STACK until the open ticket is saved (the resubmit merges ALL
        // parts). Merge keyed one-per-card: a re-redeem updates the existing
        // part's amount, never appends a duplicate.
        string now = NowIso();
        var part = GiftCards.Part(res.CardId, res.Last4 ?? card.Last4, res.AppliedMinor, now);
        // The key is the lower-cased order id, and GiftCardPartsOf lower-cases the same way, so
        // ids that differ only in case share one entry. When MergeParts yields null, the new part
        // alone replaces the held list.
        _giftCardParts.AddOrUpdate(o.OrderId.ToLowerInvariant(), _ => [part],
            (_, prev) => GiftCards.MergeParts(prev, [part]) ?? [part]);
        // Write the part to the ORDER FOLDER NOW (BO `applyGiftCard`'s folder
        // signal). Best-effort: the part still rides the create either way.
        SignalResult? signal;
        try
        {
            signal = await _orders.Actions.UpdateOrderFieldsAsync(
                _orders.OrderFolder(o.LocationId), o.OrderId,
                new JsonObject
                {
                    ["posPayment"] = new JsonObject
                    {
                        ["partials"] = new JsonArray(StoredValueWire.GiftCardPartJson(part.Id,
                            res.AppliedMinor, GiftCards.Last4Of(part), now)),
                    },
                }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            signal = null;
        }
        // A failed or thrown folder write is only reported here. The part stays held for the
        // resubmit either way.
        if (signal?.Success != true) _o.OnError?.Invoke(
            new InvalidOperationException(signal?.Error ?? "no result"),
            "gift card part signal not delivered — rides with the payment");
        return res;
    }

    // —— Corporate loyalty application (BO `OrderViewModal.applyCorporate`) ——

    public async Task<CorporatePreview> CorporateLookupAsync(OrderSummary o, string code,
        CancellationToken ct = default)
    {
        return await _corporate.LookupAsync(await OwnerAsync(ct),
            o.LocationId, code, ct);
    }

    /// <summary>The corporate redeem held on the order's detail, or null when
    /// there is none with an active amount.</summary>
    public OrderCorporate? CorporateOf(OrderSummary o)
    {
        var corp = DetailOf(o)?.Corporate;
        // A held corporate entry with no positive active amount counts as none.
        return corp is { ActiveMinor: > 0 } ? corp : null;
    }

    /// <summary>Whether a corporate allowance may apply to the order.</summary>
    public bool CorporateApplicable(OrderSummary o) => CorporateAccounts.CanApply(DetailOf(o));

    /// <summary>The location's corporate fiscal mode; "prepaid" when unset or
    /// the location is unknown.</summary>
    public string CorporateFiscalModeFor(string locationId) =>
        _orders.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.CorporateFiscal ?? "prepaid";

    /// <summary>
    /// BO <c>applyCorporate</c>: authoritative server redeem FIRST → the
    /// `corporate` field on the order (best effort; it also rides the payment).
    /// </summary>
    public async Task<OrderCorporate?> CorporateRedeemAsync(OrderSummary o, CorporatePreview preview,
        long amountMinor, CancellationToken ct = default)
    {
        Design.Session.PosWriteGate.Current.Ensure(Design.Session.PosWritePoint.StoredValue, nameof(CorporateRedeemAsync));
        string redeemRef = CorporateAccounts.RedeemRef(o.OrderId);
        // The server redeem happens before any local or folder change, so a throw here leaves the
        // order untouched. The same order id always gives the same redeem ref.
        var res = await _corporate.RedeemAsync(await OwnerAsync(ct),
            o.LocationId, preview.AccountId, amountMinor, redeemRef, "POS " + o.OrderId,
            Actor()?.Item1, ct);
        var corp = new OrderCorporate
        {
            AccountId = preview.AccountId,
            ClientName = preview.ClientName,
            EmployeeName = preview.EmployeeName,
            RedeemedMinor = res.RedeemedMinor,
            RedeemRef = redeemRef,
            Billing = res.Postpaid || preview.Postpaid ? "postpaid" : null,
        };
        // Held locally before the folder signal, so the redeem still rides the payment even if
        // that signal fails or throws. The server redeem above has already happened at this point.
        _corporateApplied[o.OrderId.ToLowerInvariant()] = corp;
        SignalResult? applied;
        try
        {
            applied = await _orders.Actions.UpdateOrderFieldsAsync(
                _orders.OrderFolder(o.LocationId), o.OrderId,
                new JsonObject { ["corporate"] = CorporateAccounts.OrderPatch(corp) }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            applied = null;
        }
        if (applied?.Success != true) _o.OnError?.Invoke(
            new InvalidOperationException(applied?.Error ?? "no result"),
            "order.corporate signal not delivered — rides with the payment");
        return corp;
    }

    /// <summary>
    /// BO open-mid-tender resubmit: the gift-card parts redeemed while unsaved
    /// for an order (empty when none).
    /// </summary>
    public IReadOnlyList<OrderPartialPayment> GiftCardPartsOf(string orderId) =>
        _giftCardParts.GetValueOrDefault(orderId.ToLowerInvariant()) ?? Array.Empty<OrderPartialPayment>();

    // —— Debt / credit ledger ——

    /// <summary>Debt ledger for a location. Throws on a failed load — callers
    /// pick their own fallback.</summary>
    public async Task<IReadOnlyList<DebtRecord>> LoadDebtLedgerAsync(string locationId,
        CancellationToken ct = default)
    {
        return await _debts.ListAsync(await OwnerAsync(ct),
            locationId, ct);
    }

    /// <summary>Credit for one guest phone at a location.</summary>
    public async Task<CustomerCredit> LoadCustomerCreditAsync(string locationId, string phone,
        CancellationToken ct = default)
    {
        return await _debts.CreditAsync(await OwnerAsync(ct),
            locationId, phone, ct);
    }

    /// <summary>
    /// BO `pos.debts.chargeToDebt`: append a debit row for the order under an
    /// order-scoped record id. A ledger that already holds that id is returned
    /// unchanged, so a redo can't double-count; otherwise the fresh ledger is
    /// returned. A failed ledger write is thrown.
    /// </summary>
    public async Task<IReadOnlyList<DebtRecord>> RecordDebtChargeAsync(OrderSummary o,
        DebtGuest guest, double amountMajor, IReadOnlyList<DebtRecord>? ledger,
        CancellationToken ct = default)
    {
        Design.Session.PosWriteGate.Current.Ensure(Design.Session.PosWritePoint.StoredValue, nameof(RecordDebtChargeAsync));
        string id = Debts.ChargeRecordId(o.OrderId);
        // This guard works only when the caller passes a ledger. With a null ledger the charge is
        // always written, so a repeat with a null ledger can add a second row under the same id.
        if (ledger?.Any(r => r.Id == id) == true) return ledger;
        var now = _time.GetUtcNow();
        var record = new DebtRecord
        {
            Id = id,
            Phone = Debts.NormalizePhone(guest.Phone),
            Name = string.IsNullOrWhiteSpace(guest.Name) ? null : guest.Name.Trim(),
            Type = "debt",
            Amount = KotlinMath.RoundToLong(amountMajor * 100) / 100.0,
            Note = "POS " + (o.OrderNumber > 0 ? "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture) : o.OrderId),
            Date = now.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            CreatedAt = NowIso(),
            OrderId = o.OrderId,
        };
        var res = await _debts.AddAsync(await OwnerAsync(ct),
            o.LocationId, record, ct);
        return res.Item2;
    }

    /// <summary>
    /// Local guest directory → pickable entries. Empty when the directory is absent.
    /// </summary>
    public async Task<IReadOnlyList<DirectoryGuest>> LoadGuestDirectoryAsync(
        CancellationToken ct = default)
    {
        var dir = _s.Guests;
        // With no directory configured, the list is empty rather than an error.
        return dir is null ? [] : await dir.LoadAsync(ct);
    }

    /// <summary>
    /// Persist a gathered guest phone as a directory entry, keyed by the
    /// normalized phone. Fire-and-forget.
    /// </summary>
    public void AddGuestToDirectory(string? phone, string? name)
    {
        if (Design.Session.PosWriteGate.Current.Refuses(Design.Session.PosWritePoint.Staff, nameof(AddGuestToDirectory))) return;
        string normalized = Debts.NormalizePhone(phone);
        // A phone that normalizes to empty is not stored.
        if (normalized.Length == 0 || _s.Guests is not { } dir) return;
        // Fire-and-forget: a failed add never reaches this caller.
        Launch(async ct => await dir.AddManualAsync(normalized, name, ct));
    }
}
