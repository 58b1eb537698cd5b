using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using static Garvora.Orders.Logic.Coursing;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Pos.Money.GiftCardLoad;
using Garvora.Pos.Money.Membership;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Scan;
namespace Garvora.Pos.Controller;

/// <summary>
/// The order-taking core lifted out of the POS shell: order-type choice,
/// bill scanning and merging, menu state, barcode scan indexes and the
/// fiscal-device probe. The parent shell holds one instance and stays the UI
/// adapter.
/// </summary>
public sealed partial class PosOrderController : IAsyncDisposable
{
    public const int LineNoteMax = 140;
    public const int OrderNotesMax = 500;

    private readonly PosControllerServices _s;
    private PosControllerOptions _o;
    private readonly IPosOrdersHost _orders;
    private readonly TimeProvider _time;
    private readonly CancellationToken _lifeToken;
    private bool _disposed;

    // ---------------- shop-money queries (Pos.Money.*) ----------------

    private readonly CashShiftClient _shifts;
    private readonly ReceiptsClient _receipts;
    private readonly GiftCardsClient _giftCards;
    private readonly StoredValueRefundClient _svRefund;
    private readonly DebtLedgerClient _debts;
    private readonly StaffPinClient _pins;
    private readonly PosRiskJournal _risk;
    private readonly PosRiskDrainLoop _riskDrain;
    // The fiscal bridge: issue a receipt now or queue it.
    private readonly PosReceiptIssuer _issuer;
    // The corporate-accounts money half: account search and settlement.
    private readonly CorporateAccountsClient _corporate;
    // Fires a draft bill to the kitchen.
    private readonly PosKdsDraftSender _kdsDraft;

    // The cashier-identity anchor for the next sale/debt note.
    private OfflineSaleContext? _offlineSale;

    // ---------------- per-request permission gating ----------------

    // The last fetched permissions config; null until loaded.
    private Garvora.Pos.Permissions.PosPermissionsConfig? _permissions;

    // ---------------- live-job stale-guard ----------------

    // How many "live" loads — a visit append or a menu refetch — are in flight
    // right now.
    private int _liveJobSources;

    // Monotonic per-controller token for the delivery fare lookup's
    // last-call-wins guard.
    private int _deliveryQuoteSeq;

    // The intermediate kinds the risk gate caps — a precheck cancellation and
    // a table merge.
    internal const string PrecheckCancelRisk = "precheck_cancel";
    internal const string MergeRiskDetail = "table_merge";

    private const string OtherSwitchesKey = "_ffoSwitches";
    private const string OtherHalfKey = "_ffoHalf";

    // ---------------- barcode scan + catalog index ----------------

    // Scan and SKU indexes built from the shown menu and the scan locale, so
    // the two never disagree about what a code means.
    private InventoryIndex _scanSource;
    private InventoryIndex _scanIndex;
    private InventoryIndex _skuIndex;
    private (string Locale, HashSet<string> Accts)? _serialSeen;
    private bool _serialHost;

    // Nonzero while an offline pay sale's own work is in flight.
    private int _offlinePayBusy;

    private const string UncategorizedId = "__uncat__";

    public static string UncategorizedCategoryId => UncategorizedId;

    // ---------------- menu loading (load core) ----------------

    // The RAW chain menu, keyed by the location it was fetched for.
    private CdnMenu? _rawMenu;
    private string? _rawMenuLocationId;

    // The day the shown menu's prices were computed for; "" = none applied.
    private string _pricedDate = "";

    // Background workers: a re-load cancels and replaces the previous run.
    private BackgroundJob? _menuLoad;
    private BackgroundJob? _viewLoad;  // warm + visit loads.
                                       // Draft-save worker — cancel-then-
                                       // replace per ticket key: a rapid edit
                                       // supersedes the prior send.
    private BackgroundJob? _draftSave;

    // Table-taking session epoch: bumped by every supersede path. An async
    // table create/assign captures this value and re-checks it before
    // committing.
    private long _takingSession;

    // Scan-as-tap advisory: an info note, not a ticket-blocking error.
    // Non-null while the last scan was an alcohol code.
    private string? _egaisTapNotice;

    // Menu option names translated to the current locale.
    private PosMenuNameSnapshot? _menuNames;
    private PosMenuNameSnapshot? _prevMenuNames;

    // ---------------- snapshot-switch render latch ----------------

    // Walk depth guard: a dictionary chain nested deeper than this is treated
    // as unequal (and hence shown). No menu payload comes near 32 levels.
    private const int ContentEqualMaxDepth = 32;

    // The menu last pushed into the caller, with its inputs kept so an equal
    // rebuild can be skipped and a real change still redressed.
    private ShownMenuMemo? _shownMenu;

    // ---------------- scope-cycle push memo ----------------

