using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Pos.Design.Session;
using Garvora.Orders;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Money.StoreCredit;
using Garvora.Pos.Taking;
using Garvora.Orders.Taking;
using Garvora.Pos.Sync;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Controller;

/// <summary>POS line price change: the <c>priceOverride</c> writer.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Line price override. Reads back the canonical order, rewrites
    /// that one line.</summary>
    public async Task<CompResult> SetLinePriceAsync(
        FreePriceVerdict verdict, ReceiptApproval? approval = null,
        CancellationToken ct = default)
    {
        if (!verdict.Ok || verdict.Line is not { } v) return new CompResult(CompOutcome.Nothing);
        // Store-credit fiscal-first lock: a line-price rewrite pushes a new
        // order signal — fence it off while any saga awaits its knock.
        if (FiscalFirstLocked()) return new CompResult(CompOutcome.Nothing);
        TakingUi t = T;
        if (t.Submitting || t.Location is null) return new CompResult(CompOutcome.Nothing);

        string lineId = PosFreePrice.Str(v["lineId"]);
        double price = PosFreePrice.Num(v["itemPrice"]) ?? 0;
        JsonObject? mark = v["priceOverride"] as JsonObject;
        // Attribute a changed/added mark to the gate-verified actor.
        if (mark is not null && approval?.BySub is { Length: > 0 } app
            && PosFreePrice.Str(mark["approvedBy"]) is null)
            mark["approvedBy"] = approval.BySub;
        TicketLine? cur = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (cur is null || cur.IsCompanion) return new CompResult(CompOutcome.Nothing);

        // New ticket → local ticket line only.
        if (t.TargetOrder is null || t.DraftMode)
        {
            SetTaking(s => s with
            {
                Lines = s.Lines.Select(l => l.LineId != lineId ? l
                    : l with { ItemPrice = price, PriceOverride = (JsonObject?)mark?.DeepClone(), LineDiscount = mark is null ? null : cur.LineDiscount }).ToList()
            });
            lock (_compApprovals)
            {
                // Audit mark on THIS ticket only; clearing drops the record too
                // (it described a mark that no longer exists).
                if (mark is not null && approval?.BySub is { Length: > 0 })
                    _compApprovals[lineId] = approval;
                else if (mark is null || cur.LineDiscount is null) _compApprovals.Remove(lineId);
            }
            ScheduleDraftSave();
            return new CompResult(CompOutcome.Done);
        }

        // Existing order: item pushes need the live gate; the change
        // travels as a rewritten whole-order signal.
        var target = t.TargetOrder!;
        if (!_s.IsOnline()) return new CompResult(CompOutcome.Offline);
        if (!await _orders.EnsureWriterTrustAsync()) return new CompResult(CompOutcome.NoAccess, _orders.NoStaffAccessText);

        string folder = _orders.OrderFolder(target.LocationId);
        var canon = await CanonOrNullAsync(folder, target.OrderId, ct);
        if (canon is null) return new CompResult(CompOutcome.Offline);

        var rewritten = RewritePriceItems(canon, lineId, price, mark);
        if (rewritten is null) return new CompResult(CompOutcome.Gone);

        var fields = new JsonObject
        {
            ["items"] = rewritten,
            ["updatedAt"] = NowIso()
        };
        // Carry this ticket's approval record along with the rewritten items.
        if (mark is not null && approval is { BySub.Length: > 0 } app0)
            PosLineComp.PutLineApprovals(fields, new JsonObject { [lineId] = PosLineComp.ApprovalWire(app0) });
        // The check discount is recomputed against the new subtotal; its
        // approvals stay out of the pushed fields.
        var tickets = t.Lines.Select(l => l.LineId == lineId
                ? l with { ItemPrice = price, LineDiscount = mark is null ? null : cur.LineDiscount }
                : l).ToList();
        var mdOnLine = t.ManualDiscount;
        if (mdOnLine is not null)
            foreach (var kv in PosCheckDiscount.OrderFields(
                mdOnLine with { ApprovalBySub = null, ApprovalTicket = null }, Ticket.Subtotal(tickets), t.Currency))
                if (kv.Key != "posApprovals") fields[kv.Key] = kv.Value?.DeepClone();
        SignalResult res;
        try
        {
            if (PosWriteGate.Current.Refuses(PosWritePoint.OrderSignal, "SetLinePriceAsync"))
                res = PosWriteGate.RefusedSignal;
            else
                res = await _orders.Actions.UpdateOrderFieldsAsync(folder, target.OrderId, fields, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "line price override failed");
            return new CompResult(CompOutcome.Failed, ex.Message);
        }
        if (!res.Success)
            return new CompResult(CompOutcome.Failed, SyncErrorText(res.Error));

        SetTaking(s => s with
        {
            Lines = s.Lines.Select(l => l.LineId == lineId
                ? l with { LineDiscount = mark is null ? null : cur.LineDiscount }
                : l).ToList()
        });
        LaunchRefresh(RefreshAfterAppend);
        return new CompResult(res.DeliveryStatus == "pending" ? CompOutcome.Queued : CompOutcome.Done);
    }

    /// <summary>Shipped SKUs behind <paramref name="itemId"/>, ready for the
    /// taker's colour/size picker, or null when the item is not on the menu.
    /// Fetches the card fresh — a stale list can't offer a colour since sold.</summary>
    public async Task<PosSkuPickData?> GetSkuPickAsync(string? itemId, CancellationToken ct = default)
    {
        var item = MenuItem(itemId);
        if (item is null) return null;
        InventoryIndex? index = null;
        try { _skuIndex = index = await _s.Products.InventoryIndexAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { _o.OnError?.Invoke(ex, "sku index failed"); }
        var mirrors = index?.SkusByItem.GetValueOrDefault(itemId!) ?? Array.Empty<ScanProduct>();
        var card = await ItemCardAsync(itemId!, ct);
        var data = PosSkuPick.FromCard(card);
        if (!PosSkuPick.HasMatrix(data)) data = PosSkuPick.FromMirrors(item.Name, mirrors);
        var tr = PosSkuPick.Tr(_o.Locale);
        var choices = PosSkuPick.Choices(data, tr,
            stock => PosSkuPick.StockOf(stock, mirrors: mirrors));
        return new PosSkuPickData(itemId!, item.Name, data, choices);
    }
}
