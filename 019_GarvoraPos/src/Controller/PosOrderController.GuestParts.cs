using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Orders.Signals;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Scan;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    /// <summary>
    /// The order file as this terminal's ticket shows it. When the ticket holds
    /// a different order, the file itself. When a file line is missing from the
    /// ticket or its quantity differs, null. Otherwise the file with the
    /// ticket's extra lines added.
    /// </summary>
    internal static OrderFile? LocalPaper(OrderFile card, OrderSummary o, TakingUi t)
    {
        // A ticket showing another order, or none, says nothing about this file, so the file is
        // returned unchanged.
        OrderSummary? target = t.TargetOrder;
        if (target == null || !string.Equals(target.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase))
            return card;

        // In draft mode only lines already sent count. Cancelled and rejected lines are ignored,
        // and the first line wins when a LineId repeats.
        Dictionary<string, TicketLine> local = (t.DraftMode ? t.SentLines : t.Lines)
            .Where(l => !string.IsNullOrWhiteSpace(l.LineId)
                && l.WorkflowStatus is not ("cancelled" or "rejected"))
            .GroupBy(l => l.LineId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        HashSet<string> known = new(StringComparer.Ordinal);
        foreach (OrderItem item in BillBuilder.ActiveItems(card))
        {
            // Any active file line the ticket lacks means the ticket is out of step, so null is
            // returned rather than a guessed merge.
            if (string.IsNullOrWhiteSpace(item.LineId) || !local.TryGetValue(item.LineId, out TicketLine? ticketLine))
                return null;
            // Quantities are doubles, so they are compared with a small tolerance instead of ==.
            if (Math.Abs(ticketLine.Quantity - item.Quantity) > 1e-9) return null;
            known.Add(item.LineId);
        }
        // Ticket lines that match no active file line are the ones still to be shown on the file.
        List<TicketLine> missing = local.Values.Where(l => !known.Contains(l.LineId)).ToList();
        // With nothing extra, the caller gets the same instance back, not a copy.
        if (missing.Count == 0) return card;

        // Ticket-only lines are added to a copy of the file.
        OrderFile patched = card with { };
        List<OrderItem> items = new();
        // A file item sharing a LineId with a ticket-only line is dropped, so the ticket's version
        // replaces it and the line never appears twice.
        items.AddRange(card.Items.Where(i => string.IsNullOrWhiteSpace(i.LineId)
            || !missing.Any(m => m.LineId == i.LineId)));
        items.AddRange(missing.Select(TakingLogic.ToOrderItem));
        // Items gets a new list, so card.Items is left as it was.
        patched.Items = items;
        return patched;
    }

    private (IReadOnlyList<GuestCheck.Line> Guests,
        IReadOnlyDictionary<string, ReceiptItemInput?> ByLine) GuestLines(OrderFile file)
    {
        IReadOnlyDictionary<string, string> optionNames = _orders.Orders.MenuNames.Options;
        List<OrderItem> active = BillBuilder.ActiveItems(file)
            .Where(i => !string.IsNullOrWhiteSpace(i.LineId)).ToList();
        IReadOnlyList<ReceiptItemInput> receipt = Receipts.FromOrderItems(active,
            id => optionNames.GetValueOrDefault(id) ?? id, _o.Locale);
        Dictionary<string, ReceiptItemInput?> byLine = new();
        // Receipt inputs are paired with items by position. Items past the shorter list get no
        // entry and fall back to their own name below.
        for (int i = 0; i < active.Count && i < receipt.Count; i++)
            byLine[active[i].LineId!] = receipt[i];
        IReadOnlyList<GuestCheck.Line> guests = GuestCheck.LinesOf(file,
            it => byLine.TryGetValue(it.LineId!, out ReceiptItemInput? ri) ? ri!.Name : it.ItemName ?? it.ItemId);
        return (guests, byLine);
    }

    /// <summary>
    /// Quote one guest's part without charging anything, so a terminal can SHOW the amount
    /// (cash: "give this much, then Pay") before money is taken.
    /// </summary>
    public async Task<GuestPartQuote> GuestPartQuoteAsync(
        OrderSummary o, int guestNo, CancellationToken ct = default)
    {
        OrderFile? file = await GuestCanonAsync(o, ct);
        if (file == null) return new GuestPartQuote.Refused(Texts.FlashActionFailed);
        string currency = CurrencyFor(o.LocationId);
        string? refusal = MergedBill.Refusal(o.Status, file, Texts.BillMergedRefused);
        if (refusal != null) return new GuestPartQuote.Refused(refusal);

        GuestCheck.Result check = GuestCheck.OfOrder(file, guestNo, currency);
        // A guest with nothing left to pay, including a zero or negative total, gets Empty before
        // any plan is built.
        if (check.Empty || check.Settled || check.TotalMinor <= 0) return new GuestPartQuote.Empty(check);

        PayQuote quote = PayCalc.Quote(file, currency);
        (IReadOnlyList<GuestCheck.Line> guests, IReadOnlyDictionary<string, ReceiptItemInput?> byLine) = GuestLines(file);
        GuestCheck.PartPlan plan = GuestCheck.Plan(check, guests,
            GuestCheck.ToMinor(quote.BillTotal), GuestCheck.ToMinor(quote.Tip), GuestCheck.Partials(file),
            Texts.FiscalServiceLine,
            id => byLine.GetValueOrDefault(id)?.Options,
            id => byLine.GetValueOrDefault(id)?.ItemId,
            id => byLine.GetValueOrDefault(id)?.MinUnitPrice);
        // When the part would clear the whole remainder, the caller is pointed at a full payment
        // instead of a part.
        if (plan.Covers) return new GuestPartQuote.WholeRemainder(check);

        if (GuestPartGate.Blocked(file) != null) return new GuestPartQuote.Blocked(check);

        // Only a RU marking country needs the inventory index, so elsewhere the check is skipped.
        string? ruRefusal = null;
        if (RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country))
            ruRefusal = await GuestPartRuRefusalAsync(o, file, check, ct);
        if (ruRefusal != null) return new GuestPartQuote.Refused(ruRefusal);

        // Reconciliation is only queried when that hook is set.
        if (_s.PaymentUnreconciled != null && await PaymentUnreconciledAsync(o.OrderId, ct))
            return new GuestPartQuote.Refused(Texts.SyncPaymentUncertain);

        // A file without partials yields an empty list, never null.
        return new GuestPartQuote.Ready(check, plan, file.PosPayment?.Partials ?? new List<OrderPartialPayment>());
    }

    /// <summary>RU lines of one part bill: marked SKUs split across parts, sale restrictions and marking caps.</summary>
    private async Task<string?> GuestPartRuRefusalAsync(
        OrderSummary o, OrderFile file, GuestCheck.Result check, CancellationToken ct)
    {
        InventoryIndex index = await _s.Products.InventoryIndexAsync(ct);
        Dictionary<string, OrderItem> byId = BillBuilder.ActiveItems(file)
            .Where(i => !string.IsNullOrWhiteSpace(i.LineId))
            .GroupBy(i => i.LineId!)
            .ToDictionary(g => g.Key, g => g.First());
        // A guest's part names order lines; each is matched back onto its order item.
        List<(OrderItem Line, double Qty)> mine = check.Refs
            .Where(r => byId.ContainsKey(r.LineId))
            .Select(r => (byId[r.LineId], r.Qty)).ToList();
        // A marked SKU must go on one receipt in full. Any part quantity other than the whole line
        // is refused, and each name is listed once.
        List<string> split = mine
            .Where(x => index.Ru.SkuRuFlags(x.Line.ItemId, x.Line.VariantId).RequiresCzMark
                && Math.Abs(x.Qty - x.Line.Quantity) > 1e-9)
            .Select(x => x.Line.ItemName ?? x.Line.ItemId).Distinct().ToList();
        if (split.Count > 0)
            return MarkingSplitRefusedTemplate.Replace(
                "{name}", string.Join(", ", split), StringComparison.Ordinal);

        string? local = RuSaleGate.SaleRefusalText(mine.Select(x => RuLineOf(x.Line)),
            index.Ru, true, Texts.EgaisSaleRefused, MarkScanRequiredTemplate,
            AlcoholRemoteSale.Of(file), Texts.AlcoholRemoteRefused);
        if (local != null) return local;
        // Marking caps are checked only after the local sale rules pass.
        return await MarkingCapsRefusalAsync(o.LocationId, MarkedNamesOf(mine.Select(x => x.Line)), false, ct);
    }

    /// <summary>
    /// Pre-check bill for what ONE guest owes, before money moves; null when the
    /// guest has no lines. Translated when both languages are given.
    /// </summary>
    public async Task<BillData?> GuestPrecheckBillAsync(
        OrderSummary o, int guestNo, string guestLabel, CancellationToken ct = default,
        ReceiptLang.Langs? langs = null, string? baseLang = null)
    {
        OrderFile? paper = await PaperCanonAsync(o, ct);
        if (paper == null) throw new InvalidOperationException(Texts.FlashActionFailed);
        string currency = CurrencyFor(o.LocationId);
        GuestCheck.Result check = GuestCheck.OfOrder(paper, guestNo, currency);
        // Only a guest with no lines gives null. A guest who has settled still gets a bill.
        if (check.Refs.Count == 0) return null;
        PayQuote quote = PayCalc.Quote(paper, currency);
        (IReadOnlyList<GuestCheck.Line> guests, IReadOnlyDictionary<string, ReceiptItemInput?> byLine) = GuestLines(paper);
        Dictionary<string, OrderItem> items = BillBuilder.ActiveItems(paper)
            .Where(i => !string.IsNullOrWhiteSpace(i.LineId))
            .GroupBy(i => i.LineId!).ToDictionary(g => g.Key, g => g.First());
        Dictionary<string, GuestCheck.Line> unit = guests.ToDictionary(l => l.LineId);
        // The bill quantity is what THIS guest owes, not what the stand sold —
        // one part's bill must never print the whole order's line.
        List<BillLine> lines = check.Refs.Where(r => items.ContainsKey(r.LineId))
            .Select(r => new BillLine(r.LineId, items[r.LineId].ItemName ?? items[r.LineId].ItemId, null, null,
                (int)Math.Round(r.Qty), items[r.LineId].SoldByWeight == true,
                unit.TryGetValue(r.LineId, out GuestCheck.Line l) ? BillMoney.Round2(l.UnitPrice * r.Qty) : 0d))
            .ToList();
        // The label joins the QR name, or else the tab name, with the guest label, e.g. "Table 4 ·
        // Guest 2". Blank parts are dropped, and the order number shows only when it is positive.
        BillData bill = new BillData(
            new BillHeader(LocationFor(o.LocationId)?.DisplayName ?? "",
                string.Join(" · ", new[] { string.IsNullOrWhiteSpace(paper.QrCodeName ?? o.QrCodeName)
                    ? (string.IsNullOrWhiteSpace(paper.TabName)
                        ? null : paper.TabName)
                    : paper.QrCodeName ?? o.QrCodeName, guestLabel }.Where(s => !string.IsNullOrWhiteSpace(s))),
                o.OrderNumber > 0 ? o.OrderNumber : null, null),
            currency, lines, check.SubtotalMinor / 100.0, 0d, check.ServiceFeeMinor / 100.0,
            check.TipMinor / 100.0, check.TotalMinor / 100.0, 0d,
            check.TotalMinor / 100.0, false, null, 0, null,
            check.TaxMinor / 100.0, quote.TaxCaption);
        // The bill is translated only when both langs and baseLang are given.
        return langs == null || baseLang == null
            ? bill
            : ReceiptLang.BillIn(bill, items.Values, _orders.Orders.MenuNames, langs, baseLang,
                LocationFor(o.LocationId)?.Language);
    }

    /// <summary>
    /// Charge exactly ONE guest's share of an order: the part's receipt is issued,
    /// then the part is recorded on the order (<c>posPayment.partials</c>) while the
    /// order stays open for the remaining guests. The receipt is keyed on <c>partId</c>.
    /// </summary>
    public async Task<GuestPartOutcome> PayGuestPartAsync(
        OrderSummary o, GuestPartQuote.Ready quote, string method, string partId,
        string? shiftId, string? cashierSub, ReceiptAudit audit, JsonObject? terminal = null,
        CancellationToken ct = default)
    {
        GuestCheck.PartPlan plan = quote.Plan;
        // For cash, the amount tendered is the part total and the change is 0.
        bool cash = method == "cash";
        // The fiscal keys come only from OrderId and partId, e.g. "A1_p2" and "rcp_A1_p2", so a
        // retry with the same partId sends the same keys.
        PosIssueInput input = new PosIssueInput(
            new IssueRemoteReceiptInput(
                _orders.OrderFolder(o.LocationId), o.OrderId, o.LocationId,
                plan.Items, plan.Subtotal, plan.ServiceFee, plan.Tip, plan.Total,
                method, CurrencyFor(o.LocationId),
                cash ? plan.Total : null, cash ? 0 : null,
                shiftId, cashierSub, null, null, Texts.FiscalServiceLine,
                new RestSaleFiscal(plan.FiscalItems, o.OrderId + "_" + partId, "rcp_" + o.OrderId + "_" + partId),
                20000, null, ReceiptTableLabel(o.QrCodeName, o.QrCode)),
            audit, terminal);
        PosReceiptResult issued;
        try
        {
            issued = await _issuer.IssuePartAsync(input, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "guest part: receipt failed");
            issued = new PosReceiptResult(null,
                new FiscalOutcome(false, false, ex.Message, null), false);
        }

        // The partial carries the issued receipt's id alongside the part.
        JsonObject partial = GuestCheck.PartJson(partId, plan, method, quote.Check,
            NowIso(), shiftId, issued.Receipt?.Id);
        SignalResult? wrote = null;
        try
        {
            // Only this part's partial is sent in the update.
            wrote = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(o.LocationId),
                o.OrderId, new JsonObject { ["posPayment"] = new JsonObject { ["partials"] = new JsonArray(partial) } }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "guest part: partial write failed");
        }
        // WriteFailed still carries the fiscal outcome, since a receipt may already have been
        // issued.
        if (wrote?.Success != true) return new GuestPartOutcome.WriteFailed(issued.Fiscal);

        // The refresh runs after 1.5 s, outside ct, and its errors are swallowed so they never
        // reach the caller.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500, CancellationToken.None);
            try { await _orders.RefreshAsync(); } catch (Exception) { }
        }, CancellationToken.None);
        return new GuestPartOutcome.Done(plan, issued.Fiscal);
    }

    /// <summary>Whether voiding is allowed right now (null = unknown).</summary>
    public bool? CanVoidNow => VoidPermissions.Invoke()?.CanVoid;

    /// <summary>
    /// Closed orders a cashier may reopen at the current location, newest first.
    /// </summary>
    public IReadOnlyList<OrderSummary> ReopenCandidates(int limit = 40)
    {
        // With no current location, orders from every location qualify.
        string? loc = T.Location?.Id;
        List<OrderSummary> all = new();
        all.AddRange(_orders.Orders.Orders
            .Where(o => (loc == null || o.LocationId == loc)
                && PosOrderLifecycle.IsClosed(o.Status))
            .OrderByDescending(o => o.UpdatedAt ?? o.SessionStart ?? "", StringComparer.Ordinal)
            .Take(limit));
        return all;
    }
}