    // Push memo for the shown-menu apply: consecutive scopes usually render
    // the same menu+names+prices, and re-applying them would re-render.
    private MenuNames? _appliedMenuNames;

    private CdnMenu? _appliedShownMenu;

    private IReadOnlyDictionary<string, ScanProduct>? _appliedPriceMirrors;

    private CdnMenu? _appliedPricedMenu;

    private LocationInfo? _appliedLocation;

    private string? _appliedLocale;

    // ---------------- open-bill model ----------------

    // Tab-name length cap.
    public const int TabNameMax = 60;

    // Carried-over lines + their append cursor, applied once the stream head
    // lands.
    private (string SourceOrderId, IReadOnlyList<TicketLine> Lines, string SourceUpdatedAtIso)? _visitAppend;

    private GiftCardLoadClient? _giftCardLoad;
    private MembershipsClient? _memberships;

    // Kitchen-reprint key last seen.
    private (string, KitchenReprint)? _kitchenReprintSeen;

    // Weigh-scale screens currently open.
    private int _weighScreens;

    // Age-check state for the menu and for the sale being paid.
    private AgeCheckMenu? _ageMenu;
    private (string, CdnMenu, AgeCheckMenu)? _agePayMenu;
    private long _agePayToken;
    private (string, string)? _agePayOrder;

    // ---------------- order-type choice ----------------

    public PosChoiceMemoryBook? ChoiceMemory { get; set; }

    private void ApplyAutoTable(TableCode? table)
    {
        if (PosWriteGate.Current.Frozen)
            return;
        string? autoTable = ChoiceAutoTable();
        if (autoTable == null)
            return;

        TakingUi taking = T;
        LocationInfo? loc = taking.Location;
        IReadOnlyList<PosCustomOrderType> customs = PosOrderTypes.NativeCustomChoices(loc?.OrderTypes, taking.CustomOrderType);
        var state = new PosChoiceAutoTableState(
            PosOrderTypes.ChoiceValue(taking.OrderType, taking.CustomOrderType),
            taking.TargetOrder is null,
            taking.Lines.Count == 0,
            taking.OrderTypeTouched,
            taking.OrderTypeAutoFrom);
        var opts = new PosChoiceAutoTableOpts(autoTable)
        {
            Valid = loc is null ? null : OrderTypeChoices(loc),
            Bases = customs.ToDictionary(c => PosOrderTypes.ChoiceValue(c.Base, c), c => c.Base, StringComparer.Ordinal),
            Locked = taking.OrderTypeLocked,
        };

        var (next, action) = PosChoiceButtons.AutoTableStep(state, "table", table?.Id, opts);
        if (action != PosChoiceAutoTableAction.Apply)
            return;
        // OrderTypeAutoFrom is recorded only when the switch really applied. UndoAutoTable then
        // never restores a type that was not replaced.
        if (SelectOrderType(next.Value) != PosOrderTypeSelect.Applied)
            return;
        SetTaking(x => x with { OrderTypeAutoFrom = next.MarkFrom });
    }

    public PosOrderTypeSelect UndoAutoTable()
    {
        // With no auto-switch recorded, undo is a Noop. The mark is cleared below even if the
        // restore fails, so a second undo is also a Noop.
        string? from = T.OrderTypeAutoFrom;
        if (from == null)
            return PosOrderTypeSelect.Noop;
        PosOrderTypeSelect result = SelectOrderType(from);
        // Marking the type as touched makes the restored choice count as the cashier's own.
        SetTaking(x => x with { OrderTypeTouched = true, OrderTypeAutoFrom = null });
        return result;
    }

    public PosOrderTypeSelect ChooseOrderType(string choice)
    {
        PosOrderTypeSelect result = SelectOrderType(choice);
        if (result == PosOrderTypeSelect.Applied)
        {
            // A manual pick drops the auto-table mark, so a later undo cannot revert the cashier's
            // choice.
            SetTaking(x => x with { OrderTypeTouched = true, OrderTypeAutoFrom = null });

            PosChoiceMemoryBook? memory = ChoiceMemory;
            // The choice is remembered only after it applied, and never while writes are frozen.
            if (memory != null && !PosWriteGate.Current.Frozen)
            {
                TakingUi taking = T;
                memory.Select("orderType", PosOrderTypes.ChoiceValue(taking.OrderType, taking.CustomOrderType), ChoiceRemember("orderType"), NowIso());
            }
        }
        return result;
    }

    public static IReadOnlyList<string> OrderTypeChoices(LocationInfo loc)
    {
        // The order is fixed: dine-in, pickup, then the location's native custom types. Delivery
        // appears only if a custom type yields it.
        return
        [
            "dine-in",
            "pickup",
            .. PosOrderTypes.NativeCustomChoices(loc.OrderTypes, null).Select(c => PosOrderTypes.ChoiceValue(c.Base, c)),
        ];
    }

