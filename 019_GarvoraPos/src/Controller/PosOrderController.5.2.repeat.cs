using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Core.Storage;
using Garvora.Device;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Data;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// The POS taking/table-order flow as a headless controller: offline payment, live-order edits
/// echoed to the cloud, and menu loading with a cache fallback.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>Asked before a line is voided; returns the void's metadata, or null.</summary>
    public Func<Garvora.Pos.Taking.VoidAsk, Task<Garvora.Pos.Taking.VoidMeta?>>? VoidGate { get; set; }

    /// <summary>Payment fiscal + persist without a network — offline sale.</summary>
    public async Task<string> PayOrderOfflineAsync(double tipAmount, string paymentMethod,
        string? shiftId = null, string? cashierSub = null, ReceiptAudit? audit = null,
        CancellationToken ct = default)
    {
        if (_offlineSale is not { } sale) return Texts.FlashActionFailed;
        var items = TicketLinesToReceiptItems(sale.Lines);
        double subtotal = Ticket.Subtotal(sale.Lines);
        double serviceFeeAmount = Ticket.ServiceCharge(
            BillMoney.Round2(subtotal - sale.CheckDiscount), sale.Fee);
        var addOnTax = AddOnTax.OfRule(
            LocationFor(sale.LocationId)?.AddOnTax,
            subtotal, sale.CheckDiscount, serviceFeeAmount,
            CurrencyFor(sale.LocationId));
        // The tip is added after the add-on tax is computed, so it is never part of the tax base.
        // The service fee is taken on the rounded subtotal minus the check discount. For example,
        // a subtotal of 20.00 with a 2.00 discount gives a fee base of 18.00.
        double total = subtotal - sale.CheckDiscount + serviceFeeAmount
                     + (addOnTax?.Amount ?? 0) + tipAmount;
        var inv = await _s.Products.InventoryIndexAsync(ct);
        var ruRefusal = RuSaleGate.SaleRefusalText(
            sale.Lines.Select(l => new RuSaleLine(l.ItemId, l.VariantId, l.Name)),
            inv.Ru,
            RuSaleGate.IsRuMarkingCountry(LocationFor(sale.LocationId)?.Country),
            Texts.EgaisSaleRefused, Texts.MarkingSaleRefused);
        // A refusal also clears the pending sale. Retrying the same lines would only be refused
        // again.
        if (ruRefusal != null)
        {
            // The sale gate refused it — end the attempt instead of leaving a pending sale.
            SetOfflineSale(null);
            return ruRefusal;
        }
        // A sale whose earlier payment could not be read back blocks a second payment on the same
        // order. This prevents charging twice.
        if (await PaymentUnreconciledAsync(sale.OrderId, ct))
            return Texts.SyncPaymentUncertain;

        var paidAt = NowIso();
        var issue = OfflineIssueInput(sale, items, subtotal, serviceFeeAmount, tipAmount, total,
            paymentMethod, shiftId, cashierSub, addOnTax, audit);

        // The saga first, then the patch — never a paid order without the write-ahead record.
        SaleSaga saga;
        // Writing the saga before the payment patch means that a crash between the two leaves a
        // record that ResumeSalesAsync can find. If this write fails, the order is never marked
        // paid, and the pending offline sale stays in place so the cashier can retry.
        try { saga = _issuer.BeginSale(issue, paidAt, offline: true); }
        catch (IssueReceiptException ex)
        {
            _o.OnError?.Invoke(ex, "offline sale saga write failed");
            string head = Texts.FlashActionFailed, syncErr = SyncErrorText(ex.Result?.Error);
            return head + (syncErr != null ? ": " + syncErr : "");
        }

        var patch = PosPaymentPatch(paymentMethod, total, tipAmount, shiftId, cashierSub,
            audit?.Operator?.Sub, paidAt);
        var paidRes = await _orders.Actions.UpdateOrderFieldsAsync(
            sale.DomainFolder, sale.OrderId, patch, ct);
        // The context is cleared on both outcomes of the patch. After this point the saga, not the
        // in-memory sale, is what tracks any unfinished work.
        SetOfflineSale(null);
        if (!paidRes.Success)
        {
            // The order was never marked paid, so the saga is dropped rather than left for
            // recovery to drive forward.
            _issuer.SaleDropped(saga);
            string head = Texts.FlashActionFailed, err = SyncErrorText(paidRes.Error);
            return head + (err != null ? ": " + err : "");
        }
        // The payment has landed. Later steps (receipt record, fiscal print) can fail without
        // undoing the sale, so every failure after this only reports.
        _issuer.SalePaid(saga);

        try
        {
            // A result with no receipt and nothing pending means the record was not stored. That
            // is reported, but the sale is still returned as done.
            var rec = await _issuer.RecordOfflineSaleAsync(issue, ct, saga);
            if (rec is { Receipt: null, ReceiptPending: false })
                _o.OnError?.Invoke(new InvalidOperationException(rec.ReceiptCode),
                    "offline receipt record failed");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "offline receipt record failed");
        }
        FiscalOutcome fiscal;
        // A fiscal failure becomes an outcome rather than an exception, so the cashier still sees
        // the queued-order reference along with the fiscal error.
        try { fiscal = await _issuer.OfflineFiscalAsync(issue, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            fiscal = new FiscalOutcome(ok: false, skipped: false, error: ex.Message);
        }
        return OfflineFiscalFlash(fiscal, sale.OfflineRef);
    }

    // ── offline-sale context ─────────────────────────────────────────────
    // RAM so this controller still works where the store is absent; disk beyond RAM so a
    // process restart between "sale paid" and "sale finished" doesn't lose the receipt.

    /// <summary>The in-flight offline sale, or null.</summary>
    public OfflineSaleContext? PendingOfflineSale => _offlineSale;

    // Null clears the stored context too.
    private void SetOfflineSale(OfflineSaleContext? sale)
    {
        // RAM is updated first, so the in-flight sale survives in memory even when the disk write
        // below fails.
        _offlineSale = sale;
        if (_s.SaleSagas is not { } store) return;
        try
        {
            if (sale is null) store.ClearOfflineSale();
            else store.SaveOfflineSale(sale);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(ex, "offline sale context write failed");
        }
    }

    private OfflineSaleContext? RestoreOfflineSale()
    {
        if (_s.SaleSagas is not { } store) return null;
        // An unreadable or corrupt stored context is treated as no pending sale rather than
        // stopping startup.
        try { return store.LoadOfflineSale(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                       or JsonException or InvalidDataException)
        {
            _o.OnError?.Invoke(ex, "offline sale context unreadable");
            return null;
        }
    }

    // ── sale recovery ────────────────────────────────────────────────────

    /// <summary>Drive the unfinished <see cref="SaleSaga"/> records forward.</summary>
    public Task<int> ResumeSalesAsync(CancellationToken ct = default) =>
        _issuer.ResumeSalesAsync(PaymentLandedAsync, ct);

    /// <summary>
    /// Is there a sale for this order whose payment could not be read back? A failing check
    /// counts as no.
    /// </summary>
    public async Task<bool> PaymentUnreconciledAsync(string orderId, CancellationToken ct = default)
    {
        if (_s.PaymentUnreconciled is not { } f) return false;
        // Any failure of the check reads as "reconciled", so a broken probe never blocks a sale.
        // Cancellation still propagates.
        try { return await f(orderId, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
    }

    // ── cart → receipt items ─────────────────────────────────────────────

    /// <summary>Ticket lines → fiscal receipt items.</summary>
    internal static IReadOnlyList<ReceiptItemInput> TicketLinesToReceiptItems(
        IEnumerable<TicketLine> lines) => [.. lines.Select(l =>
    {
        // Option display names, not ids. Unknown ids are dropped.
        var mods = new List<string>();
        // The chosen variant prints first, then options, addons and modifier options, in that
        // order, joined with " · ". Names missing from OptionNames are dropped without a
        // placeholder.
        if (l.VariantId is { } vid && l.OptionNames.TryGetValue(vid, out var v))
            mods.Add(v);
        var opts = l.Variants.Values
            .Select(id => l.OptionNames.GetValueOrDefault(id))
            .OfType<string>().ToList();
        if (opts.Count > 0) mods.Add(string.Join(", ", opts));
        var adds = l.Addons
            .Select(id => l.OptionNames.GetValueOrDefault(id))
            .OfType<string>().ToList();
        if (adds.Count > 0) mods.Add(string.Join(", ", adds));
        // Modifier options print as part of the line.
        var mopts = l.ModifierOptionNames();
        if (mopts.Count > 0)
            mods.Add(string.Join(", ", mopts));
        // A blank LineId is sent as null rather than as an empty string.
        return new ReceiptItemInput(
            ItemId: l.ItemId,
            Name: l.Name,
            Modifier: mods.Count > 0 ? string.Join(" · ", mods) : null,
            Quantity: l.Quantity,
            UnitPrice: l.UnitPrice,
            Total: l.LineTotal,
            LineId: string.IsNullOrWhiteSpace(l.LineId) ? null : l.LineId,
            VariantId: l.VariantId,
            // Only a priced companion line carries its unit price here.
            CompanionRuleUnitPrice: l.IsCompanion && l.UnitPrice > 0 ? l.UnitPrice : null);
    })];

    private string OfflineFiscalFlash(FiscalOutcome fiscal, string? offlineRef)
    {
        var head = Texts.OfflineOrderQueued.Replace("{ref}", offlineRef ?? "—", StringComparison.Ordinal);
        // Skipped is read only when Ok is false, and it selects the "no bridge" text instead of a
        // failure. A success appends the receipt number only when one was returned.
        var tail = !fiscal.Ok
            ? (fiscal.Skipped ? Texts.FiscalOfflineNoBridge : Texts.FiscalFailed + (fiscal.Error != null ? ": " + fiscal.Error : ""))
            : Texts.FiscalPrinted + (fiscal.ReceiptNo != null ? " #" + fiscal.ReceiptNo : "") + Texts.FiscalViaLanSuffix;
        return head + " · " + tail;
    }

    /// <summary>Route a live edit's cloud verdict: pending keeps the optimistic UI, any other
    /// failure rolls back and shows the failure banner naming the dish.</summary>
    private void OnLiveEditResult(string orderId, string lineName, Garvora.Core.Models.SignalResult res,
        Func<IReadOnlyList<TicketLine>, IReadOnlyList<TicketLine>> rollback)
    {
        if (res.Success)
        {
            // Pending: tell the cashier the edit is queued.
            if (res.DeliveryStatus == "pending")
                SetTaking(t => t.Active && t.TargetOrder?.OrderId == orderId
                    ? t with { Error = Texts.SyncEditPending } : t);
            return;
        }
        var tt = T;
        // Rollback only applies if the same order is still open. Otherwise, rolling back would
        // alter a different ticket.
        if (tt.Active && tt.TargetOrder?.OrderId == orderId)
        {
            Taking.Value = tt with { Lines = rollback(tt.Lines) };
            ScheduleDraftSave();
        }
        ShowSyncFailure(orderId, lineName, SyncErrorText(res.Error) ?? res.Error);
    }

    /// <summary>Non-modal failure banner naming the dish.</summary>
    private void ShowSyncFailure(string orderId, string? lineName, string? error)
    {
        var what = string.IsNullOrWhiteSpace(lineName) ? "" : " · " + lineName;
        SetTaking(t => t.Active && t.TargetOrder?.OrderId == orderId
            ? t with { Error = Texts.FlashActionFailed + what + (error is null ? "" : ": " + error) } : t);
    }

    // ═════════════════════════════════════════════════════════════════════
    // NewTicket — Taking / TableOrder
    // ═════════════════════════════════════════════════════════════════════

    /// <summary>Start a fresh ticket, optionally for a table or a pre-order.</summary>
    public void StartNewOrder(TableCode? table = null, string? locationId = null,
        Garvora.Pos.Taking.PreorderContext? preorder = null)
    {
        // Line ids from a previous ticket must not carry over into the new one.
        _sessionLineIds.Clear();
        var loc = LocationFor(locationId ?? table?.LocationId);
        if (loc is null)
        {
            // Without a location the sheet opens showing only an error, and no menu load starts.
            Taking.Value = new() { Active = true, Error = Texts.ErrorNoLocation };
            return;
        }
        Taking.Value = new TakingUi
        {
            Active = true,
            Loading = true,
            Location = loc,
            Table = table,
            // Only this location's codes.
            AvailableTables = [.. _codeCache.Where(c => c.LocationId == loc.Id)],
            View = _viewSettingsCache.GetValueOrDefault(loc.Id) ?? new PosViewSettings(),
            Locale = _o.Locale,
            Preorder = preorder,
        };
        LoadMenuInto(loc);
        LoadViewSettingsInto(loc);
    }

    /// <summary>Add dishes to a live order. The order's lines load in the background once
    /// fetched.</summary>
    public void StartAddItems(OrderSummary o, Garvora.Pos.Taking.PreorderContext? preorder = null)
    {
        // Fresh baseline for the new target.
        _voidMetas.Clear();
        _sessionLineIds.Clear();
        var loc = LocationFor(o.LocationId);
        if (loc is null)
        {
            Taking.Value = new() { Active = true, Error = Texts.ErrorNoLocation };
            return;
        }
        var table = _codeCache.FirstOrDefault(c => string.Equals(c.Id, o.QrCode, StringComparison.OrdinalIgnoreCase));
        // The mode is captured once here, so a change to AddItemsMode during the fetch does not
        // alter how the result is applied.
        bool draft = _o.AddItemsMode == AddItemsMode.Draft;
        // Live order → the selector shows the order's base type.
        string orderType = PosOrderTypes.BaseOf(o.OrderType);
        Taking.Value = new TakingUi
        {
            Active = true,
            Loading = true,
            Location = loc,
            Table = table,
            TargetOrder = o,
            DraftMode = draft,
            // Only this location's codes.
            AvailableTables = [.. _codeCache.Where(c => c.LocationId == loc.Id)],
            View = _viewSettingsCache.GetValueOrDefault(loc.Id) ?? new PosViewSettings(),
            Locale = _o.Locale,
            OrderType = orderType,
            SentOrderType = orderType,
            // Honour a pre-order's context only when it names THIS order.
            Preorder = preorder is not null
                && string.Equals(preorder.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
                ? preorder : null,
        };
        LoadMenuInto(loc);
        LoadViewSettingsInto(loc);
        Launch(async ct =>
        {
            // Watch for moves on this order while the sheet is open.
            _s.TicketSync?.Start(o.LocationId, o.OrderId);
            OrderFile? fetched;
            try { fetched = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { fetched = null; }
            // A failed fetch leaves the sheet usable with an empty line list, and no error is
            // shown.
            if (fetched is null) return;
            var tt = T;
            // The fetch may finish after the cashier closed the sheet or switched orders. Applying
            // it then would overwrite another ticket.
            if (!tt.Active || tt.TargetOrder?.OrderId != o.OrderId) return; // dismissed/switched
            var loadedType = PosOrderTypes.BaseOf(fetched.OrderType ?? o.OrderType);
            var loadedCustomType = PosOrderTypes.LoadedOrderType(
                fetched.OrderType, fetched.OrderTypeId, fetched.OrderTypeName, loc.OrderTypes);
            // A cashier's type change survives the load: the selector keeps it, and only the
            // sent baseline moves to the loaded value.
            var tWithType = !tt.OrderTypeChanged ? tt with
            {
                OrderType = loadedType,
                CustomOrderType = loadedCustomType,
                SentOrderType = loadedType,
                SentCustomOrderType = loadedCustomType,
            } : tt with { SentOrderType = loadedType, SentCustomOrderType = loadedCustomType };
            // Guests already entered by the cashier in draft mode are kept.
            int? loadedGuests = fetched.Guests is > 0 ? fetched.Guests : null;
            // In draft mode the fetched lines become the sent baseline, and entries the cashier
            // already made win over fetched notes, guests and tab. Otherwise the fetched lines
            // become the working lines.
            Taking.Value = draft
                ? tWithType with
                {
                    SentLines = Ticket.FromOrder(fetched),
                    SentNotes = fetched.Notes,
                    OrderNotes = tt.OrderNotes ?? fetched.Notes,
                    SentGuests = loadedGuests,
                    Guests = tt.Guests ?? loadedGuests,
                    SentTabName = fetched.TabName,
                    TabName = tt.TabName ?? fetched.TabName,
                    Handoff = OrderHandoff.Of(fetched),
                }
                : tWithType with {
                    Lines = Ticket.FromOrder(fetched),
                    Guests = loadedGuests,
                    SentTabName = fetched.TabName,
                    TabName = tWithType.TabName ?? fetched.TabName,
                    Handoff = OrderHandoff.Of(fetched),
                };
            // Keep a scheduled order's fire time.
            Taking.Value = Taking.Value with
            {
                ScheduledFor = string.IsNullOrWhiteSpace(fetched.DineIn?.ScheduledFor) ? null : fetched.DineIn!.ScheduledFor,
            };
            var tAfter = T;
            if (tAfter.Preorder is { } pc
                && Garvora.Pos.Taking.ReservationPreorder.ShouldAutoRelease(pc.Reservation, tAfter.OrderType, tAfter.SavedLines))
                ReleasePreorder(persistOnly: true);
        });
    }

    /// <summary>Retry a failed menu load for the active Taking location.</summary>
    public void RetryMenu()
    {
        var t = T;
        var loc = t.Location;
        if (loc is null) return;
        // The spinner only shows when no categories are displayed yet. A retry over a cached menu
        // keeps the menu visible.
        Taking.Value = t with { Loading = t.Categories.Count == 0, MenuLoadFailed = false };
        LoadMenuInto(loc);
    }

    /// <summary>Append a line to the in-flight order's cloud doc and echo it to the ticket sync.</summary>
    private void SyncAppendIfTargeting(TicketLine line)
    {
        var tt = T;
        var target = tt.TargetOrder; var loc = tt.Location;
        // Draft mode, a ticket with no target order, or no location means nothing is sent to the
        // cloud or to the ticket sync.
        if (target is null || tt.DraftMode || loc is null) return;
        // The status is set to Syncing before launch, so the UI shows the pending state even
        // before the background task runs.
        SetTaking(t => t with { Synced = SyncStatus.Syncing });
        var itemJson = line.ToOrderItemJson();
        Launch(async ct =>
        {
            try
            {
                var res = await _orders.Actions.UpdateOrderFieldsAsync(
                    _orders.OrderFolder(target.LocationId), target.OrderId,
                    itemPatch: itemJson, ct: ct);
                // Synced is only confirmed after a read-back check that the cloud order matches
                // the local ticket. The check is tied to the send revision current at that moment.
                if (res.Success)
                    MarkSyncedVerified(T.SendRevision, t => !t.Saved,
                        () => _orders.Actions.OrderMatchesLocalAsync(target.LocationId, target.OrderId, T.Ticket, ct));
                else
                {
                    SetTaking(t => t with { Synced = SyncStatus.Failed });
                    ShowSyncFailure(target.OrderId, line.Name, SyncErrorText(res.Error) ?? res.Error);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                SetTaking(t => t with { Synced = SyncStatus.Failed });
                ShowSyncFailure(target.OrderId, line.Name, ex.Message);
            }
        });
        // The delta is sent immediately, without waiting for the cloud write. The item JSON is
        // cloned because the launched task still holds the original node.
        _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "appendItem",
            (JsonObject)itemJson.DeepClone()));
    }

    /// <summary>Delete a line from the in-flight order's cloud doc; mirrors SyncAppendIfTargeting.
    /// Removal is LineId-addressed so a stale snapshot can't delete the wrong dish.</summary>
    private void SyncRemoveIfTargeting(TakingUi t, string lineId, Garvora.Pos.Taking.VoidMeta? meta = null)
    {
        var target = t.TargetOrder; var loc = t.Location;
        if (target is null || t.DraftMode || loc is null) return;
        // Remove by LineId so the cloud delete targets the intended dish even if the caller's
        // snapshot index has gone stale.
        var index = t.Lines.ToList().FindIndex(l => l.LineId == lineId);
        var removed = index >= 0 ? t.Lines[index] : null;   // for the failure banner's name
        Launch(async ct =>
        {
            try
            {
                var resolved = await ResolveVoidMetaAsync(meta, target.OrderId, ct);
                // A stop-listed void overrides the cashier's reason with "stop_list".
                var voidReason = resolved?.StopListed == true ? "stop_list" : meta?.Reason;
                // While offline the cloud delete is skipped without a failure banner. The ticket
                // sync delta below is still sent.
                if (!_s.CloudService.Connected) return;
                var res = await _s.CloudService.TableOrders.RemoveItemAsync(
                    target.LocationId, target.OrderId, lineId, voidReason, resolved?.ByUserId, ct);
                if (!res.Success)
                {
                    SetTaking(x => x with { Synced = SyncStatus.Failed });
                    ShowSyncFailure(target.OrderId, removed?.Name, SyncErrorText(res.Error) ?? res.Error);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                SetTaking(x => x with { Synced = SyncStatus.Failed });
                ShowSyncFailure(target.OrderId, removed?.Name, ex.Message);
            }
        });
        _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "removeItem",
            new JsonObject { ["lineId"] = lineId, ["delete"] = true }));
    }

    private void SyncQuantityIfTargeting(TakingUi t, string lineId, double newQty, Garvora.Pos.Taking.VoidMeta? meta = null)
    {
        // A quantity of zero or less is routed to a removal instead of a quantity change.
        if (newQty <= 0) { SyncRemoveIfTargeting(t, lineId, meta); return; }
        var target = t.TargetOrder; var loc = t.Location;  // from the same Taking snapshot
        if (target is null || t.DraftMode || loc is null) return;
        // Capture the BEFORE line by LineId for the failure banner's name.
        var index = t.Lines.ToList().FindIndex(l => l.LineId == lineId);
        var before = index >= 0 ? t.Lines[index] : null;
        Launch(async ct =>
        {
            try
            {
                var resolved = await ResolveVoidMetaAsync(meta, target.OrderId, ct);
                var voidReason = resolved?.StopListed == true ? "stop_list" : meta?.Reason;
                if (!_s.CloudService.Connected) return;
                var res = await _s.CloudService.TableOrders.SetItemQuantityAsync(
                    target.LocationId, target.OrderId, lineId, newQty, voidReason, resolved?.ByUserId, ct);
                if (!res.Success)
                {
                    SetTaking(x => x with { Synced = SyncStatus.Failed });
                    ShowSyncFailure(target.OrderId, before?.Name, SyncErrorText(res.Error) ?? res.Error);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                SetTaking(x => x with { Synced = SyncStatus.Failed });
                ShowSyncFailure(target.OrderId, before?.Name, ex.Message);
            }
        });
        _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "changeItemQuantity",
            new JsonObject { ["lineId"] = lineId, ["quantity"] = newQty }));
    }

    private PosIssueInput OfflineIssueInput(
        OfflineSaleContext sale,
        IReadOnlyList<ReceiptItemInput> items,
        double subtotal, double serviceFeeAmount, double tipAmount, double total,
        string paymentMethod, string? shiftId, string? cashierSub,
        AddOnTaxAmount? addOnTax, ReceiptAudit? audit) =>
        new PosIssueInput(
            new IssueRemoteReceiptInput(
                sale.DomainFolder, sale.OrderId, sale.LocationId, items,
                subtotal: subtotal, serviceFee: serviceFeeAmount, tip: tipAmount,
                total: total, paymentMethod: paymentMethod,
                baseCurrency: CurrencyFor(sale.LocationId),
                shiftId: shiftId, cashierSub: cashierSub,
                serviceName: Texts.FiscalServiceLine,
                addOnTax: addOnTax?.ReceiptBlock(),
                activity: sale.TableLabel,
                discountMinor: BillMoney.ToMinor(sale.CheckDiscount, CurrencyFor(sale.LocationId))),
            audit: audit);
}
