using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Hotel;
using Garvora.Pos.Money;
using Garvora.Print;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Taking;
using Garvora.Scan;
using Garvora.Pos.Scan;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;
using RolePermissions = Garvora.Pos.Permissions.RolePermissions;

namespace Garvora.Pos.Controller;

/// <summary>
/// Orchestrates the POS order handling.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    // A crossed SBP certificate is named here, the next write adopts it
    // without naming it, and the gate confirms by matching the last one
    // named: a lost sub-value or stale screen between the two could
    // only refuse, never print against a payment nobody stated.
    private string FiscalFirstChanged(PosFiscalFirstPay ff, double due)
    {
        // A pending amount within half a cent of the due amount counts as unchanged, so float
        // noise on the same sum raises no notice; no pending payment also returns null.
        if (ff.Pending is not { } now || Math.Abs(now.Amount - due) < 0.005d) return null;
        // Both sums go out with two decimals and the invariant culture, e.g. 1234.5 reads
        // "1234.50" whatever the device locale.
        return PosFiscalFirstTexts.Fill(FiscalFirstT.Changed, ("amount", now.Amount.ToString("0.00", CultureInfo.InvariantCulture)), ("now", due.ToString("0.00", CultureInfo.InvariantCulture)));
    }

    // One result point for the folio hand, so a paper condition added
    // later cannot slip past the one caller that charges a guest.
    public async Task<RoomChargeOutcome> ChargeToFolioAsync(string folioId, string folioLabel, CancellationToken ct = default)
        => await ChargeToFolioAsync(folioId, folioLabel, null, null, ct);

    /// <summary>The waiter's meal choice rides the same rails as the label
    /// and the lines: stored on the order, rung as the discount line, and
    /// drafted with the taking so a hot swap keeps it.</summary>
    public async Task<RoomChargeOutcome> ChargeToFolioAsync(string folioId, string folioLabel, MealChoice meal, string mealReason, CancellationToken ct = default)
    {
        if (PosWriteGate.Current.Refuses(PosWritePoint.OrderSave, "ChargeToFolioAsync")) return new RoomChargeOutcome(null, DesignFrozenText, false);
        var before = T;
        // An inactive taking, one without a location, or one already submitting gets an empty
        // outcome with no error text, so nothing is flashed.
        if (!before.Active || before.Location is null || before.Submitting) return new RoomChargeOutcome(null, null, false);
        var loc = before.Location;
        var label = string.IsNullOrWhiteSpace(folioLabel) ? null : folioLabel.Trim();
        // The meal choice is applied only while the lines are still the taking's own: a new ticket
        // or draft mode.
        if (before.TargetOrder is null || before.DraftMode)
        {
            // A null choice still rewrites the lines when one of them already carries a meal
            // discount.
            if (meal is not null || before.Lines.Any(l => MealPackage.IsMealDiscount(l.LineDiscount)))
                SetTaking(x => x with { Lines = MealPackage.ApplyChoice(x.Lines, meal, mealReason ?? ""), MealStamp = meal?.Stamp });
        }
        var target = before.TargetOrder;
        if (target is null)
        {
            // The folio and the label ride the first save, so service
            // hears the room and its guest from the ticket write itself.
            SetTaking(x => x with { FolioId = folioId, TabName = label ?? x.TabName });
            // Resetting below is how the caller spots the write did not
            // go through.
            var made = await SubmitTicketAsync(ct);
            // Only the folio is rolled back; the tab label stays on the taking.
            if (made.OrderId is null) SetTaking(x => x with { FolioId = null });
            // The error is read after the submit, from the taking that submit left behind.
            return new RoomChargeOutcome(made.OrderId, made.OrderId is null ? T.Error : null, made.Offline);
        }

        // A room charge joins an order already open on the cloud:
        // the same give-up decision as SubmitTicketAsync, since a
        // later build saving a new one would surface as an order
        // for an account it does not know.
        if (_s.IsOnline() && !await _orders.EnsureWriterTrustAsync())
            return new RoomChargeOutcome(null, _orders.NoStaffAccessText, false);

        var patch = new JsonObject { ["folioId"] = folioId };
        if (label is not null) patch["tabName"] = label;
        var taking = T;
        // The meal field is computed over the saved lines plus, in draft mode, the lines not yet
        // sent.
        var mp = MealPackage.OrderField(taking.MealStamp, taking.SavedLines.Concat(taking.DraftMode ? taking.Lines : Array.Empty<TicketLine>()), out var track);
        // The meal package goes into the patch only when the order tracks one.
        if (track) patch["mealPackage"] = mp;
        patch["updatedAt"] = NowIso();
        SignalResult res;
        try
        {
            // Cancellation is not caught here and reaches the caller; every other failure becomes
            // a flash.
            res = await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, target.OrderId, patch, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "order folio patch failed");
            return new RoomChargeOutcome(null, Texts.FlashActionFailed, false);
        }
        if (!res.Success)
        {
            var reason = SyncErrorText(res.Error);
            // The sync reason, when there is one, follows the generic text after a colon.
            return new RoomChargeOutcome(null, reason is null ? Texts.FlashActionFailed : Texts.FlashActionFailed + ": " + reason, false);
        }
        // The patch is already out: no rebuild or failure path below
        // may drop this label, so it sticks to the screen now.
        if (label is not null)
            SetTaking(x => x with { TabName = label, SentTabName = label });
        // The folio lands on the taking only after the cloud accepted the patch.
        SetTaking(x => x with { FolioId = folioId });

        // Draft lines still on the screen are sent as a ticket; with nothing left to send, the
        // taking closes and the order list refreshes.
        if (T.DraftMode && T.Lines.Count > 0)
        {
            await SubmitTicketAsync(ct);
        }
        else
        {
            CloseTaking();
            LaunchRefresh(RefreshAfterAppend);
        }

        // A "pending" delivery is reported as offline, the same flag the first-save path carries.
        return new RoomChargeOutcome(target.OrderId, null, res.DeliveryStatus == "pending");
    }

    /// <summary>
    /// Drops the folio from the taking after a check-out, but only while
    /// the taking still names that folio.
    /// </summary>
    public void ForgetFolio(string folioId) =>
        SetTaking(x => x.FolioId == folioId ? x with { FolioId = null } : x);

    /// <summary>
    /// RU sellable only: outside Russia no line has a price floor; in
    /// Russia a line is floored when its EGAIS card carries a minimum
    /// retail price.
    /// </summary>
    public async Task<Func<TicketLine, bool>> MealPriceFloorAsync(LocationInfo loc, CancellationToken ct = default)
    {
        // The country check ignores case, so "ru" counts as Russia.
        if (!string.Equals(loc.Country, "RU", StringComparison.OrdinalIgnoreCase))
            return _ => false;
        var inv = await _s.Products.InventoryIndexAsync(ct);
        var ru = inv.Ru;
        // A missing or zero floor leaves the line free; only a positive minimum floors it.
        return l => EgaisSale.MrcFloorRub(ru.EgaisCardOf(l.ItemId)) is { } f && f > 0;
    }

    /// <summary>Issues the standalone receipt for a folio settlement: a
    /// single tender prints under its own method, a split under card
    /// with each tender listed.</summary>
    public Task<PosReceiptResult> RecordFolioSettleReceiptAsync(string locationId, string shiftId,
        FolioSettlePlan plan, string lineName, ReceiptAudit audit = null, CancellationToken ct = default)
    {
        PosWriteGate.Current.Ensure(PosWritePoint.Receipt, "RecordFolioSettleReceiptAsync");
        // A split prints under card and lists each tender.
        var method = plan.Tenders.Count == 1 ? plan.Tenders[0].Method : "card";
        // The plan is kept in minor units: 12345 becomes 123.45 for the amount and 12345 for the
        // minor field.
        var receipt = new StandaloneReceiptInput(
            StandaloneReceiptKind.FolioSettle, locationId, plan.ReceiptOpId, lineName,
            plan.ReceiptMinor / 100.0, (int)plan.ReceiptMinor, CurrencyFor(locationId), method,
            shiftId, audit, null, 20000)
        {
            SplitPayments = plan.Tenders.Count > 1
                ? plan.Tenders.Select(t => (t.Method, t.AmountMinor)).ToList()
                : null
        };
        return _issuer.IssueStandaloneAsync(receipt, ct);
    }

    // A host's screen lit, per answer. Null on a headless controller.
    public Action<string> ForeignRefusedFlash { get; set; }

    public PosForeignVerdict ForeignVerdict
    {
        get
        {
            var t = T;
            var order = t.TargetOrder;
            // With no order targeted the table is always the waiter's own.
            return order is null
                ? PosForeignVerdict.Own
                : PosForeignTable.Verdict(t.View.MenuExtras.SharedTerminal, order.WaiterSub, ForeignContext().sub);
        }
    }

    public string ForeignKey
    {
        get
        {
            var t = T;
            // An own table gets an empty key, which ForeignAnswered ignores, so no answer is ever
            // stored for it.
            return ForeignVerdict == PosForeignVerdict.Own ? "" : PosForeignTable.Key(t.TargetOrder?.OrderId, ForeignContext().sub);
        }
    }

    public PosForeignAccess ForeignAccess
    {
        get
        {
            var v = ForeignVerdict;
            var key = v == PosForeignVerdict.Own ? "" : ForeignKey;
            // Unlocks and refusals are looked up by the key of this order and this waiter.
            return PosForeignTable.Access(v, _foreignUnlocked.Contains(key), _foreignRefused.Contains(key), ForeignContext().level);
        }
    }

    public bool ForeignReadOnly => ForeignAccess != PosForeignAccess.Edit;

    public bool ForeignBlocked()
    {
        if (!ForeignReadOnly) return false;
        // The flash gets the table owner's name, which may be null.
        ForeignRefusedFlash?.Invoke(T.TargetOrder?.WaiterName);
        return true;
    }

    /// <summary>
    /// One answer for another waiter's table. A refusal is remembered for
    /// the session; an approval unlocks the table and is recorded as a
    /// <c>foreign_table_edit</c> risk event naming the waiter the tab was
    /// opened under and the one who approached it.
    /// </summary>
    public void ForeignAnswered(string key, ReceiptApproval approval, string approachWaiterName)
    {
        // An empty key belongs to an own table and needs no answer.
        if (key.Length == 0) return;
        // A null approval is a refusal.
        if (approval is null) { _foreignRefused.Add(key); return; }
        // An approval clears an earlier refusal, so a later yes overrides a no for the same key.
        _foreignRefused.Remove(key);
        _foreignUnlocked.Add(key);
        var t = T;
        var order = t.TargetOrder;
        // The table is unlocked even without an order or location; the risk event is written only
        // when both are there.
        if (order is null || t.Location is not { } loc) return;
        // The table name is used, else the order's QR code name; the order number is passed only
        // when positive.
        RecordRisk("foreign_table_edit", loc.Id, 0, PosForeignTable.RiskDetail(t.Table?.Name ?? order.QrCodeName, order.OrderNumber, order.OrderId, order.WaiterName, approachWaiterName),
            order.OrderId, order.OrderNumber > 0 ? order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null, null, approval, 0, null, null);
    }

    // === free price ===
    public FreePriceOperator FreePriceOperatorOf(RolePermissions perm, string sub) =>
        new(sub, perm != null && PosFreePrice.Right(perm.CanOpenAmount, perm.CanApprove),
            perm != null && PosFreePrice.Right(perm.CanPriceOverride, perm.CanApprove));

    public FreePriceOrderState FreePriceOrderState()
    {
        var t = T;
        var o = t.TargetOrder;
        // Paid means a trimmed, case-insensitive "paid" payment status or a closed lifecycle
        // status.
        return new FreePriceOrderState(
            o != null && (string.Equals(o.PaymentStatus?.Trim(), "paid", StringComparison.OrdinalIgnoreCase) || PosOrderLifecycle.IsClosed(o.Status))
                ? "paid" : null,
            t.Submitting,
            null);
    }

    /// <summary>One id for the open-amount line, taken before
    /// <see cref="AddOpenAmountLine"/> pins it into the audit stamp.</summary>
    public string NewFreePriceLineId() => NewLineId();

    public bool AddOpenAmountLine(FreePriceVerdict verdict, string name, string reason,
        JsonObject taxProfile)
    {
        // Only an approved verdict that carries a line stamp adds anything.
        if (verdict is not { Ok: true, Line: { } stamp }) return false;
        // The foreign floor answers first: a refused caller adds nothing
        // to the ticket or the audit log.
        if (ForeignBlocked() || T.Submitting) return false;
        // Against a bill that already carries a certificate this cash would
        // be stranded; the caller keeps the amount entry open so the waiter
        // can move to card instead of re-entering it.
        if (FiscalFirstLocked()) return false;
        // First line of a fresh ticket starts the discount clock just like
        // AddLine: a free hand must not strand the one-per-ticket break
        // that checkout merges at check time.
        if (T is { Lines.Count: 0, TargetOrder: null })
            SetTaking(x => x with { OpenedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(), ScheduledDiscountDismissed = false, ManualDiscount = null, Coupon = null });
        // Copy, never share, with the verdict's stamp: the ticket mutates
        // over its life and the audit trail must keep the typed values.
        var stampOut = (JsonObject)stamp["openAmount"]!.DeepClone();
        var reasonTrim = reason?.Trim();
        // The reason is capped at 200 characters.
        if (!string.IsNullOrEmpty(reasonTrim)) stampOut["reason"] = reasonTrim[..Math.Min(reasonTrim.Length, 200)];
        stampOut["at"] = NowIso();
        var t = T;
        var line = new TicketLine
        {
            LineId = PosFreePrice.Str(stamp["lineId"]),
            ItemId = PosFreePrice.Str(stamp["itemId"]),
            Name = !string.IsNullOrWhiteSpace(name) ? name.Trim()
                : PosFreePrice.Str(stamp["itemName"]) ?? "Свободная позиция",
            Quantity = PosFreePrice.Num(stamp["quantity"]) ?? 1,
            ItemPrice = PosFreePrice.Num(stamp["itemPrice"]) ?? 0,
            // First bar unless more are already counted: a free hand
            // taken alongside real guests must not masquerade as the
            // whole-order item. With one bar this reads the same as
            // always: the first enabled number on the active tab.
            GuestNo = TicketService.GuestForNewLine(t.View.ShowGuestAssign, t.ActiveGuestNo, t.GuestBarCount),
            OpenAmount = stampOut,
            OpenTaxProfile = (JsonObject)taxProfile?.DeepClone()
        };
        // The line id is recorded as one this session created.
        _sessionLineIds[line.LineId] = 0;
        // Adding a line ends any edit in progress.
        SetTaking(t => t with { Lines = t.Lines.Append(line).ToArray(), Editing = null });
        // The line goes onto the taking first, then to the targeted order, then into the draft
        // save.
        SyncAppendIfTargeting(line);
        ScheduleDraftSave();
        return true;
    }

    /// <summary>The read model over one formed line: every number
    /// already formed, nothing recomputed.</summary>
    public static PriceLineState PriceLineOf(TicketLine l) => new()
    {
        LineId = l.LineId,
        ItemPrice = l.ItemPrice,
        Quantity = l.Quantity,
        Open = l.IsOpenAmount,
        Weighted = l.SoldByWeight,
        Marked = !string.IsNullOrWhiteSpace(l.MarkingCode),
        Combo = l.ComboSelections.Count > 0,
        Discounted = l.LineDiscount is not null,
        AddonsTotal = l.UnitPrice - l.ItemPrice,
        PriceOverride = l.PriceOverride
    };

    /// <summary>Rebuilds an order's <c>items</c> array in memory for a price
    /// patch: the one matching <paramref name="lineId"/> takes the new price,
    /// the mark and a recomputed <c>totalPrice</c>, every other row is kept
    /// as a deep copy. A cancelled, rejected, discounted or open-amount
    /// matching row makes the whole patch unfounded. Returns null when
    /// nothing can be built.
    /// </summary>
    public static JsonArray RewritePriceItems(JsonObject canon, string lineId, double price, JsonObject mark)
    {
        // Without an items array nothing can be built.
        if (canon["items"] is not JsonArray oldArr) return null;
        var arr = new JsonArray();
        var rewrote = false;
        foreach (var itemNode in oldArr)
        {
            // Only the first row with the id is rewritten; later rows with the same id are copied
            // unchanged.
            if (itemNode is JsonObject item &&
                LineTransfer.Str(item, "lineId") == lineId && !rewrote)
            {
                var st = LineTransfer.Str(item, "workflowStatus");
                if (st is "cancelled" or "rejected") return null;
                if (item["lineDiscount"] is JsonObject || LineTransfer.Str(item, "itemType") == "open") return null;

                var o = (JsonObject)item.DeepClone();
                var qty = LineTransfer.Num(item, "quantity") ?? 1;
                var basePrice = LineTransfer.Num(item, "itemPrice") ?? 0;
                // A missing totalPrice is taken as itemPrice times quantity.
                var total = LineTransfer.Num(item, "totalPrice") ?? basePrice * qty;
                o["itemPrice"] = price;
                // Only the price difference times quantity is added, so add-ons already in the
                // total stay: total 25.00, base 10, qty 2, new price 12 gives 25 + 4 = 29.00,
                // rounded to cents away from zero.
                o["totalPrice"] = Math.Round((total + (price - basePrice) * qty) * 100.0, MidpointRounding.AwayFromZero) / 100.0;
                // A null mark drops any earlier override stamp.
                if (mark is null) o.Remove("priceOverride");
                else o["priceOverride"] = mark.DeepClone();
                arr.Add(o);
                rewrote = true;
            }
            else
            {
                // Null entries are copied as null.
                arr.Add(itemNode?.DeepClone());
            }
        }
        // No matching row means no patch.
        return rewrote ? arr : null;
    }

    /// <summary>
    /// Records each of a free-price verdict's risk events against the
    /// current order, if there is one.
    /// </summary>
    public void RecordFreePriceRisk(FreePriceVerdict verdict, string detail, ReceiptApproval approval, string reason)
    {
        var t = T;
        if (t.Location is not { } loc) return;
        string num = null;
        // The order number is passed only when it is positive.
        if (t.TargetOrder is { OrderNumber: > 0 } o) num = o.OrderNumber.ToString(CultureInfo.InvariantCulture);
        foreach (var ev in verdict.RiskEvents)
            RecordRisk(ev.Type, loc.Id, ev.Amount, detail, t.TargetOrder?.OrderId, num, null, approval, 0,
                reason?.Trim() is { Length: > 0 } rt ? rt : null, ev.ReasonCode);
    }

    /// <summary>
    /// Languages the guest ticket can be printed in: the point's own
    /// languages and its primary, plus every language the menu carries
    /// a non-empty translation for.
    /// </summary>
    public IReadOnlyList<string> GuestLangOptions(LocationInfo loc)
        => loc is null ? Array.Empty<string>()
            : PosGuestLang.Options(PosGuestLang.PointLangs(loc.EnabledLanguages, loc.Language), GuestLangPrimary(loc),
                _orders.Orders.MenuNames.ItemTranslations.Values.SelectMany(t => t.Where(kv => !string.IsNullOrWhiteSpace(kv.Value)).Select(kv => kv.Key)));

    // The primary the guest ticket is written in: the point's stated
    // language, else the shared client standard.
    public string GuestLangPrimary(LocationInfo loc)
        => !string.IsNullOrWhiteSpace(loc?.Language) ? loc.Language : _o.Locale;

    // The guest language picked for an order, after syncing the picker
    // to the order currently being taken.
    public string GuestLangFor(string orderId)
    {
        // The picker is synced to the current order before it is read, so a switched order does
        // not answer with the previous pick.
        GuestLang.Sync(T.TargetOrder?.OrderId);
        return GuestLang.For(orderId);
    }

    /// <summary>
    /// The printer's second-language name for this ticket, or null when
    /// no second language is picked.
    /// </summary>
    public Func<TicketLine, string> GuestDisplaySecond()
    {
        var t = T;
        var opts = GuestLangOptions(t.Location);
        var lang = GuestLang.Picked(t.TargetOrder?.OrderId, opts);
        // With no second language picked there is no second-name function, and the ticket prints
        // the primary only.
        if (lang.Length == 0) return null;
        var names = _orders.Orders.MenuNames;
        var menuLang = t.Location?.Language;
        return l => PosGuestLang.ItemName(names.ItemTranslations.GetValueOrDefault(l.ItemId), menuLang,
            names.ItemBaseNames.GetValueOrDefault(l.ItemId), lang, l.Name);
    }

    /// <summary>
    /// Badge state for the online orders icon: the count of non-terminal
    /// orders for this location and whether any can still be handed over.
    ///
    /// Whole-site on purpose, NOT the bar it is drawn on: an order taken
    /// at one bar is a site order, and the queue that opens from this
    /// badge shows them all.
    /// </summary>
    public (int Count, bool HasPending) OnlineOrdersBadge(string locationId)
    {
        var site = OmniOrders.OrdersForLocation(_orders.Orders.Orders, locationId);
        var active = OmniOrders.ActiveOrders(site);
        // The count covers active orders only, but the hand-over flag looks at every site order.
        return (active.Count, site.Any(OmniOrders.CanHandOver));
    }

    /// <summary>
    /// The order's detail as the cloud holds it now, read within
    /// <see cref="MergedCanonTimeout"/>. Offline, on a failed or empty read
    /// and on a timeout the local detail stands in; only the caller's own
    /// cancellation is passed on.
    /// </summary>
    private async Task<OrderFile> GuestCanonAsync(OrderSummary o, CancellationToken ct)
    {
        // Offline, the local detail is used without trying the network.
        if (!_s.IsOnline()) return DetailOf(o);
        try
        {
            // The linked source stops the fetch on the caller's cancellation or on the timeout;
            // the catch filter lets only the caller's cancellation escape.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(MergedCanonTimeout);
            // A null read falls back to the local detail.
            return await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, cts.Token) is { } fresh
                ? fresh : DetailOf(o);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
        }
        // Reached after a swallowed failure or timeout.
        return DetailOf(o);
    }

    /// <summary>
    /// The detail the paper is printed from: the local one while it still
    /// matches the ticket, else the cloud read.
    /// </summary>
    private async Task<OrderFile> PaperCanonAsync(OrderSummary o, CancellationToken ct)
    {
        // The banked material is exactly what left the device; the
        // locally stored card is the fallback when nothing is banked.
        var banked = DetailOf(o);
        if (banked is null)
        {
            try
            {
                // A failing local peek is treated as no local card, and the cloud read follows.
                banked = this._orders.PeekOrderDetails(this._orders.OrderFolder(o.LocationId), o.OrderId) is { } local
                    ? WithGiftCardParts(local) : null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                banked = null;
            }
        }
        // The local detail is used only when LocalPaper finds it still matches the ticket.
        if (banked is not null && LocalPaper(banked, o, T) is { } fromDisk) { PaperSource = "local"; return fromDisk; }
        // The source text says why the cloud was read.
        PaperSource = banked is null ? "cloud: no local card" : "cloud: local card differs from ticket";
        return await GuestCanonAsync(o, ct).ConfigureAwait(false);
    }

    /// <summary>Which read is behind the current paper.</summary>
    public string PaperSource { get; private set; }
}