    private void ApplyRememberedOrderType(LocationInfo loc)
    {
        PosChoiceMemoryBook? memory = ChoiceMemory;
        // Recall happens only in "shift" remember mode.
        if (memory == null || PosWriteGate.Current.Frozen || ChoiceRemember("orderType") != "shift")
            return;

        string? remembered = memory.RecallForNewTicket("orderType", OrderTypeChoices(loc));
        // A remembered dine-in is skipped, and so is a remembered delivery below. Either way the
        // ticket keeps its current order type.
        if (remembered == null || remembered == "dine-in")
            return;

        IReadOnlyList<PosCustomOrderType> customs = PosOrderTypes.NativeCustomChoices(loc.OrderTypes, null);
        PosOrderTypeChoice parsed = PosOrderTypes.ParseOrderTypeChoice(remembered, customs);
        if (parsed.Base == "delivery")
            return;

        // This writes Taking directly instead of going through SelectOrderType, so
        // OrderTypeTouched and OrderTypeAutoFrom stay as they were.
        Taking.Value = T with
        {
            OrderType = parsed.Base,
            CustomOrderType = PosOrderTypes.CustomTypeForBase(parsed.Custom, parsed.Base),
        };
    }

    public void OnChoiceMemoryEvent(PosChoiceMemoryEvent ev)
    {
        // The scope is read before Apply so the change can be detected afterwards.
        PosChoiceScope? before = ChoiceMemory?.State.Scope;
        ChoiceMemory?.Apply(ev);

        // A shift close always clears the sticky choices. Operator, location and workspace events
        // clear them only when the memory scope actually changed, or when there was no scope
        // before. A missing memory book counts as no scope.
        bool clearSticky = ev.Type switch
        {
            "shiftClose" => true,
            "operator" or "location" or "workspace" => before is null || ChoiceMemory?.State.Scope != before,
            _ => false,
        };
        if (clearSticky)
            StickyLast.Value = Array.Empty<PosStickyChoice>();
    }

    // ---------------- created items ----------------

    public bool ApplyCreatedItem(BarcodeNewItem item, string code, string categoryId)
    {
        CdnMenu? raw = _rawMenu;
        if (raw is null || string.IsNullOrWhiteSpace(item.Id))
            return false;

        string? locationId = Taking.Value.Location?.Id;
        // The item is added only to the raw menu of the current location. A raw menu with no
        // recorded location is accepted.
        if (locationId == null || (_rawMenuLocationId != null && _rawMenuLocationId != locationId))
            return false;

        // Clearing the memo forces the rebuilt menu to be pushed instead of being skipped as
        // equal.
        _shownMenu = null;
        ApplyMenu(
            PosBarcodeUnknownMenu.WithItem(raw, item, categoryId == UncategorizedId ? null : categoryId),
            Taking.Value.MenuCachedAtMs,
            _rawMenuLocationId);
        // The barcode is bound only after the menu contains the new item.
        ApplyBarcodeBind(code, item.Id, true);
        return true;
    }

    // ---------------- in-hall bill picker ----------------

    public IReadOnlyList<OrderSummary> OpenBills(string? locationId)
    {
        // A null or empty locationId lists open bills from every location.
        return _orders.Orders.Orders
            .Where(o => PosStaleBills.IsOpenBill(o, false)
                && (string.IsNullOrEmpty(locationId) || o.LocationId == locationId))
            .ToList();
    }

    public BillScanCheck? BillScanOf(string code)
    {
        // A code that does not parse as a bill code yields null rather than a check.
        string? key = BillScanCode.Parse(code);
        if (key == null)
            return null;

        TakingUi taking = T;
        // Without a taking location, the orders list's own location filter is used. If both are
        // empty, every location is searched.
        string? locId = taking.Location?.Id ?? _orders.Orders.LocationFilter;
        OrderSummary? scanned = BillScanCode.Find(
            _orders.Orders.Orders.Where(o => string.IsNullOrEmpty(locId) || o.LocationId == locId).ToList(),
            key,
            o => o.OrderId);
        OrderSummary? current = taking.Active ? taking.TargetOrder : null;

        // These count as unsaved: a submit in flight, a new ticket with lines, a draft with lines,
        // or an existing bill with edited fields. Any of them blocks merging into the current
        // bill.
        bool unsaved = taking.Active
            && (taking.Submitting
                || (current is null && taking.Lines.Count > 0)
                || (taking.DraftMode && taking.Lines.Count > 0)
                || (current is not null && taking.FieldsChanged));
        // The current bill takes a merge only when it is saved, holds at least one new or sent
        // line, and is still open.
        bool currentMergeable = current is not null
            && !unsaved
            && (taking.Lines.Count > 0 || taking.SentLines.Count > 0)
            && PosStaleBills.IsOpenBill(current, false);

        return new BillScanCheck(
            BillScanCode.Action(
                scanned?.OrderId,
                scanned is not null && PosStaleBills.IsOpenBill(scanned, false),
                current?.OrderId,
                currentMergeable),
            scanned,
            current,
            unsaved);
    }

