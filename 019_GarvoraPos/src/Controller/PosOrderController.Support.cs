using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Pos.Scan;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

// The members the other parts of the controller call and no part declared: the refresh and cache
// timings, the empty defaults, and the small steps the taking, shift and refund paths share.
public sealed partial class PosOrderController
{
    // The order list is re-read a moment after a write, as the guest-part path does (1.5 s).
    private static readonly TimeSpan RefreshAfterCreate = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan RefreshAfterAppend = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan RefreshAfterMove = TimeSpan.FromSeconds(1.5);

    private static readonly TimeSpan FiscalDeviceTtl = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MergedCanonTimeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan AdvanceCapsTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan DraftSaveDebounce = TimeSpan.FromMilliseconds(400);
    private static readonly TimeSpan DemoZoneTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ItemCardMissTtl = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan MarkingCapsTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan PriceMirrorsMaxAge = TimeSpan.FromMinutes(5);

    private static readonly IReadOnlyDictionary<string, string> EmptyVariants = new Dictionary<string, string>();
    private static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> EmptyModifiers = new Dictionary<string, IReadOnlyList<string>>();
    private static readonly IReadOnlyDictionary<string, string> EmptyPrefixes = new Dictionary<string, string>();
    private static readonly IReadOnlyDictionary<string, string?> EmptyTileEdits = new Dictionary<string, string?>();

    private const string VoidRetainGateError = "void_retain_gate";
    private const string VoidAdminGateError = "void_admin_gate";

    /// <summary>The items a category shows as tiles: hidden items and items sold only as a
    /// companion stay off the grid.</summary>
    private static List<Garvora.Orders.Hall.CdnMenuItem> LiveItems(IReadOnlyList<Garvora.Orders.Hall.CdnMenuItem> items) =>
        [.. items.Where(i => i.Status != "hidden" && !CompanionLines.IsCompanionOnly(i.ItemType))];

    /// <summary>The operator's role permissions as the void rules read them.</summary>
    private Garvora.Orders.Taking.RolePermissions? VoidRights() => VoidPermissions() is { } p
        ? new(p.MaxDiscountPercent, p.CanVoid, p.CanRefundWithoutReceipt, p.CanApprove)
        : null;

    /// <summary>A void answer the gate superseded (a newer ask took its place) comes back empty.</summary>
    private static bool IsSuperseded(VoidMeta? meta) => meta is null;

    /// <summary>Takes a line off the ticket, and off the live order when the ticket targets one.</summary>
    private void ApplyLineRemoval(string lineId, VoidMeta? meta)
    {
        var t = T;
        if (t.Lines.All(l => l.LineId != lineId)) return;
        Taking.Value = t with { Lines = [.. t.Lines.Where(l => l.LineId != lineId)] };
        SyncRemoveIfTargeting(t, lineId, meta);
        ApplyCompanions();
        ScheduleDraftSave();
    }

    /// <summary>An applied coupon was checked for one order type and customer; once either
    /// changes it no longer holds and is taken off. A coupon read back from the order carries no
    /// check and stays.</summary>
    private void RecheckCoupon()
    {
        var t = T;
        if (t.Coupon is not { CheckedFor.Length: > 0 } coupon) return;
        if (coupon.CheckedFor != PosCoupon.ContextKey(t.OrderType, t.Customer?.Phone ?? ""))
            SetTaking(x => x with { Coupon = null });
    }

    // ---------------- live order lines ----------------

    private void SyncAppendIfTargeting(TicketLine line)
    {
        var t = T;
        if (t.TargetOrder is not { } target || t.DraftMode || t.Location is not { } loc) return;
        Launch(ct => SendNewLinesLiveAsync(loc, target, [line], [], ct));
    }

