/*
 * Starts and refreshes POS order-taking sessions, either as a fresh ticket at a location or as
 * additions to an existing order, and loads the menu and view settings for them in background
 * jobs. Each start bumps a shared session counter, so later async work can tell whether it still
 * belongs to the current session. When an existing order is opened, its details are fetched in the
 * background and merged into the taking state only if that same order is still the active target.
 * Helpers build a paid-status JSON patch, turn ticket lines into receipt items, and turn sync and
 * fiscal results into flash text for the taking UI.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Hotel;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// Uses one timestamp for both paidAt and updatedAt, defaulting to now. The tip is included
    /// only when positive, and shiftId and cashierSub only when not blank. operatorSub is always
    /// written, as an empty string when null. The terminal object is deep-cloned because a
    /// System.Text.Json node can have only one parent.
    /// </summary>
    private JsonObject PosPaymentPatch(string method, double total, double tip, string? shiftId, string? cashierSub, string? operatorSub, string? paidAt = null, JsonObject? terminal = null)
    {
        var at = paidAt ?? NowIso();
        var payment = new JsonObject { ["method"] = method, ["total"] = total };
        if (tip > 0) payment["tip"] = tip;
        payment["paidAt"] = at;
        if (!string.IsNullOrWhiteSpace(shiftId)) payment["shiftId"] = shiftId;
        if (!string.IsNullOrWhiteSpace(cashierSub)) payment["cashierSub"] = cashierSub;
        payment["operatorSub"] = operatorSub ?? "";
        if (terminal is { Count: > 0 }) payment["terminal"] = terminal.DeepClone();
        return new JsonObject { ["status"] = "paid", ["paymentMethod"] = method, ["posPayment"] = payment, ["updatedAt"] = at };
    }

    /// <summary>
    /// Builds each line's description by joining up to four groups with " · ": variant, variant
    /// selections, addons and modifiers. Each group is comma-joined, and option ids with no entry
    /// in OptionNames are dropped by OfType&lt;string&gt;.
    /// </summary>
    internal static IReadOnlyList<ReceiptItemInput> TicketLinesToReceiptItems(IEnumerable<TicketLine> lines)
        => [.. lines.Select(l =>
        {
            var parts = new List<string>();
            if (l.VariantId is { } variantId && l.OptionNames.TryGetValue(variantId, out var variantName)) parts.Add(variantName);
            var variants = l.Variants.Values.Select(id => l.OptionNames.GetValueOrDefault(id)).OfType<string>().ToList();
            if (variants.Count > 0) parts.Add(string.Join(", ", variants));
            var addons = l.Addons.Select(id => l.OptionNames.GetValueOrDefault(id)).OfType<string>().ToList();
            if (addons.Count > 0) parts.Add(string.Join(", ", addons));
            var modifiers = l.ModifierOptionNames();
            if (modifiers.Count > 0) parts.Add(string.Join(", ", modifiers));
            // With a line discount, the unit price is derived from the discounted total, e.g.
            // 10.00 over quantity 3 gives 3.333, rounded to 3.33. A zero quantity yields 0 rather
            // than dividing by zero.
            var unitPrice = l.LineDiscount is null ? l.UnitPrice : l.Quantity > 0 ? Math.Round(l.LineTotal / l.Quantity, 2, MidpointRounding.AwayFromZero) : 0;
            // A companion price is reported only for companion lines that carry a positive unit
            // price; otherwise it is null.
            double? companionPrice = l.IsCompanion && l.UnitPrice > 0 ? l.UnitPrice : null;
            // The marking code is passed only when the quantity is exactly 1. The open tax profile
            // is kept only when the line has a recognised open subject.
            var item = new ReceiptItemInput(l.ItemId, l.Name, parts.Count > 0 ? string.Join(" · ", parts) : null, l.Quantity, unitPrice, l.LineTotal,
                string.IsNullOrWhiteSpace(l.LineId) ? null : l.LineId, l.VariantId, companionPrice)
            {
                MarkingCode = l.Quantity == 1 && !string.IsNullOrWhiteSpace(l.MarkingCode) ? l.MarkingCode : null,
                SerialNumber = l.SerialNumber,
                OpenSubject = OpenSubjectOf(l),
                OpenTaxProfile = OpenSubjectOf(l) is null ? null : l.OpenTaxProfile,
            };
            return Receipts.WithSerialTracking(item, Receipts.SerialTrackingOf, null);
        })];

    /// <summary>
    /// Reads the "subject" value from the line's OpenAmount JSON and returns it only when it is a
    /// string that Receipts.IsOpenSubject accepts; any other shape gives null.
    /// </summary>
    internal static string? OpenSubjectOf(TicketLine l)
        => l.OpenAmount?["subject"] is JsonValue value && value.TryGetValue<string>(out var subject) && Receipts.IsOpenSubject(subject) ? subject : null;

    /// <summary>
    /// Produces "queued text · fiscal text". The {ref} placeholder becomes a dash when there is no
    /// offline reference. The fiscal part is success with an optional " #receiptNo", or the
    /// no-bridge text when skipped, or failure with an optional ": error".
    /// </summary>
    private string OfflineFiscalFlash(FiscalOutcome fiscal, string? offlineRef)
    {
        var queued = Texts.OfflineOrderQueued.Replace("{ref}", offlineRef ?? "—", StringComparison.Ordinal);
        var fiscalText = fiscal.Ok
            ? Texts.FiscalPrinted + (fiscal.ReceiptNo is { } receiptNo ? " #" + receiptNo : "") + Texts.FiscalViaLanSuffix
            : fiscal.Skipped
                ? Texts.FiscalOfflineNoBridge
                : Texts.FiscalFailed + (fiscal.Error is { } error ? ": " + error : "");
        return queued + " · " + fiscalText;
    }

    /// <summary>
    /// Handles the result of a live edit sent for an existing order. A success only flags a pending
    /// delivery on that order. A failure undoes the edit through the caller's rollback.
    /// </summary>
    private void OnLiveEditResult(string orderId, string? lineName, SignalResult res, Func<IReadOnlyList<TicketLine>, IReadOnlyList<TicketLine>> rollback)
    {
        if (res.Success)
        {
            // The pending note is set only while the same order is still the active target, so a
            // later session is left untouched.
            if (res.DeliveryStatus == "pending")
                SetTaking(t => !t.Active || t.TargetOrder?.OrderId != orderId ? t : t with { Error = Texts.SyncEditPending });
            return;
        }
        var current = T;
        // The rollback is applied only if the user is still on the failed order, and the draft
        // save is scheduled so the restored lines persist.
        if (current.Active && current.TargetOrder?.OrderId == orderId)
        {
            Taking.Value = current with { Lines = rollback(current.Lines) };
            ScheduleDraftSave();
        }
        // The failure is still reported even when no rollback ran. The mapped error text is
        // preferred, with the raw error as fallback.
        ShowSyncFailure(orderId, lineName, SyncErrorText(res.Error) ?? res.Error);
    }

    /// <summary>
    /// Writes "action failed · line name: error" into the taking error, but only while the given
    /// order is still active; otherwise the state is returned unchanged.
    /// </summary>
    private void ShowSyncFailure(string orderId, string? lineName, string? error)
    {
        var what = string.IsNullOrWhiteSpace(lineName) ? "" : " · " + lineName;
        SetTaking(t => t.Active && t.TargetOrder?.OrderId == orderId
            ? t with { Error = Texts.FlashActionFailed + what + (error is null ? "" : ": " + error) }
            : t);
    }

    /// <summary>
    /// Interlocked keeps the counter consistent across background continuations. Each start gets a
    /// new value, and SameTakingSession lets older async work detect that it is stale.
    /// </summary>
    private long NextTakingSession() => Interlocked.Increment(ref _takingSession);

    private bool SameTakingSession(long session) => Interlocked.Read(ref _takingSession) == session;

    public Func<VoidAsk, Task<VoidMeta?>>? VoidGate { get; set; }

    /// <summary>
    /// An explicit locationId takes precedence over the table's location. Session line ids and
    /// guest language are reset before anything else.
    /// </summary>
    public void StartNewOrder(TableCode? table = null, string? locationId = null, PreorderContext? preorder = null)
    {
        NextTakingSession();
        _sessionLineIds.Clear();
        GuestLang.Reset();
        var loc = LocationFor(locationId ?? table?.LocationId);
        if (loc is null)
        {
            // When no location resolves, the UI shows either the choose-location or the
            // no-location error. Exceptions from LocationChoiceRequired handlers are swallowed so
            // a failing subscriber cannot break the start.
            var choose = NeedsLocationChoice(locationId ?? table?.LocationId);
            Taking.Value = new TakingUi { Active = true, Error = choose ? Texts.ChooseLocation : Texts.ErrorNoLocation };
            if (choose)
            {
                try { LocationChoiceRequired?.Invoke(_orders.Orders.Locations); }
                catch (Exception) { }
            }
            return;
        }
        // The session begins in Loading with tables filtered to this location and the cached view
        // settings, or defaults if none are cached.
        Taking.Value = new TakingUi
        {
            Active = true,
            Loading = true,
            Location = loc,
            Table = table,
            AvailableTables = [.. _codeCache.Where(c => c.LocationId == loc.Id)],
            View = _viewSettingsCache.GetValueOrDefault(loc.Id) ?? new PosViewSettings(),
            Locale = _o.Locale,
            Preorder = preorder,
        };
        // The remembered order type applies only to walk-in tickets with neither a table nor a
        // preorder.
        if (table is null && preorder is null) ApplyRememberedOrderType(loc);
        LoadMenuInto(loc);
        LoadViewSettingsInto(loc);
    }

    public void StartAddItems(OrderSummary o, PreorderContext? preorder = null)
    {
        NextTakingSession();
        _voidMetas.Clear();
        _sessionLineIds.Clear();
        var loc = LocationFor(o.LocationId);
        if (loc is null)
        {
            Taking.Value = new TakingUi { Active = true, Error = Texts.ErrorNoLocation };
            return;
        }
        // The table is matched to the order's QR code case-insensitively and stays null if it is
        // not in the cache.
        var table = _codeCache.FirstOrDefault(c => string.Equals(c.Id, o.QrCode, StringComparison.OrdinalIgnoreCase));
        // && binds tighter than ||. Draft mode applies when the global mode is Draft, or when
        // table orders use drafts and the order has a QR code.
        var draft = _o.AddItemsMode == AddItemsMode.Draft || _o.DraftForTableOrders && !string.IsNullOrEmpty(o.QrCode);
        var orderType = PosOrderTypes.BaseOf(o.OrderType);
        // A passed preorder is kept only if its OrderId matches this order, ignoring case.
        Taking.Value = new TakingUi
        {
            Active = true,
            Loading = true,
            Location = loc,
            Table = table,
            TargetOrder = o,
            AvailableTables = [.. _codeCache.Where(c => c.LocationId == loc.Id)],
            DraftMode = draft,
            View = _viewSettingsCache.GetValueOrDefault(loc.Id) ?? new PosViewSettings(),
            Locale = _o.Locale,
            OrderType = orderType,
            SentOrderType = orderType,
            GuestAllergy = o.GuestAllergy,
            SentGuestAllergy = o.GuestAllergy,
            Preorder = preorder is not null && string.Equals(preorder.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase) ? preorder : null,
        };
        LoadMenuInto(loc);
        LoadViewSettingsInto(loc);
        Launch(async ct =>
        {
            _s.TicketSync?.Start(o.LocationId, o.OrderId);
            OrderFile? detail;
            try
            {
                // Any fetch failure other than cancellation is treated as no detail, and the job
                // simply stops.
                detail = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                detail = null;
            }
            if (detail is null) return;
            var current = T;
            // Stops when the user has left this order while the fetch was running.
            if (!current.Active || current.TargetOrder?.OrderId != o.OrderId) return;
            var loadedType = PosOrderTypes.BaseOf(detail.OrderType ?? o.OrderType);
            var customType = PosOrderTypes.LoadedOrderType(detail.OrderType, detail.OrderTypeId, detail.OrderTypeName, loc.OrderTypes);
            // If the user already changed the order type, their choice stays and only the Sent
            // values take the loaded type.
            var typed = current.OrderTypeChanged
                ? current with { SentOrderType = loadedType, SentCustomOrderType = customType }
                : current with { OrderType = loadedType, CustomOrderType = customType, SentOrderType = loadedType, SentCustomOrderType = customType };
            // A guest count that is zero, negative or missing becomes null.
            int? guests = detail.Guests is > 0 ? detail.Guests : null;
            // In draft mode the loaded lines become SentLines, so pending local lines survive;
            // otherwise they replace Lines. Fields the user already set, such as notes, tab name,
            // customer and folio, win over loaded values through ??.
            Taking.Value = draft
                ? typed with
                {
                    SentLines = LocalizedLines(Ticket.FromOrder(detail)),
                    SentNotes = detail.Notes,
                    OrderNotes = typed.OrderNotes ?? detail.Notes,
                    SentGuests = guests,
                    Guests = typed.Guests ?? guests,
                    SentTabName = detail.TabName,
                    TabName = typed.TabName ?? detail.TabName,
                    Handoff = OrderHandoff.Of(detail),
                    ManualDiscount = DiscountOf(detail),
                    Coupon = PosCoupon.FromOrder(detail.CouponDiscount),
                    Customer = typed.Customer ?? PosCustomer.FromOrder(detail.Customer),
                    FolioId = typed.FolioId ?? RoomCharge.FolioIdOf(detail),
                    MealStamp = typed.MealStamp ?? MealPackage.StampOf(detail),
                }
                : typed with
                {
                    Lines = LocalizedLines(Ticket.FromOrder(detail)),
                    Guests = guests,
                    SentTabName = detail.TabName,
                    TabName = typed.TabName ?? detail.TabName,
                    Handoff = OrderHandoff.Of(detail),
                    ManualDiscount = DiscountOf(detail),
                    Coupon = PosCoupon.FromOrder(detail.CouponDiscount),
                    Customer = typed.Customer ?? PosCustomer.FromOrder(detail.Customer),
                    FolioId = typed.FolioId ?? RoomCharge.FolioIdOf(detail),
                    MealStamp = typed.MealStamp ?? MealPackage.StampOf(detail),
                };
            // Re-reads T so the scheduled time is applied on top of the state just stored. A blank
            // time becomes null.
            Taking.Value = T with { ScheduledFor = string.IsNullOrWhiteSpace(detail.DineIn?.ScheduledFor) ? null : detail.DineIn!.ScheduledFor };
            NotePrecheck(o.OrderId, detail.PosPayment?.PrecheckAt);
            ApplyKitchenFromOrder(detail);
            var after = T;
            // Preorder auto-release is checked only after kitchen state is applied, because it
            // relies on the saved lines and the final order type.
            if (after.Preorder is { } pre && ReservationPreorder.ShouldAutoRelease(pre.Reservation, after.OrderType, after.SavedLines))
                ReleasePreorder(true);
            ApplyVisitAppend(o.OrderId);
        });
    }

    private IReadOnlyList<TicketLine> LocalizedLines(IReadOnlyList<TicketLine> lines)
    {
        var names = _menuNames;
        // Lines are returned unlocalised until menu names have loaded.
        if (names is null) return lines;
        return PosLineNames.Localize(lines, names, _prevMenuNames, _orders.Orders.MenuNames, _o.Locale);
    }

    public string ShownItemName(string itemId, string stored)
        => PosLineNames.ItemName(itemId, stored, _menuNames, _prevMenuNames, _orders.Orders.MenuNames);

    public string? PreviewItemName(string itemId)
        => _menuNames?.Item(itemId) ?? _orders.Orders.MenuNames.Items.GetValueOrDefault(itemId);

    public void SetLocale(string locale)
    {
        // Blank or unchanged locales are ignored. The menu reloads only for an active session that
        // has a location.
        if (string.IsNullOrWhiteSpace(locale) || locale == _o.Locale) return;
        _o = _o with { Locale = locale };
        var current = T;
        if (current.Locale != locale) SetTaking(x => x with { Locale = locale });
        if (current.Active && current.Location is { } loc) LoadMenuInto(loc);
    }

    public void RetryMenu()
    {
        var current = T;
        var loc = current.Location;
        if (loc is null) return;
        // Loading is shown only when no categories are displayed, so an existing menu stays
        // visible during the retry.
        Taking.Value = current with { Loading = current.Categories.Count == 0, MenuLoadFailed = false };
        LoadMenuInto(loc);
    }

    /// <summary>
    /// Returns false only when there is no location or the menu fetch fails or returns null.
    /// Failures in inventory or view settings still return true.
    /// </summary>
    public async Task<bool> RefreshDataAsync(CancellationToken ct = default)
    {
        var loc = T.Location;
        if (loc is null) return false;
        CdnMenu? fresh = null;
        try
        {
            fresh = await _s.Menu.FetchMenuOrNullAsync(loc.S3Prefix, _o.Locale, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        if (fresh is null) return false;
        try
        {
            var index = await _s.Products.RefreshIfOlderThanAsync(TimeSpan.Zero, ct);
            // The price mirrors are replaced only when the refresh returns something other than
            // the Empty sentinel.
            if (!ReferenceEquals(index, InventoryIndex.Empty)) _priceMirrors = index.ByItemId;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { }
        // The fresh menu is applied only when the raw menu held belongs to this location.
        if (loc.Id == _rawMenuLocationId) ApplyMenu(fresh, null, loc.Id);
        var repo = _s.ViewSettings;
        if (repo is not null)
        {
            try
            {
                var view = await repo.FetchAsync(loc.Id, ct);
                if (view is not null) ApplyViewSettings(loc.Id, view);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        }
        return true;
    }

    /// <summary>
    /// The fetched menu is discarded here; the fetch runs in the background and its errors, except
    /// cancellation, are ignored.
    /// </summary>
    public void PrefetchMenu(string? locationId = null)
    {
        var loc = LocationFor(locationId);
        if (loc is null) return;
        Launch(async ct =>
        {
            try
            {
                await _s.Menu.FetchMenuOrNullAsync(loc.S3Prefix, _o.Locale, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
        });
    }

    /// <summary>
    /// Loads in two phases: first a peek at stored settings, then a fresh fetch. Both errors are
    /// ignored except cancellation.
    /// </summary>
    private void LoadViewSettingsInto(LocationInfo loc)
    {
        var repo = _s.ViewSettings;
        if (repo is null) return;
        var job = StartJob(ref _viewLoad);
        LaunchJob(job, async ct =>
        {
            var shown = _viewSettingsRaw.GetValueOrDefault(loc.Id);
            PosViewSettings? cached = null;
            try
            {
                cached = await repo.PeekAsync(loc.Id, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // Stops after the peek if the job was cancelled, so a superseded load applies nothing.
            ct.ThrowIfCancellationRequested();
            // The peeked settings are applied only if the raw settings for this location are
            // unchanged since the job started, so a newer value is not overwritten by a stale one.
            if (cached is not null && ReferenceEquals(_viewSettingsRaw.GetValueOrDefault(loc.Id), shown))
                ApplyViewSettings(loc.Id, cached);
            PosViewSettings? fresh = null;
            try
            {
                fresh = await repo.FetchAsync(loc.Id, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            if (fresh is not null) ApplyViewSettings(loc.Id, fresh);
        });
    }

    public PosViewSettings? ViewFor(string locationId) => _viewSettingsCache.GetValueOrDefault(locationId);

    public event Action<string, PosViewSettings>? ViewSettingsLoaded;

    public void ReapplyViewSettings(string? locationId = null)
    {
        // Falls back to the current location and does nothing when no raw settings are held for
        // it.
        var id = locationId ?? T.Location?.Id;
        if (id is not null && _viewSettingsRaw.TryGetValue(id, out var raw))
            ApplyViewSettings(id, raw);
    }

    /// <summary>
    /// Live updates go through the same ApplyViewSettings path as loaded settings.
    /// </summary>
    public void ApplyLiveViewSettings(string locationId, PosViewSettings raw) => ApplyViewSettings(locationId, raw);
}