    public async Task<MoveLinesOutcome> MergeScannedBillAsync(OrderSummary scanned, OrderSummary current, CancellationToken ct = default)
    {
        MoveSource source = await LoadMoveSourceAsync(scanned, ct);
        if (source.Block is { } block)
            return new MoveLinesOutcome.Blocked(block);

        // Lines with zero or negative quantity are not moved. If nothing remains, the scan is
        // reported as Stale.
        List<MoveRef> refs = source.Lines
            .Where(l => l.Quantity > 0d)
            .Select(l => new MoveRef(l.LineId, l.Quantity))
            .ToList();
        if (refs.Count == 0)
            return new MoveLinesOutcome.Stale();

        string label = BillScanCode.Label(current.OrderNumber, current.OrderId);
        MoveLinesOutcome outcome = await MoveLinesAsync(scanned, refs, new MoveTarget.Order(current.OrderId, label), ct);

        TakingUi taking = T;
        // After Done or SourceFailed, the current bill is reloaded, but only if it is still the
        // one being edited. Order ids are compared case-insensitively.
        if ((outcome is MoveLinesOutcome.Done or MoveLinesOutcome.SourceFailed)
            && taking.Active
            && string.Equals(taking.TargetOrder?.OrderId, current.OrderId, StringComparison.OrdinalIgnoreCase))
        {
            StartAddItems(current, null);
        }
        return outcome;
    }

    // ---------------- checkout settings ----------------

    public async Task<string?> PaySectionConfigureUrlAsync(string section, string locationId, string adminBase, string locale, CancellationToken ct = default)
    {
        // Sections without a configure modal return null before any location lookup is made.
        if (CheckoutPayOptions.ConfigureModal(section) == null)
            return null;
        string locParam = await LocParamAsync(locationId, ct);
        return CheckoutPayOptions.ConfigureUrl(adminBase, locale, locParam, section);
    }

    public bool CashRoundingHasPartials(OrderSummary o)
    {
        OrderFile? detail = DetailOf(o);
        // A bill with no loaded detail reports no partials.
        return detail is not null && PosCashRounding.HasPartials(detail);
    }

    // ---------------- fiscal device presence ----------------

    public bool? FiscalDevicePresent(string locationId)
    {
        // Returns null for a location never probed. A stored entry is returned whatever its age,
        // because this read applies no TTL.
        if (!_fiscalDevice.TryGetValue(locationId, out var entry))
            return null;
        var (present, _) = entry;
        return present;
    }

    // Probes the location's fiscal device at most once per TTL: a LAN status
    // reply or a cloud bridge reply counts as present; anything else leaves
    // presence unknown. Both outcomes are cached.
    public async Task<bool?> WarmFiscalDeviceAsync(string locationId, CancellationToken ct = default)
    {
        // Only the cached age decides here. A stale entry falls through to a fresh probe and is
        // overwritten below.
        if (_fiscalDevice.TryGetValue(locationId, out var cached))
        {
            var (cachedPresent, cachedAt) = cached;
            // A cached entry younger than the TTL is returned as is, even when it is null. An
            // unknown result is therefore not re-probed until the TTL runs out.
            if (_time.GetUtcNow() - cachedAt < FiscalDeviceTtl)
                return cachedPresent;
        }

        bool? present = null;

        var lanStatus = _s.Fiscal.LanStatus;
        if (lanStatus != null)
        {
            // The catch filter lets an OperationCanceledException through only when the caller's
            // token asked for it. A cancellation from inside the bridge, such as a timeout, is
            // swallowed as "unknown".
            try
            {
                // Only a JSON object reply counts as present. Null or any other node leaves
                // presence unknown, and the cloud bridge is still tried.
                if (await lanStatus(locationId, ct) is JsonObject)
                    present = true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // An unreachable LAN bridge leaves presence unknown.
            }
        }

        // The cloud bridge is asked only when the LAN probe did not confirm the device. A LAN hit
        // never costs a cloud round trip.
        if (!present.HasValue)
        {
            IHardwareCommands? cloud = _s.Fiscal.Cloud;
            if (cloud != null)
            {
                try
                {
                    if (await cloud.SendAsync(locationId, "fiscal.status", new JsonObject(), AdvanceCapsTimeout, ct) is JsonObject)
                        present = true;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // An unreachable cloud bridge leaves presence unknown.
                }
            }
        }

        // Both present and unknown are stamped with the probe time. A cancelled probe throws
        // before this line, so it leaves the cache untouched.
        _fiscalDevice[locationId] = (present, _time.GetUtcNow());
        return present;
    }
}
