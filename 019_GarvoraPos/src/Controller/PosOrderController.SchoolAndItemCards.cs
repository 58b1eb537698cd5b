using System.Text.Json.Nodes;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.School;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Caches the scan index by reference identity of the catalog instance, so a new catalog object
    /// always rebuilds it even when its content is equal. The lock keeps the source and index
    /// fields paired, so a reader never gets an index built from another catalog.
    /// </summary>
    private Garvora.Pos.Scan.InventoryIndex ScanIndexOf(Garvora.Pos.Scan.InventoryIndex catalog)
    {
        using (_boundLock.EnterScope())
        {
            if (ReferenceEquals(catalog, _scanSource) && _scanIndex is not null) return _scanIndex;
            var built = ToScanIndex(catalog).WithBoundCodes(_boundCodes);
            _scanSource = catalog;
            _scanIndex = built;
            return built;
        }
    }


    internal static Garvora.Pos.Scan.InventoryIndex ToScanIndex(Garvora.Pos.Scan.InventoryIndex catalog)
    {
        // Ordinal keys, so item ids that differ only in case stay separate entries.
        var products = new Dictionary<string, Garvora.Pos.Scan.ScanProduct>(StringComparer.Ordinal);
        foreach (var (key, p) in catalog.ByItemId)
            products[key] = new Garvora.Pos.Scan.ScanProduct(
                p.Id, p.Kind, p.Barcodes, p.Barcode, p.Plu, p.SoldByWeight, p.RequiresMarking, p.IsAlcohol,
                p.AlcoholCategory, p.MarkingRequired, p.MarkingKind, p.Archived, p.MenuItemId,
                p.VariantId, p.Name, p.Price, p.PriceOverride);
        // A barcode stored on a SKU, or changed in the editor, is a second
        // local candidate for an otherwise normally matrix-owned item. The
        // wsk/mojsklad shape represents exactly that identity; its kind is the
        // already resolved/overridden kind, never a card recomputation. When
        // the item's generic ByBarcode row is absent, its lowest-pure-weight SKU
        // supplies the same price admission that the item index would.
        var codeMap = new Dictionary<string, Garvora.Pos.Scan.ScanIndexRef>(StringComparer.Ordinal);
        foreach (var (barcode, p) in catalog.ByBarcode)
        {
            // Only a barcode row that is the very same instance as its item's row is used as it
            // is. Any other row, such as a SKU's own barcode, goes through SkuAdmissionView first.
            var item = catalog.ByItemId.TryGetValue(p.Id, out var current) && ReferenceEquals(current, p) ? p : Garvora.Pos.Scan.InventoryIndex.SkuAdmissionView(p);
            // MenuItemId wins when present. Otherwise the product id is the scan reference.
            codeMap[barcode] = new Garvora.Pos.Scan.ScanIndexRef(item.MenuItemId ?? item.Id, item.VariantId);
        }
        var file = new Garvora.Pos.Scan.ScanProductsFile { Products = products };
        // With no barcodes at all, no codes file is passed rather than an empty one.
        return Garvora.Pos.Scan.InventoryIndex.Build(file, codeMap.Count == 0 ? null
            : new Garvora.Pos.Scan.ScanIndexFile { Codes = codeMap });
    }

    /// <summary>
    /// Loads the fiscal-caps truth for <paramref name="locationId"/>
    /// (<see cref="PosReceiptIssuer.SchoolCapsAsync"/>).
    /// </summary>
    public Task<SchoolFiscalCaps?> SchoolFiscalCapsAsync(string locationId, CancellationToken ct = default)
        => _issuer.SchoolCapsAsync(locationId, ct);

    /// <summary>
    /// Wires the school execution seam over this controller's own external
    /// capabilities: <see cref="SchoolRunDeps.Fiscal"/> is the shared fiscal
    /// channel, <see cref="SchoolRunDeps.Record"/> the school-receipt write,
    /// <see cref="SchoolRunDeps.Refund"/> the receipt refund path,
    /// <see cref="SchoolRunDeps.LoadReceipts"/> the shared history load.
    /// <paramref name="onShift"/> receives every shift this execution's
    /// movements returned.
    /// </summary>
    public SchoolRunDeps SchoolRunDeps(PosSchoolClient school, string locationId, string shiftId,
        string accountId, SchoolFiscalCaps? caps, Action<CashShiftRecord>? onShift = null)
    {
        // The currency is resolved once, when the deps are built.
        var currency = CurrencyFor(locationId);
        return new SchoolRunDeps
        {
            LocationId = locationId,
            ShiftId = shiftId,
            Currency = currency,
            Caps = caps,
            FiscalUnavailable = !_issuer.HasFiscalChannel,
            Post = (body, ct) =>
            {
                // The write gate is checked on every call of the delegate, not when the deps are
                // built.
                PosWriteGate.Current.Ensure(PosWritePoint.StoredValue, "SchoolRunDeps");
                return school.PaymentAsync(locationId, accountId, body, ct);
            },
            Fiscal = (body, ct) => _issuer.SendFiscalBodyAsync(locationId, body, ct: ct),
            Record = async (body, ct) => (await _issuer.RecordBodyAsync(body, (string)body["orderId"]!, true, ct)).Receipt
                ?? throw new InvalidOperationException("school receipt not recorded"),
            Refund = (input, opId, ct) =>
            {
                PosWriteGate.Current.Ensure(PosWritePoint.Refund, "SchoolRunDeps");
                return _receipts.RefundReceiptAsync(input, ct, opId);
            },
            LoadReceipts = ct => _receipts.LoadReceiptsAsync(locationId, ct),
            Movement = async (type, major, reason, opId, category, ct) =>
            {
                // With no category, the plain movement path is used. With a category, the body is
                // posted directly, and that post also remembers the shift. Either way every
                // returned shift reaches onShift.
                var shift = category is null
                    ? await AddShiftMovementAsync(locationId, shiftId, type, major, reason, opId, ct).ConfigureAwait(false)
                    : await SchoolShiftPostAsync(locationId,
                        WithCategory(CashShiftClient.MovementBody(
                            locationId, shiftId, type, major, reason, opId), category), ct).ConfigureAwait(false);
                onShift?.Invoke(shift);
            },
            ShiftCardRefund = async (opId, amount, receiptId, number, ct) =>
            {
                var body = new JsonObject
                {
                    ["action"] = "refund",
                    ["locationId"] = locationId,
                    ["shiftId"] = shiftId,
                    ["opId"] = opId,
                    ["method"] = "card",
                    ["amount"] = amount,
                };
                // The receipt id is sent only when non-empty, and the number is formatted in
                // invariant culture so the backend always sees plain digits.
                if (!string.IsNullOrEmpty(receiptId)) body["receiptId"] = receiptId;
                if (number is { } n) body["number"] = n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                var shiftDoc = await SchoolShiftPostAsync(locationId, body, ct).ConfigureAwait(false);
                onShift?.Invoke(shiftDoc);
            },
        };
    }

    private static JsonObject WithCategory(JsonObject body, string category)
    {
        body["category"] = category;
        return body;
    }

    /// <summary>
    /// Posts the body to the cash shift and remembers the shift the backend
    /// answers.
    /// </summary>
    private async Task<CashShiftRecord> SchoolShiftPostAsync(
        string locationId, JsonObject body, CancellationToken ct)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.CashMovement, "SchoolShiftPostAsync");
        var response = await _s.Post("/cash-shift", body, ct).ConfigureAwait(false);
        // A response without a parsable shift throws, so no movement is reported without a shift
        // document.
        var shift = CashShiftClient.ParseShiftResponse(response.ToJsonString())
            ?? throw new InvalidOperationException("no shift in /cash-shift response");
        // The shift is remembered before it is returned, so callers see state that is already
        // stored.
        await RememberShiftAsync(locationId, shift, ct).ConfigureAwait(false);
        return shift;
    }

    /// <summary>
    /// The backend-execution wrapper: delegates straight to
    /// <see cref="PosSchoolRun.PayAsync"/> over <see cref="SchoolRunDeps"/>.
    /// </summary>
    public Task<SchoolPayOutcome> SchoolPayAsync(SchoolRunDeps deps, SchoolPosDraft draft,
        string opId, string lineName, ReceiptAudit audit,
        JsonObject? terminal = null, CancellationToken ct = default)
    {
        // In design mode the payment is refused with a failed outcome marked design_mode and
        // nothing is executed.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Payment, "SchoolPayAsync"))
            return Task.FromResult(new SchoolPayOutcome(false, "design_mode", false, null, null, false));
        return PosSchoolRun.PayAsync(deps, draft, opId, lineName, _receipts, audit, terminal, ct);
    }

    /// <summary>
    /// The refund counterpart: delegates straight to
    /// <see cref="PosSchoolRun.RefundAsync"/> over <see cref="SchoolRunDeps"/>.
    /// </summary>
    public Task<SchoolRefundOutcome> SchoolRefundAsync(SchoolRunDeps deps, SchoolPosRefundDraft draft,
        string opId, string lineName, string reason, ReceiptAudit audit, CancellationToken ct = default)
    {
        // The same design_mode refusal as for payments, with no refund run.
        if (PosWriteGate.Current.Refuses(PosWritePoint.Refund, "SchoolRefundAsync"))
            return Task.FromResult(new SchoolRefundOutcome(false, "design_mode", null, false, null, false, null, false, false));
        return PosSchoolRun.RefundAsync(deps, draft, opId, lineName, reason, audit, ct);
    }

    /// <summary>Optional hook the host installs to intercept scans.</summary>
    public Func<string, Garvora.Pos.Scan.ScanFeedback?>? ScanIntercept { get; set; }

    /// <summary>Synchronous read of the cached item card.</summary>
    public JsonObject? PeekItemCard(string itemId)
    {
        // The dictionary itself is the lock object for all item-card cache and loading-set access.
        lock (_itemCards)
            return _itemCards.TryGetValue(itemId, out var c) ? c.Card : null;
    }

    /// <summary>
    /// The catalog item card, cached; null when there is no data reader or
    /// the card isn't stored.
    /// </summary>
    public async Task<JsonObject?> ItemCardAsync(string itemId, CancellationToken ct = default)
    {
        string? raw = null;
        lock (_itemCards)
        {
            // A cached card is returned whatever its age. Only a miss (null card) expires after
            // ItemCardMissTtl and triggers a new read.
            if (_itemCards.TryGetValue(itemId, out var hit)
                // A verified miss does not become a live absence forever: the
                // same bounded window as the positive cache, so an item card
                // the host stores later (SKU setup, Media download) is found
                // again without restarting the register.
                && (hit.Card is not null || DateTime.UtcNow - hit.At < ItemCardMissTtl))
                return hit.Card;
        }
        var read = _s.DataText;
        // A missing reader or a blank id returns null without caching anything, so the next call
        // tries again.
        if (read is null || string.IsNullOrWhiteSpace(itemId)) return null;
        JsonObject? card = null;
        try
        {
            var org = await _s.OwnerId(ct);
            if (!string.IsNullOrWhiteSpace(org))
            {
                raw = await read(PosSkuPick.CardKey(org, itemId), ct);
                if (raw is { Length: > 0 })
                    card = JsonNode.Parse(raw) as JsonObject;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _o.OnError?.Invoke(e, "item card read failed");
        }
        // A read failure or an empty owner id is cached as a miss, so it is retried only after the
        // TTL. Cancellation skips this and caches nothing.
        RememberItemCard(itemId, card);
        return card;
    }

    /// <summary>
    /// Stores a card answer (or a miss) in the cache and bumps
    /// <see cref="ItemCardsRev"/> when a tracked or SKU card arrives where
    /// there was none.
    /// </summary>
    public void RememberItemCard(string itemId, JsonObject? card)
    {
        bool wasEmpty;
        lock (_itemCards)
        {
            // True only when a real card replaces nothing or a cached miss. A card replacing a
            // card does not bump the rev.
            wasEmpty = card is not null && (!_itemCards.TryGetValue(itemId, out var old) || old.Card is null);
            _itemCards[itemId] = (card, DateTime.UtcNow);
        }
        // A card the host stored LATER (SKU setup, link, Media refresh) must
        // wake waiters: the "no card = enterable" miss is short-TTL, so
        // without the rev a decided SKU-less line stays locked until restart
        // when the host adds SKUs afterwards. Only the empty→real edge.
        if (wasEmpty && (Garvora.Pos.Taking.PosSerial.TrackingOf(card) is not null || PosSkuPick.HasMatrix(PosSkuPick.FromCard(card))))
            ItemCardsRev.Update(n => n + 1);
    }

    /// <summary>True when any screen zone shows the SKU pick or the serial
    /// capture widget.</summary>
    public bool SkuSerialEnabled
    {
        get
        {
            var screen = T.View.Screen;
            foreach (var zone in PosScreenCommands.Zones)
            {
                var order = screen.Order(zone);
                if (Enumerable.Contains(order, "skuPick") || Enumerable.Contains(order, "serialCapture"))
                    return true;
            }
            return false;
        }
    }

    /// <summary>Loads, in the background, the item cards that are not cached
    /// yet or whose miss has expired.</summary>
    public void EnsureItemCards(IEnumerable<string> itemIds)
    {
        // Cards are only preloaded while a zone shows the SKU pick or the serial capture.
        if (!SkuSerialEnabled) return;
        foreach (var id in itemIds.Distinct(StringComparer.Ordinal))
        {
            lock (_itemCards)
            {
                if (_itemCards.TryGetValue(id, out var hit)
                    && (hit.Card is not null || DateTime.UtcNow - hit.At < ItemCardMissTtl))
                    continue; // verified miss recomputes after the TTL
                // This set keeps concurrent calls from launching a second load for the same id.
                // The finally below clears it even when the load throws, so a later call can
                // retry.
                if (!_itemCardsLoading.Add(id)) continue;
            }
            Launch(async ct =>
            {
                try { await ItemCardAsync(id, ct); }
                finally { lock (_itemCards) _itemCardsLoading.Remove(id); }
            });
        }
    }
    public bool HasSkuMatrix(string itemId)
    {
        // With no index yet, a background load is started, and this call answers from the cached
        // card alone. The rev bump after loading makes waiters ask again.
        if (_skuIndex is null)
            Launch(async ct =>
            {
                try { _skuIndex = await _s.Products.InventoryIndexAsync(ct); ItemCardsRev.Update(n => n + 1); }
                catch (Exception e) when (e is not OperationCanceledException) { _o.OnError?.Invoke(e, "sku index failed"); }
            });
        IReadOnlyList<Garvora.Pos.Scan.ScanProduct>? skus = null;
        // An item with an empty SKU list does not count as having a matrix here.
        if ((_skuIndex?.SkusByItem.TryGetValue(itemId, out skus) ?? false) && skus!.Count > 0)
            return true;
        return PosSkuPick.HasMatrix(PosSkuPick.FromCard(PeekItemCard(itemId)));
    }

    /// <summary>True when the SKU of the line may be changed: the ticket is
    /// editable and the line is not locked.</summary>
    public bool SkuLineEditable(TicketLine? line)
    {
        var t = T;
        // A paid, pending or closed ticket blocks the swap just like mid-submit.
        if (line is null || t.Submitting || SerialTicketLocked(t)) return false; // paid/completed ticket freezes swap too
        // A line tied to an EGAIS bottle or carrying a mark counts as locked for SKU editing.
        return PosSkuPick.LineEditable(line, line.KitchenLocked,
            IsEgaisBottleLine(line.LineId) || LineMarkOf(line.LineId) is not null);
    }

    /// <summary>Swaps the SKU of a ticket line: locally on a draft ticket,
    /// through the live ticket rewrite otherwise. On a RU marking market a
    /// SKU that needs an EGAIS fixation or a marking scan is refused.</summary>
    public async Task<LineEditResult> ChangeLineSkuAsync(string lineId, PosSkuChoice choice, CancellationToken ct = default)
    {
        var t = T;
        if (t.Submitting || t.Location == null) return new LineEditResult(LineEditOutcome.Nothing, null, null);
        var line = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null) return new LineEditResult(LineEditOutcome.Gone, null, null);
        if (!SkuLineEditable(line))
            return new LineEditResult(LineEditOutcome.Refused, PosSkuPickTexts.ForLocale(_o.Locale).LineNotEditable, null);
        // Picking the line's current variant succeeds without touching the ticket.
        if (line.VariantId == choice.VariantId) return new LineEditResult(LineEditOutcome.Done, null, null);
        // The EGAIS and marking checks need the SKU index. While it is not loaded yet, these
        // refusals are not applied.
        if (RuSaleGate.IsRuMarkingCountry(t.Location.Country) && _skuIndex is { } index)
        {
            var flags = index.Ru.SkuRuFlags(line.ItemId, choice.VariantId);
            if (flags.RequiresEgaisFixation)
                return new LineEditResult(LineEditOutcome.Refused,
                    EgaisTapTemplate(t.Location.Country).Replace("{name}", line.Name, StringComparison.Ordinal), null);
            if (flags.RequiresCzMark)
                return new LineEditResult(LineEditOutcome.Refused,
                    MarkScanRequiredTemplate.Replace("{name}", line.Name, StringComparison.Ordinal), null);
        }
        // A ticket with no backend order, or one in draft mode, is edited locally and saved as a
        // draft. Otherwise the live ticket is rewritten.
        if (t.TargetOrder is null || t.DraftMode)
        {
            SetTaking(x => x with { Lines = PosSkuPick.ChangeLineSku(x.Lines, lineId, choice.VariantId, choice.Label, choice.Price) });
            ScheduleDraftSave();
            return new LineEditResult(LineEditOutcome.Done, null, null);
        }
        // Per-unit extras on top of the item price are carried into the rewritten line. For
        // example, UnitPrice 150 and ItemPrice 120 give extras 30 added to the new SKU price.
        var extras = line.UnitPrice - line.ItemPrice;
        return await RewriteLiveLineAsync(t,
            canon => PosSkuPick.RewriteCanonSku(canon, lineId, choice.VariantId, choice.Price, extras),
            x => PosSkuPick.ChangeLineSku(x, lineId, choice.VariantId, choice.Label, choice.Price), ct);
    }

    /// <summary>Serial state for the product-page field, synchronous.</summary>
    public SerialTracking? SerialTrackingOf(string itemId) => Garvora.Pos.Taking.PosSerial.TrackingOf(PeekItemCard(itemId));

    /// <summary>True while the serial panel is locked: mid-submit or on a
    /// paid or closed ticket.</summary>
    private static bool SerialTicketLocked(TakingUi t)
    {
        if (t.Submitting) return true;
        var o = t.TargetOrder;
        if (o is null) return false;
        // The payment status is trimmed and lower-cased, so case and spacing differences still
        // lock the ticket.
        var payment = o.PaymentStatus?.Trim().ToLowerInvariant();
        return payment is "partial" or "paid" or "pending" || PosOrderLifecycle.IsClosed(o.Status);
    }

    /// <summary>True when the serial field may be edited: the inverse of
    /// <see cref="SerialTicketLocked" />.</summary>
    public bool SerialCanEdit
    {
        get
        {
            var t = T;
            if (t.Submitting) return false;
            var o = t.TargetOrder;
            if (o is null) return true;
            var payment = o.PaymentStatus?.Trim().ToLowerInvariant();
            // Mirrors SerialTicketLocked. Both must use the same payment states and closed check,
            // or the field and the panel disagree.
            return payment is not ("partial" or "paid" or "pending") && !PosOrderLifecycle.IsClosed(o.Status);
        }
    }

    /// <summary>The ticket line the serial field targets, given the selected
    /// line.</summary>
    public string? SerialTargetLine(string? selectedLineId)
        => Garvora.Pos.Taking.PosSerial.TargetLine(T.Lines, selectedLineId, l => SerialTrackingOf(l.ItemId));

    /// <summary>The message when the serial is already on another line of
    /// this ticket; null otherwise.</summary>
    public string? SerialTakenInTicket(string lineId, string serial)
        => Garvora.Pos.Taking.PosSerial.TakenInTicket(T.Lines, lineId, serial, null);

    /// <summary>Finds a sale of the serial that was not returned, over the
    /// location's receipts; null offline, on timeout or on failure.</summary>
    public async Task<SerialSale?> SerialSoldNotReturnedAsync(string serial, CancellationToken ct = default)
    {
        // Bound the receipt load with a fast timeout so call sites can await
        // it, decline gracefully, and never stall the ticket.
        var t = T;
        if (_s.IsOnline() && t.Location is { } loc)
        {
            try
            {
                var load = LoadReceiptsAsync(loc.Id, ct);
                // Races the receipt load against a 4 second delay. On timeout this returns null
                // while the load keeps running unobserved. A cancelled delay also wins the race
                // and returns null instead of throwing.
                if (await Task.WhenAny(load, Task.Delay(TimeSpan.FromSeconds(4), ct))
                    == load)
                {
                    var fetched = await load;
                    // The remaining-qty rule keeps a returned or re-sold
                    // serial's answer honest.
                    var shaped = SerialReceipts(fetched);
                    // Remaining quantities per line decide whether a sold serial still counts as
                    // out of the store.
                    return Garvora.Pos.Taking.PosSerial.SoldNotReturned(shaped, serial, s => Garvora.Pos.Taking.PosSerial.RemainingByLine(s, shaped));
                }
                return null;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _o.OnError?.Invoke(e, "serial sold check failed");
                return null;
            }
        }
        return null;
    }

    public static IReadOnlyList<Garvora.Pos.Taking.SerialReceipt> SerialReceipts(IEnumerable<Receipt> receipts)
    {
        var list = new List<Garvora.Pos.Taking.SerialReceipt>();
        // A refund's lines point at the sale's lines through RefIdx.
        list.AddRange(receipts.Select(r => new Garvora.Pos.Taking.SerialReceipt(
            r.Id, r.Type, r.Number, r.IssuedAt,
            [.. r.Items.Select(p => new Garvora.Pos.Taking.SerialReceiptItem(p.Idx, p.Name, p.Qty, p.SerialNumber, p.SerialKind, p.WarrantyUntil))],
            r.OriginalReceiptId,
            r.Items.Where(p => p.RefIdx is not null).ToDictionary(p => p.Idx, p => p.RefIdx!.Value))));
        return list;
    }

    /// <summary>Installs the serial-tracking lookup for receipts and
    /// re-checks serials on ticket and card changes; once.</summary>
    public void AttachSerialHost()
    {
        // The hook and both subscriptions are installed once, so repeated calls never double the
        // WatchSerials handlers.
        if (_serialHost) return;
        _serialHost = true;
        // The orders side reads serial tracking through its own hook.
        Garvora.Orders.Pay.Receipts.SerialTrackingOf = id =>
            id is not null && SerialTrackingOf(id) is { } tr ? (tr.Kind, tr.WarrantyMonths) : null;
        // Re-offer the prompt when a tracked bottle is (re-)tapped after a
        // dismiss; also when the card cache lands (lines added before it did).
        Taking.Changed += _ => WatchSerials();
        ItemCardsRev.Changed += _ => WatchSerials();
    }

    /// <summary>The modal's own Skip button: stop prompting this line (the
    /// line keeps working — "serial later"), and clear the pending ask.</summary>
    public void SerialDismiss(string lineId)
    {
        // A dismissed line stays dismissed for this controller. The pending ask is cleared only
        // when it targets this same line.
        lock (_serialDismissed) _serialDismissed.Add(lineId);
        if (SerialAsk.Value == lineId) SerialAsk.Value = null;
    }
}
