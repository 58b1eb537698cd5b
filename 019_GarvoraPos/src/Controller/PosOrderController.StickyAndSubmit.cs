using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Offline;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Scan;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller
{
    public sealed partial class PosOrderController : IAsyncDisposable
    {
        /// <summary>Re-arms the ask whenever an active serial line's enrolment state
        /// says a number is still needed — the open sweep, an add, or a chip change while a
        /// ticket is open. Never on a settled ticket, and never over another dialog. One ask
        /// per state: once dismissed (Esc) it holds until a serial lands in a fresh set.</summary>
        private void WatchSerials()
        {
            var t = T;
            EnsureItemCards(t.Lines.Where(PosSerial.IsActive).Select(l => l.ItemId));
            // The current take's grain, so an ask dismissed for one take re-arms in the next.
            string sig = t.TargetOrder?.OrderId ?? (t.Active ? "new" : "");
            // A locked ticket still resets the seen set above when its signature changes, but it
            // never yields an ask.
            IReadOnlyList<MissingSerial>? missing = SerialTicketLocked(t)
                ? null
                : PosSerial.Missing(t.Lines, l => SerialTrackingOf(l.ItemId));
            string? toAsk = null;
            lock (_serialDismissed)
            {
                // On the first pass for a take signature, every line already on the ticket is
                // recorded as seen and nothing is asked. Only lines that appear later in the same
                // take can trigger an ask.
                if (_serialSeen is not ({ } tk, var seen) || tk != sig)
                {
                    // (Re)open: remember exactly what's open now so a later pass never
                    // re-asks a serial the cashier already handled (or dismissed).
                    _serialSeen = (sig, new HashSet<string>(t.Lines.Select(l => l.LineId), StringComparer.Ordinal));
                    return;
                }
                if (missing is null) return;
                // Fresh lines are taken before this pass's missing lines are added to seen. So
                // each line can be asked at most once per signature, even if it leaves the missing
                // list and comes back.
                var fresh = missing.Where(m => !seen.Contains(m.LineId)).ToList();
                foreach (var m in missing) seen.Add(m.LineId);
                // Dismissed lines are skipped here, but they are still marked seen, so a later
                // pass won't offer them either.
                toAsk = fresh.FirstOrDefault(m => !_serialDismissed.Contains(m.LineId))?.LineId;
            }
            // An ask that is already open is never replaced. The fresh line found here is already
            // in seen, so it is not offered again in this take.
            if (toAsk is not null && SerialAsk.Value is null) SerialAsk.Value = toAsk;
        }

        /// <summary>Pay click guard: if live enrolment says a registered unit is still
        /// missing, stop on it and return the message; otherwise let the pay through.</summary>
        public async Task<string?> SerialPayBlockAsync(CancellationToken ct = default)
        {
            var t = T;
            // When the feature is off, payment is never blocked.
            if (!SkuSerialEnabled) return null;
            var ids = t.Lines.Where(PosSerial.IsActive).Select(l => l.ItemId)
                .Distinct(StringComparer.Ordinal).Where(id => { lock (_itemCards) return !_itemCards.ContainsKey(id); }).ToList();
            if (ids.Count > 0 && _s.IsOnline())
                try
                {
                    // Only the local timeout is swallowed, and the check then runs on whatever
                    // cards arrived. A cancellation from the caller still propagates.
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    cts.CancelAfter(TimeSpan.FromSeconds(1.5)); // pay answers promptly or never blocks
                    await Task.WhenAll(ids.Select(id => ItemCardAsync(id, cts.Token)));
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { /* time's up */ }
            var lines = T.Lines; // re-read after the await
            // Only required findings block payment. Missing optional serials let the payment
            // through.
            var findings = PosSerial.Missing(lines, l => SerialTrackingOf(l.ItemId))
                .Where(m => m.Required).ToList();
            if (findings.Count == 0) return null;
            // Lines without a name are dropped and repeated names are listed once. The ask itself
            // focuses only the first finding.
            var names = findings.Select(m => lines.FirstOrDefault(l => l.LineId == m.LineId)?.Name)
                .OfType<string>().Distinct();
            SerialAsk.Value = findings[0].LineId;
            return PosSerialTexts.Fill(PosSerialTexts.ForLocale(_o.Locale).PayBlocked, "name", string.Join(", ", names));
        }

        /// <summary>Rewrites the taking target's persisted <c>items</c> array.
        /// <paramref name="rewrite"/> returns the new array, or <c>null</c> when the line is gone;
        /// <paramref name="local"/> mirrors the result onto the open ticket's <c>Lines</c>.</summary>
        private async Task<LineEditResult> RewriteLiveLineAsync(TakingUi t,
            Func<JsonObject, JsonArray?> rewrite, Func<IReadOnlyList<TicketLine>, IReadOnlyList<TicketLine>> local,
            CancellationToken ct)
        {
            var target = t.TargetOrder!;
            // The offline check comes before the trust check and the canonical read, so an offline
            // edit makes no network calls.
            if (!_s.IsOnline()) return new LineEditResult(LineEditOutcome.Offline, null, null);
            if (!await _orders.EnsureWriterTrustAsync()) return new LineEditResult(LineEditOutcome.NoAccess, _orders.NoStaffAccessText, null);
            var domain = _orders.OrderFolder(target.LocationId);
            // Full canonical order as the base — seeding from the page mirror alone would
            // rewrite the order from a stale base.
            var canon = await CanonOrNullAsync(domain, target.OrderId, ct);
            // An unreadable canonical order is reported as Offline, not Failed.
            if (canon is null) return new LineEditResult(LineEditOutcome.Offline, null, null);
            var items = rewrite(canon);
            if (items is null) return new LineEditResult(LineEditOutcome.Gone, null, null);
            var fields = new JsonObject { ["items"] = items, ["updatedAt"] = NowIso() };
            SignalResult sr;
            try { sr = await _orders.Actions.UpdateOrderFieldsAsync(domain, target.OrderId, fields, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _o.OnError?.Invoke(ex, "line edit failed"); return new LineEditResult(LineEditOutcome.Failed, ex.Message, null);
            }
            if (!sr.Success) return new LineEditResult(LineEditOutcome.Failed, SyncErrorText(sr.Error), null);
            // Re-read the lines AFTER the patch returns: edits made during the write must
            // not be clobbered by the pre-write snapshot.
            SetTaking(x => x.TargetOrder?.OrderId != target.OrderId ? x : x with { Lines = local(x.Lines) });
            LaunchRefresh(RefreshAfterAppend);
            // A "pending" delivery status means the patch was accepted but not yet delivered.
            return new LineEditResult(sr.DeliveryStatus == "pending" ? LineEditOutcome.Queued : LineEditOutcome.Done, null, null);
        }

        /// <summary>The UI's way to arm a sticky set (the sticky module only ever reads).
        /// Non-empty also becomes the one-step re-arm target; empty is not.</summary>
        public void ArmSticky(IReadOnlyList<PosStickyChoice> list)
        {
            var cap = new List<PosStickyChoice>();
            // At most three choices are kept; a list of five arms its first three. The copy keeps
            // later changes to the caller's list from leaking in.
            cap.AddRange(list.Take(3));
            IReadOnlyList<PosStickyChoice> capped = cap.AsReadOnly(); // immutable snapshot
            Sticky.Value = capped;
            // Arming an empty set leaves the previous re-arm target in place.
            if (capped.Count > 0) StickyLast.Value = capped;
        }

        /// <summary>Clears the sticky set only (the re-arm target survives).</summary>
        public void ClearSticky()
        {
            Sticky.Value = Array.Empty<PosStickyChoice>();
        }

        /// <summary>Tap on the chip's primary action.
        /// Returns the gesture verdict for UI feedback: <see cref="PosChoicePresetAction.Armed"/>
        /// / <see cref="PosChoicePresetAction.Disarmed"/> / <see cref="PosChoicePresetAction.OpenList"/>.</summary>
        public PosChoicePresetAction StickyPrimaryTap()
        {
            // The tap is a toggle: an armed set is disarmed, otherwise the last set is re-armed,
            // and with no last set the list opens.
            if (Sticky.Value.Count > 0)
            {
                Sticky.Value = Array.Empty<PosStickyChoice>();
                return PosChoicePresetAction.Disarmed;
            }
            if (StickyLast.Value.Count == 0) return PosChoicePresetAction.OpenList;
            Sticky.Value = StickyLast.Value;
            return PosChoicePresetAction.Armed;
        }

        /// <summary>Stickiable choices of the picker catalog, given its SKU matrices.</summary>
        public IReadOnlyList<PosStickyChoice> StickyChoices()
        {
            List<PosSkuItem> cards;
            lock (_itemCards)
            {
                // Only loaded cards that have a SKU matrix contribute choices.
                cards = _itemCards.Values.Where(c => c.Item1 is not null)
                    .Select(c => PosSkuPick.FromCard(c.Item1!)).Where(PosSkuPick.HasMatrix).ToList();
            }
            return PosStickyVariant.Choices(
                T.Categories.SelectMany(c => c.Items), cards, _o.Locale, 24);
        }

        /// <summary>Sticky tap for one item. Returns false when no sticky group applies
        /// (caller proceeds to the picker). When sticky applies: merges the item's default
        /// variants with the sticky ones and adds directly when allowed, else opens the
        /// options page seeded.</summary>
        private bool TryStickyTap(CdnMenuItem item)
        {
            var st = Sticky.Value;
            if (st.Count == 0) return false;
            if (PosStickyVariant.Match(item, null, st) is not PosStickyMatch.Groups received) return false;
            // The set is cleared before adding or opening the options page, so it applies to
            // exactly one item either way.
            Sticky.Value = Array.Empty<PosStickyChoice>(); // armed only for this item
            var now = _time.GetUtcNow();
            Dictionary<string, string> variants = new(OptionAvailability.DefaultVariants(item, now), StringComparer.Ordinal);
            // Sticky values override defaults per key. For example, a default size M with a sticky
            // size L gives L, and other default keys stay as they are.
            foreach (var (k, v) in received.Variants) variants[k] = v;
            // The direct-add decision sees only the sticky variants, not the merged defaults.
            if (PosStickyVariant.DirectAdd(item, received.Variants, item.ComboSlots.Count > 0))
            {
                AddLine(item, variants, Array.Empty<string>(), 1, false, null, false, null, null);
                return true;
            }
            SetTaking(t => t with
            {
                Editing = item,
                EditingPreset = new PosItemOptionsPreset(variants, Array.Empty<string>(),
                    OptionAvailability.DefaultModifiers(item.Modifiers, now), 1)
            });
            return true;
        }

        /// <summary>Reserved mode line from the compact dialog: the cashier already takes the
        /// named SKU from the shop, so the line carries that SAME sku. No options page: a
        /// reserved unit is the shelf unit as-is.</summary>
        public async Task<bool> AddReservedLineAsync(string itemId, string variantId, double quantity,
            CancellationToken ct = default)
        {
            // Zero or negative quantities are rejected before any catalog lookup.
            if (quantity <= 0) return false;
            if (ScanGatesBuilder.MenuItemOf(T.Categories, itemId) is not { } item) return false;
            ScanSku? sku = null;
            if (!string.IsNullOrEmpty(variantId))
            {
                // Best effort off the copy already on disk — a cold mirror just
                // ships the id tag alone.
                ScanProduct? mirror = null;
                // A failure reading the index is reported but does not abort. The line then
                // carries the id-only SKU.
                try { ScanIndexOf(await _s.Products.InventoryIndexAsync(ct)).ByItemId.TryGetValue(variantId, out mirror); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _o.OnError?.Invoke(ex, "stock reserve: inventory index for SKU"); }
                sku = mirror is null ? new Garvora.Pos.Scan.ScanSku(variantId) : BarcodeIndex.ScanSkuOf(mirror, new ScannedCatalogRef(itemId, variantId), item.Name);
            }
            // No variants or modifiers are added, because the reserved unit is added exactly as it
            // sits on the shelf.
            AddLine(item, EmptyVariants, Array.Empty<string>(), quantity, false, null, false, sku, null);
            return true;
        }

        /// <summary>The frozen-submit error text: the training text when the gate refuses
        /// for training, otherwise the design sample hint.</summary>
        private string DesignFrozenText =>
            PosWriteGate.Current.Reason == "training" ? PosTrainingTexts.ForLocale(_o.Locale).BlockedSave : new PosDesignModeTexts(_o.Text!).SampleHint;

        /// <summary>Take-order submit: creates the order, or appends to / patches an open one.
        /// Offline, the create gets an offline reference and the sale context is kept.</summary>
        public async Task<SubmitResult> SubmitTicketAsync(CancellationToken ct = default, bool completeNoPayment = false, bool asBill = false)
        {
            var t = T;
            // Hard stop at the submit body: a design sample, a training take, or a
            // debug mode not selected for this write point must never reach the cloud.
            if (PosWriteGate.Current.Refuses(PosWritePoint.OrderSave, nameof(SubmitTicketAsync)))
            {
                if (t.Active) SetTaking(x => x with { Submitting = false, Error = DesignFrozenText });
                return SubmitResult.None;
            }
            if (ForeignBlocked()) return SubmitResult.None;
            if (t.Location is not { } loc || t.Submitting) return SubmitResult.None;
            // Editing open (draft create or open-order append).
            if (t.TargetOrder is { } tgt && t.DraftMode)
                return await SubmitAsync(loc, tgt, t, ct);
            // Open live order with changed fields (tab rename / type switch…): the fields
            // still land.
            if (t.TargetOrder is { } live && (t.TabNameChanged || t.OrderTypeChanged || t.GuestAllergyChanged || t.KitchenRushChanged))
                return await SubmitLiveFieldsAsync(t, loc, live, ct);
            if (t.Lines.Count == 0 || !t.DeliveryValid) return SubmitResult.None;
            // Add-to-open-order: no new order (the create lane would mint a second order
            // on the same preorder).
            if (t.TargetOrder is { } to)
            {
                // Lines are already on the order at this point, so the take only closes and
                // refreshes.
                CloseTaking();
                LaunchRefresh(RefreshAfterAppend);
                return new SubmitResult(to.OrderId, false);
            }
            // Submitting is set before the first await, so a second click returns at the busy
            // check.
            Taking.Value = t with { Submitting = true, Error = null };
            // The captured session lets late results be told apart from a newer take started
            // during the awaits.
            var session = Interlocked.Read(ref _takingSession);
            // Writer trust is checked unless the create spools offline.
            bool noAccess = (_s.OfflineRefs is null || _s.IsOnline()) && !await _orders.EnsureWriterTrustAsync();
            if (noAccess) { FailSubmit(session, _orders.NoStaffAccessText); return SubmitResult.None; }
            // A preorder keeps its own id, so the create writes onto it instead of minting a new
            // order.
            var orderId = t.Preorder?.OrderId ?? NewOrderId();
            var basePayload = CreatePayload(orderId, t);
            var fee = t.ServiceFeeRule;
            string? offlineRef;
            try
            {
                // An offline reference is issued only offline, and never for delivery tickets or
                // bills. An IOException from the issuer fails the submit before any create call.
                offlineRef = _s.OfflineRefs is not { } issuer || _s.IsOnline()
                    || t.IsDeliveryTicket || asBill
                    ? null : await issuer.NextAsync(); // bumps the counter once at create
            }
            catch (IOException ex) { FailSubmit(session, Texts.FlashActionFailed + ": " + (ex.InnerException?.Message ?? ex.Message)); return SubmitResult.None; }
            var payload = offlineRef is null ? basePayload : OfflineCreatePayload(basePayload, offlineRef);
            // Complete-no-payment paths stamp "completed" up-front on the create.
            if (completeNoPayment) payload = PosOrderLifecycle.CompletedCreate(payload);
            var result = await _orders.Actions.CreateOrderAsync(loc.S3Prefix, orderId, payload, loc.Id, ct);
            var deferred = result.Success && result.DeliveryStatus == "pending";
            // A deferred create takes the offline-sale path only for a plain ticket on a till with
            // an issuer. All other successes close as live creates.
            if (result.Success && (completeNoPayment || t.IsDeliveryTicket || asBill || !deferred || _s.OfflineRefs is null || offlineRef is null))
            {
                ExchangeForReceiptId.Value = null; // exchange goes stale on a fresh sale-order id
                SetOfflineSale(null); // live create — no offline identity needed
                CloseSubmitted(session);
                LaunchRefresh(RefreshAfterCreate);
                // The second value is true only for a complete-no-payment or bill create that is
                // still pending.
                return new SubmitResult(orderId, (completeNoPayment || asBill) && deferred);
            }
            if (result.Success)
            {
                // The table is labelled by its name, falling back to its id when the name is
                // blank.
                SetOfflineSale(new OfflineSaleContext(orderId, offlineRef!, loc.S3Prefix, loc.Id, t.Lines,
                    fee, t.Table is { } tbl ? (string.IsNullOrWhiteSpace(tbl.Name) ? tbl.Id : tbl.Name) : null, t.CheckDiscountAmount));
                ExchangeForReceiptId.Value = null; // exchange goes stale on a fresh sale-order id
                CloseSubmitted(session);
                return new SubmitResult(orderId, true);
            }
            if (SyncErrorText(result.Error) is { } detail) FailSubmit(session, Texts.FlashActionFailed + ": " + detail);
            else FailSubmit(session, Texts.FlashActionFailed);
            return SubmitResult.None;
        }

        /// <summary>Closes the take after its submit, unless a newer take superseded
        /// it during the write (which owns the controls now); the ticket form returns to the
        /// fresh-take state, ready for the next customer.</summary>
        private void CloseSubmitted(long session)
        {
            // A superseded take is left untouched, including its lines and notes.
            if (!SameTakingSession(session)) return;
            SetTaking(x => x with
            {
                Submitting = false, Lines = Array.Empty<TicketLine>(), OrderNotes = null,
                Guests = null, TabName = null, ManualDiscount = null, Coupon = null, GuestAllergy = null,
            });
            CloseTaking();
        }

        /// <summary>Clears the busy flag on a still-current take (surfacing the message inline);
        /// a newer take owns the controls already, so the message goes to a flash instead.</summary>
        private void FailSubmit(long session, string error)
        {
            if (SameTakingSession(session)) SetTaking(x => x with { Submitting = false, Error = error });
            else _orders.ShowFlash(error); // late failure: the controls are the newer take's, not this ticket's
        }

        /// <summary>Refreshes the orders after the given delay, in the background.</summary>
        private void LaunchRefresh(TimeSpan after)
        {
            Launch(async ct =>
            {
                await Delay(after, ct);
                await _orders.RefreshAsync();
            });
        }
    }
}
