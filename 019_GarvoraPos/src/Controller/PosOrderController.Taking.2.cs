/*
 * Turns an order's stored file into per-guest quotes, pre-bills and partial charges, and records
 * gift card, corporate account and guest-debt charges against an order. GuestPartQuoteAsync runs
 * the gates and yields a Ready quote, and PayGuestPartAsync charges that quote's plan.
 * GuestPrecheckBillAsync rebuilds the same guest lines and check for printing. Gift card parts and
 * corporate attributions are held in memory under the lower-cased order id and also sent to the
 * live order through UpdateOrderFieldsAsync; a failed send is reported through OnError, not
 * thrown. Debt charges and directory additions go to their own services, scoped by OwnerAsync.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

// Taking-side money seam: part-by-guest quote, pre-bill and payment, gift
// cards, corporate accounts and the guest-debt ledger.
public sealed partial class PosOrderController
{
    /*
     * The gates a guest's part runs through before it can be charged: an
     * unreadable order, a merged-bill refusal, an empty or settled guest
     * check, a plan that already covers the whole remainder, a blocked part,
     * the Russian EGAIS/marking/alcohol sale refusals and an unreconciled
     * payment.
     */
    public async Task<GuestPartQuote> GuestPartQuoteAsync(
        OrderSummary o,
        int guestNo,
        CancellationToken ct = default)
    {
        var file = await GuestCanonAsync(o, ct);
        // An unreadable order file is refused with the generic failure text before any currency or
        // check work is done.
        if (file is null) return new GuestPartQuote.Refused(Texts.FlashActionFailed);
        var currency = CurrencyFor(o.LocationId);
        // The merged-bill refusal comes before the guest check, so a merged order is refused even
        // when this guest has nothing left.
        var refused = MergedBill.Refusal(o.Status, file, Texts.BillMergedRefused);
        if (refused != null) return new GuestPartQuote.Refused(refused);

        var check = GuestCheck.OfOrder(file, guestNo, currency);
        // An empty, settled or non-positive check is reported as Empty rather than Refused, and
        // the check travels with it so the caller can still show the guest's state.
        if (check.Empty || check.Settled || check.TotalMinor <= 0)
            return new GuestPartQuote.Empty(check);
        // The whole-order quote supplies the bill total and tip, converted to minor units, so the
        // plan can tell whether this guest's part equals the entire remainder.
        var whole = PayCalc.Quote(file, currency);
        var (guestLines, byLine) = GuestLines(file);
        // The option, sale id and minimum price lookups resolve each line id through byLine; an
        // unknown id yields null.
        var plan = GuestCheck.Plan(
            check, guestLines, GuestCheck.ToMinor(whole.BillTotal), GuestCheck.ToMinor(whole.Tip),
            GuestCheck.Partials(file), Texts.FiscalServiceLine,
            options: id => byLine.GetValueOrDefault(id)?.Options,
            saleId: id => byLine.GetValueOrDefault(id)?.ItemId,
            minUnitPrice: id => byLine.GetValueOrDefault(id)?.MinUnitPrice);
        // When the plan already covers the whole remainder, the caller gets WholeRemainder instead
        // of a partial quote.
        if (plan.Covers) return new GuestPartQuote.WholeRemainder(check);
        var blocked = GuestPartGate.Blocked(file);
        if (blocked != null) return new GuestPartQuote.Blocked(check);
        // The Russian sale gate runs only when the location's country is a marking country; a
        // missing location passes a null country.
        if (RuSaleGate.IsRuMarkingCountry(LocationFor(o.LocationId)?.Country))
        {
            // Only this guest's own lines are checked, and a line without a name falls back to its
            // item id.
            var mine = check.Refs.Select(r => r.LineId).ToHashSet();
            var products = await _s.Products.InventoryIndexAsync(ct);
            var refusal = RuSaleGate.SaleRefusalText(
                file.Items.Where(i => mine.Contains(i.LineId))
                    .Select(i => new RuSaleLine(i.ItemId, i.VariantId, i.ItemName ?? i.ItemId)),
                products.Ru, remote: true, Texts.EgaisSaleRefused, Texts.MarkingSaleRefused,
                alcoholFiscalMode: AlcoholRemoteSale.Of(file), alcoholFiscalRefused: Texts.AlcoholRemoteRefused);
            if (refusal != null) return new GuestPartQuote.Refused(refusal);
        }
        // A prepay-uncertain order is refused as well.
        if (_s.PaymentUnreconciled is not null
            && await PaymentUnreconciledAsync(o.OrderId, ct))
            return new GuestPartQuote.Refused(Texts.SyncPaymentUncertain);
        // The Ready quote carries the partials already on the order, or an empty list when there
        // are none.
        return new GuestPartQuote.Ready(check, plan, file.PosPayment?.Partials ?? new List<OrderPartialPayment>());
    }

    /*
     * The guest's pre-bill, built from the same guest lines the partial
     * charge uses, so the bill and the charged amount agree. Null when the
     * guest's part is already fiscal. langs null → no third language.
     */
    public async Task<BillData?> GuestPrecheckBillAsync(
        OrderSummary o,
        int guestNo,
        string guestLabel,
        CancellationToken ct = default,
        ReceiptLang.Langs? langs = null,
        string? baseLang = null)
    {
        var file = await GuestCanonAsync(o, ct);
        // Unlike the quote, the pre-bill throws on an unreadable file instead of returning a
        // refusal.
        if (file is null) throw new InvalidOperationException(Texts.FlashActionFailed);
        var currency = CurrencyFor(o.LocationId);
        var check = GuestCheck.OfOrder(file, guestNo, currency);
        // No refs left means every part of this guest is already fiscal, so there is nothing to
        // bill.
        if (check.Refs.Count == 0) return null; // every part already fiscal — nothing to bill
        var whole = PayCalc.Quote(file, currency);
        var (guestLines, byLine) = GuestLines(file);
            // Unit prices come from the same guest lines the partial charge uses, keyed by line
            // id.
            var units = guestLines.ToDictionary(l => l.LineId);
        // Items with a blank line id are dropped, and only the first active item per line id is
        // kept.
        var items = BillBuilder.ActiveItems(file)
            .Where(i => !string.IsNullOrWhiteSpace(i.LineId))
            .GroupBy(i => i.LineId!)
            .ToDictionary(g => g.Key, g => g.First());
        // Refs whose line has no active item are skipped; each printed line uses the guest's
        // quantity and the guest-line unit price.
        var lines = check.Refs
            .Where(r => items.ContainsKey(r.LineId))
            .Select(r =>
            {
                var item = items[r.LineId];
                return BillBuilder.OrderLine(item, currency, units[r.LineId].UnitMinor, r.Quantity);
            })
            .ToList();
        // The table label prefers the QR code name from the file, then from the summary, then the
        // tab name, and is null when all are blank.
        var table = string.IsNullOrWhiteSpace(file.QrCodeName ?? o.QrCodeName)
            ? (string.IsNullOrWhiteSpace(file.TabName) ? null : file.TabName)
            : file.QrCodeName ?? o.QrCodeName;
        // Number joins the non-blank table and guest labels with " · ", for example "T5 · Guest
        // 2"; the order number is shown only when positive.
        var header = new BillHeader(
            VenueName: LocationFor(o.LocationId)?.DisplayName ?? "",
            Number: string.Join(" · ", new[] { table, guestLabel }.Where(s => !string.IsNullOrWhiteSpace(s))),
            OrderNumber: o.OrderNumber > 0 ? o.OrderNumber : null,
            TableName: null);
        // Minor amounts are divided by 100 for the bill, so 1250 becomes 12.5; discount and bonus
        // are zero, and ToPay equals Total.
        var totalMajor = check.TotalMinor / 100.0;
        var data = new BillData(
            header, currency, lines,
            Subtotal: check.SubtotalMinor / 100.0,
            Discounted: 0.0,
            Service: check.ServiceFeeMinor / 100.0,
            Tip: check.TipMinor / 100.0,
            Total: totalMajor,
            BonusToPay: 0.0,
            ToPay: totalMajor,
            IsRemote: false,
            Refund: null,
            NonCash: 0.0,
            GuestDiffs: null,
            Tax: check.TaxMinor / 100.0,
            TaxCaption: whole.TaxCaption);
        // The bill is translated only when both langs and baseLang are given; otherwise the
        // base-language data is returned.
        return langs is not null && baseLang is not null
            ? ReceiptLang.BillIn(data, items.Values, _orders.Orders.MenuNames, langs, baseLang)
            : data;
    }

    /*
     * Part-by-guest payment: one receipt over the guest's items, then the
     * partial is written to the order's posPayment.partials. A failed
     * receipt is reported and carried as a failed fiscal outcome.
     */
    public async Task<GuestPartOutcome> PayGuestPartAsync(
        OrderSummary o,
        GuestPartQuote.Ready quote,
        string method,
        string partId,
        string shiftId,
        string? cashierSub,
        ReceiptAudit audit,
        JsonObject? terminal = null,
        CancellationToken ct = default)
    {
        var plan = quote.Plan;
        // For cash the received amount equals the plan total and the card amount is 0; for any
        // other method both are left null.
        var cash = method == "cash";
        // The fiscal order id and sale id are suffixed with partId so each part gets its own ids,
        // for example order A1 and part p2 give A1_p2 and rcp_A1_p2.
        var input = new PosIssueInput(
            new IssueRemoteReceiptInput(
                OrderFolder: _orders.OrderFolder(o.LocationId),
                OrderId: o.OrderId,
                LocationId: o.LocationId,
                Items: plan.Items,
                Subtotal: plan.Subtotal,
                ServiceFee: plan.ServiceFee,
                Tip: plan.Tip,
                Total: plan.Total,
                Method: method,
                Currency: CurrencyFor(o.LocationId),
                CashReceived: cash ? plan.Total : null,
                CardPaid: cash ? 0.0 : null,
                ShiftId: shiftId,
                CashierSub: cashierSub,
                Discount: null,
                Shares: null,
                ServiceName: Texts.FiscalServiceLine,
                FiscalItems: new RestSaleFiscal(
                    plan.FiscalItems,
                    OrderId: $"{o.OrderId}_{partId}",
                    SaleId: $"rcp_{o.OrderId}_{partId}"),
                TimeoutMs: 20_000,
                Terminal: null,
                QrCode: ReceiptTableLabel(o.QrCodeName, o.QrCode)),
            audit,
            terminal,
            StoredValue: null);
        PosReceiptResult issued;
        try
        {
            // A cancellation propagates, while any other failure becomes a failed FiscalOutcome
            // carrying the exception message, so the partial is still written.
            issued = await _issuer.IssuePartAsync(input, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "guest part: receipt failed");
            issued = new PosReceiptResult(null, new FiscalOutcome(false, false, ex.Message, null, null),
                false, null, null, false);
        }

        // The receipt id is null when the receipt was not issued.
        var partial = GuestCheck.PartJson(partId, plan, method, quote.Check, NowIso(), shiftId, issued.Receipt?.Id);
        SignalResult? wrote = null;
        try
        {
            // The patch carries only this one partial under posPayment.partials.
            wrote = await _orders.Actions.UpdateOrderFieldsAsync(_orders.OrderFolder(o.LocationId), o.OrderId,
                new JsonObject { ["posPayment"] = new JsonObject { ["partials"] = new JsonArray(partial) } }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _o.OnError?.Invoke(ex, "guest part: partial write failed");
        }
        // A failed write returns WriteFailed with the fiscal outcome, so the caller can see that a
        // receipt may exist without a stored partial.
        if (wrote?.Success != true)
            return new GuestPartOutcome.WriteFailed(issued.Fiscal);
        // The refresh runs in the background after 1.5 seconds, ignores the caller's token and
        // swallows its own errors.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500, CancellationToken.None);
            try { await _orders.RefreshAsync(); } catch (Exception) { }
        }, CancellationToken.None);
        return new GuestPartOutcome.Done(plan, issued.Fiscal);
    }

    /*
     * Gift cards: the redeemed split lands through the same signal channel
     * every partial uses, so the close's row sum reconciles. A part is kept
     * only when something was redeemed; the signal is best-effort.
     */
    public async Task<GiftCardPreview> GiftCardLookupAsync(
        OrderSummary o,
        string code,
        CancellationToken ct = default) =>
        await _giftCards.LookupAsync(await OwnerAsync(ct), o.LocationId, code, CurrencyFor(o.LocationId), ct);

    /// <summary>
    /// Redeems first and records a part only when something was applied; the in-memory part stays
    /// even when the order signal fails.
    /// </summary>
    public async Task<GiftCardRedeemed> GiftCardRedeemAsync(
        OrderSummary o,
        GiftCardPreview card,
        long amountMinor,
        CancellationToken ct = default)
    {
        var res = await _giftCards.RedeemAsync(
            await OwnerAsync(ct), o.LocationId, o.OrderId, card.CardId, amountMinor, CurrencyFor(o.LocationId), ct);
        // A zero or negative applied amount returns the result with no part kept and no signal
        // sent.
        if (res.AppliedMinor <= 0) return res; // nothing redeemed
        var now = NowIso();
        // Last4 comes from the redeem result and falls back to the preview's.
        var part = GiftCards.Part(res.CardId, res.Last4 ?? card.Last4, res.AppliedMinor, now);
        // The key is lower-cased so GiftCardPartsOf finds the parts whatever the casing of the
        // order id.
        var key = o.OrderId.ToLowerInvariant();
        // The first part creates a one-element array; a later part is merged with the earlier
        // ones, and if the merge gives null only the new part is kept.
        _giftCardParts.AddOrUpdate(key,
            _ => new[] { part },
            (_, prev) => GiftCards.MergeParts(prev, new[] { part }) ?? new[] { part });
        SignalResult? wrote;
        try
        {
            wrote = await _orders.Actions.UpdateOrderFieldsAsync(
                _orders.OrderFolder(o.LocationId), o.OrderId,
                new JsonObject
                {
                    ["posPayment"] = new JsonObject
                    {
                        ["partials"] = new JsonArray(
                            StoredValueWire.GiftCardPartJson(part.Id, res.AppliedMinor, GiftCards.Last4Of(part), now)),
                    },
                }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A thrown send counts the same as an undelivered one.
            wrote = null;
        }
        // A failed send is only reported; the redeem result is still returned to the caller.
        if (wrote?.Success != true)
            _o.OnError?.Invoke(new InvalidOperationException(wrote?.Error ?? "no result"),
                "gift card part signal not delivered — rides with the payment");
        return res;
    }

    // Corporate account lookup for a scanned code.
    public async Task<CorporatePreview> CorporateLookupAsync(
        OrderSummary o,
        string code,
        CancellationToken ct = default)
        => await _corporate.LookupAsync(await OwnerAsync(ct), o.LocationId, code, ct);

    // The order's corporate attribution: null when unattributed.
    public OrderCorporate? CorporateOf(OrderSummary o)
    {
        // An attribution whose active amount is zero or less counts as none.
        var c = DetailOf(o)?.Corporate;
        return c is { ActiveMinor: > 0 } ? c : null;
    }

    public bool CorporateApplicable(OrderSummary o) => CorporateAccounts.CanApply(DetailOf(o));

    // The location's corporate fiscal mode, 'prepaid' when it has none.
    public string CorporateFiscalModeFor(string locationId) =>
        _orders.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.CorporateFiscal ?? "prepaid";

    /*
     * Redeems the employee's corporate account under an order-based
     * reference, keeps the attribution in memory and merges it into the
     * live order; the signal is best-effort.
     */
    public async Task<OrderCorporate> CorporateRedeemAsync(
        OrderSummary o,
        CorporatePreview preview,
        long amountMinor,
        CancellationToken ct = default)
    {
        // The redeem reference is derived from the order id, and the same reference is stored on
        // the attribution.
        var redeemRef = CorporateAccounts.RedeemRef(o.OrderId);
        var res = await _corporate.RedeemAsync(
            await OwnerAsync(ct), o.LocationId, preview.AccountId, amountMinor,
            redeemRef, $"POS {o.OrderId}", Actor()?.employeeId, ct);
        // Billing is postpaid when either the redeem result or the preview says so; otherwise it
        // is null.
        var corp = new OrderCorporate
        {
            AccountId = preview.AccountId,
            ClientName = preview.ClientName,
            EmployeeName = preview.EmployeeName,
            RedeemedMinor = res.RedeemedMinor,
            RedeemRef = redeemRef,
            Billing = res.Postpaid || preview.Postpaid ? "postpaid" : null,
        };
        // A later redeem on the same order replaces the stored attribution.
        _corporateApplied[o.OrderId.ToLowerInvariant()] = corp;
        SignalResult? wrote;
        try
        {
            wrote = await _orders.Actions.UpdateOrderFieldsAsync(
                _orders.OrderFolder(o.LocationId), o.OrderId,
                new JsonObject { ["corporate"] = CorporateAccounts.OrderPatch(corp) }, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            wrote = null;
        }
        // An undelivered signal is only reported; the attribution is still returned.
        if (wrote?.Success != true)
            _o.OnError?.Invoke(new InvalidOperationException(wrote?.Error ?? "no result"),
                "order.corporate signal not delivered — rides with the payment");
        return corp;
    }

    // The gift card parts held for the order, by id.
    public IReadOnlyList<OrderPartialPayment> GiftCardPartsOf(string orderId) =>
        _giftCardParts.GetValueOrDefault(orderId.ToLowerInvariant()) ?? Array.Empty<OrderPartialPayment>();

    // The guest-debt ledger's server read.
    public async Task<IReadOnlyList<DebtRecord>> LoadDebtLedgerAsync(
        string locationId,
        CancellationToken ct = default) =>
        await _debts.ListAsync(await OwnerAsync(ct), locationId, ct);

    /*
     * Records the order's amount as a guest debt and returns the ledger the
     * server sends back.
     */
    public async Task<IReadOnlyList<DebtRecord>> RecordDebtChargeAsync(
        OrderSummary o,
        DebtGuest guest,
        double amountMajor,
        IReadOnlyList<DebtRecord>? ledger,
        CancellationToken ct = default)
    {
        // The record id is derived from the order id, so a repeat charge for the same order finds
        // the existing row.
        var recordId = Debts.ChargeRecordId(o.OrderId);
        // Already charged — one debt, one row.
        if (ledger?.Any(r => r.Id == recordId) == true) return ledger;
        // The UTC time taken here supplies the record's date.
        var now = _time.GetUtcNow();
        // A blank name is stored as null, otherwise trimmed; the note reads POS followed by the
        // order number, for example "POS #57", or by the order id when the number is not positive.
        var rec = new DebtRecord
        {
            Id = recordId,
            Phone = Debts.NormalizePhone(guest.Phone),
            Name = string.IsNullOrWhiteSpace(guest.Name) ? null : guest.Name.Trim(),
            Type = "debt",
            // The persisted amount is rounded to exactly 2 decimals.
            Amount = KotlinMath.RoundToLong(amountMajor * 100) / 100d,
            Note = "POS " + (o.OrderNumber > 0 ? "#" + o.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : o.OrderId),
            Date = now.UtcDateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            CreatedAt = NowIso(),
            OrderId = o.OrderId,
        };
        // Only the ledger from the server's reply is returned; the other part of the reply is
        // discarded.
        var (_, returned) = await _debts.AddAsync(
            await OwnerAsync(ct), o.LocationId, rec, ct);
        return returned;
    }

    // The guest directory read; empty when there is no directory.
    public async Task<IReadOnlyList<DirectoryGuest>> LoadGuestDirectoryAsync(CancellationToken ct = default) =>
        _s.Guests is { } dir ? await dir.LoadAsync(ct) : Array.Empty<DirectoryGuest>();

    // Adds a guest to the directory in the background; a blank phone is ignored.
    public void AddGuestToDirectory(string phone, string? name)
    {
        // The phone is normalised first, so input that normalises to empty is ignored.
        var p = Debts.NormalizePhone(phone);
        if (p.Length == 0 || _s.Guests is not { } dir) return;
        // The addition is launched without waiting, so the caller gets no result or error from it.
        Launch(async ct => await dir.AddManualAsync(p, name, ct));
    }
}