    private void SyncRemoveIfTargeting(TakingUi t, string lineId, VoidMeta? meta = null)
    {
        if (t.TargetOrder is not { } target || t.DraftMode || t.Location is not { } loc) return;
        var index = t.Lines.ToList().FindIndex(l => l.LineId == lineId);
        var removed = index >= 0 ? t.Lines[index] : null;
        Launch(ct => RemoveSentLineLiveAsync(t, loc, target, lineId, removed, index, meta, ct));
        _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "removeItem",
            new JsonObject { ["lineId"] = lineId, ["delete"] = true }));
    }

    private void SyncQuantityIfTargeting(TakingUi t, string lineId, double newQty, VoidMeta? meta = null)
    {
        if (newQty <= 0) { SyncRemoveIfTargeting(t, lineId, meta); return; }
        if (t.TargetOrder is not { } target || t.DraftMode || t.Location is not { } loc) return;
        var index = t.Lines.ToList().FindIndex(l => l.LineId == lineId);
        var before = index >= 0 ? t.Lines[index] : null;
        Launch(ct => ChangeSentLineQuantityLiveAsync(t, loc, target, lineId, before, index, newQty, meta, ct));
        _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "changeItemQuantity",
            new JsonObject { ["lineId"] = lineId, ["quantity"] = newQty }));
    }

    /// <summary>One draft line appended to the open order, stamped with the send's time.</summary>
    private Task<SignalResult> SendOneAsync(LocationInfo loc, OrderSummary? target, TicketLine line, string sentStamp,
        CancellationToken ct) =>
        _orders.Actions.AppendItemJsonAsync(loc.S3Prefix, target!.OrderId,
            (line.AddedAt is null ? line with { AddedAt = sentStamp } : line).ToOrderItemJson(), ct);

    // ---------------- shifts ----------------

    /// <summary>The shift as it stands after a cash movement the journal queued: the known shift
    /// (or a provisional one) with the movement appended, flagged pending.</summary>
    private async Task<CashShiftRecord> MovedOfflineAsync(string locationId, string shiftId, string operationId,
        CashMovementType type, double amount, string? reason, CancellationToken ct, SupplierPayout? payout)
    {
        var shift = await KnownShiftAsync(locationId, shiftId, ct) ?? ProvisionalShift(shiftId, locationId, 0d, null);
        var label = CashierLabel();
        var move = new CashMovement
        {
            Id = operationId,
            Type = CashMovementTypes.Wire(type),
            Amount = amount,
            Reason = reason,
            By = new CashierRef(_s.Staff()?.Sub ?? "", label.Length == 0 ? null : label),
            At = NowIso(),
            Category = payout?.Category,
            Counterparty = payout?.Counterparty,
            DocNumber = payout?.DocNumber,
        };
        return shift with { Movements = [.. shift.Movements, move], Pending = true };
    }

    // ---------------- fiscal corrections ----------------

    /// <summary>A major-unit amount in minor units (kopecks), rounded half away from zero.</summary>
    private static long MinorOf(double major) => KotlinMath.RoundToLong(major * 100d);

    /// <summary>One correction receipt body: the kind, the payments and the items of the sale.</summary>
    private static JsonObject CorrectionBody(string opId, string kind, JsonArray payments, JsonArray items, long amount) => new()
    {
        ["opId"] = opId,
        ["correctionKind"] = kind,
        ["correctionType"] = "self",
        ["amount"] = amount,
        ["items"] = items.DeepClone(),
        ["payments"] = payments.DeepClone(),
    };

    /// <summary>An orders-side approval carried over as the money-side one the risk journal takes.</summary>
    private static Garvora.Pos.Money.ReceiptApproval? MoneyApproval(Garvora.Orders.Taking.ReceiptApproval? a) => a is null ? null : new()
    {
        BySub = a.BySub, ByName = a.ByName, ByRole = a.ByRole, Kind = a.Kind, Detail = a.Detail,
    };

    /// <summary>A money-side approval carried over as the orders-side one the order payloads take.</summary>
    private static Garvora.Orders.Taking.ReceiptApproval? OrdersApproval(Garvora.Pos.Money.ReceiptApproval? a) => a is null ? null : new()
    {
        BySub = a.BySub, ByName = a.ByName, ByRole = a.ByRole, Kind = a.Kind, Detail = a.Detail,
    };

    // ---------------- refunds ----------------

    /// <summary>The registry phase of a refund: the refund receipt is recorded against the sale once.
    /// A 409 (more than is still refundable) fails the saga; an unanswered call leaves it uncertain.</summary>
    private async Task<RefundSaga> RefundRegistryPhaseAsync(RefundSaga saga, CancellationToken ct)
    {
        if (saga.RegistryAccepted) return saga;
        saga = PersistSaga(saga with { Registry = RefundStep.Sending });
        try
        {
            var refund = await _receipts.RefundReceiptAsync(new RefundReceiptInput
            {
                LocationId = saga.LocationId,
                OriginalReceiptId = saga.OriginalReceiptId,
                Full = saga.Full,
                Items = saga.Items,
                Reason = saga.Reason,
                RefundMethod = saga.Method,
                ShiftId = saga.ShiftId,
                Audit = saga.Audit,
                Restock = saga.Restock,
            }, ct, saga.RefundOpId);
            return PersistSaga(saga with { Registry = RefundStep.Done, RegistryCode = null, Refund = refund });
        }
        catch (RefundExceedsException ex)
        {
            PersistSaga(saga with { Registry = RefundStep.Failed, RegistryCode = ex.Message });
            throw;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            saga = PersistSaga(saga with { Registry = RefundStep.Uncertain, RegistryCode = ex.Message, Refund = saga.Refund ?? ProvisionalRefund(saga) });
            throw new RefundUncertainException(saga, ex);
        }
    }

    // ---------------- scan ----------------

    /// <summary>The scanned product's name as the menu shows it, else its catalog name or id.</summary>
    private string ScanProductName(Garvora.Pos.Scan.ScanProduct p) =>
        (p.MenuItemId is { } id ? MenuItem(id)?.Name : null) ?? p.Name ?? p.Id;

    /// <summary>A marked scan of an item already on the ticket as one unit without a code gives that
    /// line the code; the line's name is returned, or null when no such line exists.</summary>
    private string? AttachMarkToCodelessLine(ScanOutcome.AddMarkedLine am)
    {
        var line = T.Lines.FirstOrDefault(l => l.ItemId == am.Ref.ItemId && l.VariantId == am.Ref.VariantId
            && l.Quantity == 1 && (l.MarkingCode ?? LineMarkOf(l.LineId)) is null);
        if (line is null) return null;
        NoteLineMark(line.LineId, am.MarkingCode);
        return line.Name;
    }

    // ---------------- age check ----------------

    /// <summary>The verified age record is kept for the order and written onto it; no record, nothing written.</summary>
    internal void WriteAgeRecord(LocationInfo loc, string orderId, JsonObject? record)
    {
        if (record is null) return;
        _ageRecords[orderId.ToLowerInvariant()] = record;
        Launch(ct => _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, orderId, AgeCheckRules.OrderPatch(record), ct));
    }

    /// <summary>An item that needs an age check is noted to the cashier as it is added; the check
    /// itself runs when the order is paid.</summary>
    private void NoteAgeAdded(Garvora.Orders.Hall.CdnMenuItem item, IReadOnlyList<OrderComboSelection>? combo)
    {
        var t = T;
        if (t.Location is not { } loc || AgeSettingsFor(loc) is not { } settings) return;
        var line = new AgeCheckTicket.Line("", item.Id, item.Name,
            [.. (combo ?? []).Select(c => c.ItemId).Where(id => !string.IsNullOrEmpty(id))]);
        if (AgeCheckTicket.AgeOf(line, settings, AgeMenuOf(t)) is { } age)
            AgeCheck.Notify(AgeCheckTexts.Fill(AgeCheckTexts.Title, ("n", age)) + " · " + item.Name);
    }

    /// <summary>The ticket's lines, sent and unsent, as the age check reads them.</summary>
    private List<AgeCheckTicket.Line> AgeLinesOf(TakingUi t) =>
        [.. t.SentLines.Concat(t.Lines).Select(l => new AgeCheckTicket.Line(l.LineId, l.ItemId, AgeLineLabel(l),
            [.. l.ComboSelections.Select(c => c.ItemId).Where(id => !string.IsNullOrEmpty(id))], true, l.LineTotal))];

    /// <summary>The age gate before checkout: lines that need an age not yet confirmed in this
    /// taking ask the screen; false when the check is refused or no screen is there to ask.</summary>
    public async Task<bool> AgeGateAsync()
    {
        var t = T;
        if (t.Location is not { } loc || AgeSettingsFor(loc) is not { } settings) return true;
        var token = AgeToken;
        var prompt = AgeCheckTicket.Prompt(AgeLinesOf(t), settings, AgeMenuOf(t), AgeCheck.Confirmed(token), token);
        if (prompt is null) return true;
        if (!AgeCheck.HasHost) return false;
        return AgeCheckRules.Covers(await AgeCheck.AskAsync(prompt), prompt.MinAge);
    }

    /// <summary>The verified age record of the ticket, for the order it becomes; null when no age
    /// was needed or none was confirmed in this taking.</summary>
    public JsonObject? TicketAgeRecord()
    {
        var t = T;
        if (t.Location is not { } loc || AgeSettingsFor(loc) is not { } settings) return null;
        return AgeCheckRules.VerifiedRecord(AgeCheck.Confirmed(AgeToken),
            AgeCheckTicket.RequiredAge(AgeLinesOf(t), settings, AgeMenuOf(t)));
    }

    /// <summary>The classified menu of the location being taken; null for another location.</summary>
    private Task<AgeCheckMenu?> AgeMenuForAsync(LocationInfo loc, CancellationToken ct) =>
        Task.FromResult(T.Location?.Id == loc.Id ? AgeMenuOf(T) : null);
}
