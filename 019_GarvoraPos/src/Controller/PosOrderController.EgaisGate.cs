using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Money.FiscalFirst;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.RuSale;
using Garvora.Pos.Taking;
using Garvora.Pos.Scan;
using Garvora.Pos.Design.Session;
using Garvora.Core.Models;

namespace Garvora.Pos.Controller;

/// <summary>
/// The RU alcohol (EGAIS) gate on the till and the fiscal-first pending sales: refusal texts,
/// the buyer age screen, the EGAIS requisites patched onto receipt lines, and the pending rows'
/// store, punch and refund.
/// </summary>
public sealed partial class PosOrderController
{
    /// <summary>Item + FSM line id → the adapter's EGAIS line (portion + MRP floor derived here).</summary>
    private EgaisGateLine EgaisLineOf(OrderItem i, string locationId)
    {
        var (portionVolumeDal, vol) = PortionOf(i.ItemId, i.Variants, locationId);

        // Alcohol discount floor (MRP): the line's unit price
        var minUnitPrice = i.Quantity > 0 ? i.TotalPrice / i.Quantity : i.TotalPrice;
        // A zero or negative quantity makes the whole TotalPrice the unit floor instead of
        // dividing by zero. For example, 900 over quantity 3 gives a floor of 300. The second
        // tuple element from PortionOf is the menu-missing flag.
        return new EgaisGateLine(i.LineId, i.ItemId, i.VariantId, i.ItemName ?? i.ItemId, i.Quantity, LineFsmOf(i.LineId), portionVolumeDal, vol, minUnitPrice);
    }

    /// <summary>Portion volume (dal) the chosen variant(s) declare on the product card, + whether
    /// the volume can't be read from the POS menu cache.</summary>
    internal (int PortionVolumeDal, bool MenuMissing) PortionOf(string itemId, System.Collections.Generic.IReadOnlyDictionary<string, string>? variants, string locationId)
    {
        // No chosen variants means no portion, and the line is not flagged as missing from the
        // menu.
        if (variants is null || variants.Count == 0) return (0, false);
        var a = T;
        // The menu cache is read only when it belongs to the same location. Any other location
        // counts as menu-missing.
        var cdn = a.Location?.Id == locationId ? ScanGatesBuilder.MenuItemOf(a.Categories, itemId) : null;
        if (cdn is null) return (0, true);
        var vol = (CdnVariantGroup g) => g.Variants.Any(v => VolumeOf(v) > 0);
        // A group recognised as the volume group wins. Otherwise the first group with any positive
        // volume is used.
        var group = cdn.VariantGroups.FirstOrDefault(g => IsVolumeGroup(g) && g.Variants.Any(v => VolumeOf(v) > 0))
            ?? cdn.VariantGroups.FirstOrDefault(vol);
        if (group is null) return (0, true);
        // The card has a volume group but the line chose none, so the portion is 0 and the line is
        // not flagged as missing.
        if (!variants.TryGetValue(group.Id, out var chosen)) return (0, false);
        var variant = group.Variants.FirstOrDefault(v => v.Id == chosen);
        // An unknown chosen id gives 0. Fractional volumes round away from zero, so 2.5 becomes 3.
        return ((int)Math.Round(variant is not null ? VolumeOf(variant) : 0, MidpointRounding.AwayFromZero), false);
    }

    /// <summary>The sale context for the EGAIS check: the venue's local time, business type and
    /// settings (empty settings when unknown).</summary>
    private EgaisSaleContext EgaisContextOf(LocationInfo? loc, bool ageConfirmed, bool offline = false)
    {
        var localNow = EgaisLocalNow(loc);
        // A null location or a failing provider becomes empty settings, which the core refuses.
        var settings = loc is null ? null : SafeEgaisSettings(loc.Id);
        return new EgaisSaleContext(localNow, loc?.BusinessType, settings ?? new EgaisLocationSettings(null, null, null, false, false), ageConfirmed, offline);
    }

    /// <summary>The venue's own wall-clock "now" in its point-rules timezone; a missing/unknown zone
    /// falls back to the till's local clock.</summary>
    private DateTime EgaisLocalNow(LocationInfo? loc)
    {
        var utc = _time.GetUtcNow();
        var tz = loc?.PointRules?.Timezone;
        if (tz is { Length: > 0 })
        {
            // This is the wall-clock time in the venue zone, with the offset dropped. An unknown
            // or invalid zone id falls through to the till clock.
            try { return TimeZoneInfo.ConvertTimeBySystemTimeZoneId(utc, tz).DateTime; }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return _time.GetLocalNow().DateTime;
    }

    /// <summary>The settings provider, fail-closed: a throwing provider means unknown license /
    /// sale window → the core refuses (null → LicenseMissing / SaleBan).</summary>
    private EgaisLocationSettings? SafeEgaisSettings(string locationId)
    {
        try { return EgaisSettingsOf?.Invoke(locationId); }
        catch (Exception e) { _o.OnError?.Invoke(e, "egais settings failed"); return null; }
    }

    /// <summary>Operator-readable refusal lines from a check, or null when it clears. Kind-keyed so
    /// the text is locale-selectable.</summary>
    internal string? EgaisRefusalText(EgaisSaleCheck check, LocationInfo? loc)
    {
        // An empty refusal list is the only way this returns null.
        if (check.Refusals.Count == 0) return null;
        string Names(EgaisRefusal r) => string.Join(", ", r.Names);
        var parts = new List<string>();
        // There is one text per refusal, joined by spaces in the check's refusal order.
        foreach (var r in check.Refusals)
            parts.Add(r.Kind switch
            {
                EgaisRefusalKind.MarkMissing => EgaisText("PosEgaisScanMark", "{name} — scan the excise stamp (PDF417)", Names(r)),
                EgaisRefusalKind.EanMissing => EgaisText("PosEgaisEanMissing", "{name}: the product card has no EAN barcode — EGAIS needs it together with the excise stamp", Names(r)),
                EgaisRefusalKind.Portion => EgaisText("PosEgaisPortion", "{name}: pours from an opened bottle can't be sold on this till yet — ring them up on the web POS", Names(r)),
                EgaisRefusalKind.Tare => EgaisText("PosEgaisTare", "{name}: a glass can't be told from a whole bottle — set the bottle volume in the product card and the portion volume of the variant", Names(r)),
                EgaisRefusalKind.AlcCodeMissing => EgaisText("PosEgaisAlcCodeMissing", "{name}: the product card has no FSRAR alcohol code — the sale can't be recorded in EGAIS", Names(r)),
                EgaisRefusalKind.LicenseExpired => EgaisText("PosEgaisLicenseExpired", "{name}: the retail alcohol licence has expired ({date}) — the sale is prohibited", Names(r))
                    .Replace("{date}", (loc is null ? null : SafeEgaisSettings(loc.Id))?.LicenseExpiresAt ?? "", StringComparison.Ordinal),
                EgaisRefusalKind.SaleBanned => SaleBanText(loc),
                EgaisRefusalKind.AgeNotConfirmed => EgaisText("PosEgaisAgeRequired", "Confirm the buyer is 18 or older before selling alcohol", null),
                EgaisRefusalKind.Offline => EgaisOfflineTemplate.Replace("{name}", Names(r), StringComparison.Ordinal),
                EgaisRefusalKind.BelowMrc => EgaisText("PosEgaisBelowMrc", "{name}: the price is below the minimum retail price (MRP) — reduce the discount", Names(r)),
                // Unmapped kind: the safe default is the strictest operator prompt.
                _ => EgaisText("PosEgaisScanMark", "{name} — scan the excise stamp (PDF417)", Names(r)),
            });
        return string.Join(" ", parts);
    }

    private string SaleBanText(LocationInfo? loc)
    {
        // Settings are read again through the fail-closed provider, so a failure here yields the
        // ban window of empty settings.
        var settings = loc is null ? null : SafeEgaisSettings(loc.Id);
        var (a, b, _) = EgaisSale.SaleBanOf(loc?.BusinessType, settings ?? new EgaisLocationSettings(null, null, null, false, false));
        return EgaisText("PosEgaisSaleBanned", "Alcohol sales are prohibited from {from} to {to}", null)
            .Replace("{from}", a, StringComparison.Ordinal).Replace("{to}", b, StringComparison.Ordinal);
    }

    /// <summary>The till's one-time age screen (18+) for the order's alcohol lines. On accept it
    /// records the verification for the order.</summary>
    private async Task<bool> AskRuAlcoholAgeAsync(OrderFile file, string orderId, LocationInfo loc, RuSaleIndex ru, CancellationToken ct)
    {
        // With no host to show the screen, age can't be confirmed, so the sale stays blocked.
        if (!AgeCheck.HasHost) return false;
        var candidates = ActiveItems(file)
            .Where(i => ru.EgaisCardOf(i.ItemId, i.VariantId)?.IsAlcohol == true)
            .Select(i => new AgeCheckLineView(i.LineId, (i.ItemName ?? i.ItemId) + (i.Quantity != 1 ? " ×" + i.Quantity.ToString("0.###", CultureInfo.InvariantCulture) : ""), false, i.TotalPrice))
            .ToList();
        // An order without alcohol lines passes with no prompt and no record.
        if (candidates.Count == 0) return true;

        int minAge = 18;
        var from = candidates;
        // Negating the atomic counter gives every prompt a distinct negative id, even across
        // threads.
        var promptId = -System.Threading.Interlocked.Increment(ref _agePayToken);
        var id = orderId;
        // The order number is shown only when it prints as something other than empty or "0".
        var order = file.OrderNumber is { } n && n.ToString() is { Length: > 0 } s && s != "0" ? s : null;
        var prompt = new AgeCheckPrompt(minAge, from, promptId, id, order);
        _agePayOrder = (orderId, loc.Id);
        // Cancellation is honoured only before the prompt is shown. The prompt itself can't be
        // cancelled.
        ct.ThrowIfCancellationRequested();
        // A null record means the screen was declined or did not verify the 18 threshold.
        var rec = AgeCheckRules.VerifiedRecord(await AgeCheck.AskAsync(prompt).ConfigureAwait(false), minAge);
        if (rec is null) return false;
        // The key is lower-cased, like every _egaisChecks key, so casing differences in the order
        // id still match.
        _ruAlcoholAgeOk[orderId.ToLowerInvariant()] = 0;
        WriteAgeRecord(loc, orderId, rec);
        return true;
    }

    /// <summary>The requisites a gated order's receipt lines must carry: alcohol code, excise stamp,
    /// EAN and the per-line discount floor — patched onto the items, never rebuilt.</summary>
    internal IReadOnlyList<ReceiptItemInput> WithEgais(IReadOnlyList<ReceiptItemInput> items, string orderId)
    {
        // With no stored check, or an empty one, the caller gets the same list instance back.
        if (!_egaisChecks.TryGetValue(orderId.ToLowerInvariant(), out var check) || check.ByLineId.Count == 0) return items;
        var list = new List<ReceiptItemInput>();
        list.AddRange(items.Select(i =>
        {
            // Lines without an id, or without a gated result, pass through untouched.
            if (i.LineId is not { } id || !check.ByLineId.TryGetValue(id, out var r)) return i;
            // Discount floor: the larger of the recorded floor and the line's own; without a
            // recorded floor the line keeps its own.
            var floor = r.MinUnitPrice is { } saved ? Math.Max(saved, i.MinUnitPrice ?? 0) : i.MinUnitPrice;
            return i with
            {
                Egais = new EgaisItemRequisites(r.AlcCode, r.EgaisMark, r.Ean),
                MinUnitPrice = floor,
            };
        }));
        return list.AsReadOnly();
    }

    /// <summary>MRP defense-in-depth: the per-line allocation of the check discount must keep every
    /// alcohol line at/above its floor. Returns the operator text when the trial allocation would
    /// breach, else null.</summary>
    internal string? EgaisMrcAfterDiscountRefusal(IReadOnlyList<ReceiptItemInput> items, long checkDiscountMinor)
    {
        if (checkDiscountMinor <= 0 || !items.Any(i => i.Egais is not null && (i.MinUnitPrice ?? 0) > 0))
            return null;
        // A finite, non-negative LineTotal is used as is. Otherwise unit price times quantity is
        // used, with a quantity of 0 or less counted as 1.
        var targets = items.Select(it =>
            double.IsFinite(it.LineTotal) && it.LineTotal >= 0 ? MinorOf(it.LineTotal)
            : BillMoney.RoundLong(MinorOf(it.UnitPrice) * (it.Qty > 0 ? it.Qty : 1))).ToList();
        // The floor covers the whole line, unit floor times quantity, so 300 × 2 gives 600 before
        // the minor-unit conversion.
        var floors = items.Select(it => it.MinUnitPrice is { } mp && mp > 0 ? MinorOf(mp * (it.Qty > 0 ? it.Qty : 1)) : 0L).ToList();
        var shares = RestSale.AllocateCheckDiscount(targets, checkDiscountMinor, floors);
        // A line is refused when its total minus its allocated share drops below its floor. Names
        // are de-duplicated.
        var refused = items
            .Where((it, i) => it.Egais is not null && floors[i] > 0 && targets[i] - shares[i] < floors[i])
            .Select(it => it.Name).Distinct().ToList();
        return refused.Count == 0 ? null
            : EgaisText("PosEgaisBelowMrc", "{name}: the price is below the minimum retail price (MRP) — reduce the discount", string.Join(", ", refused));
    }

    /// <summary>Drop a sold order's gate state (call on successful commit, any path).</summary>
    internal void EgaisSold(string orderId, IEnumerable<ReceiptItemInput> items)
    {
        // Line state is forgotten before the order's check goes, for every line that has an id.
        foreach (var i in items) if (i.LineId is { } id) ForgetEgaisLine(id);
        _egaisChecks.TryRemove(orderId.ToLowerInvariant(), out _);
    }

    /// <summary>The till's fiscal-first texts for the operator locale.</summary>
    private PosFiscalFirstTexts FiscalFirstT => PosFiscalFirstTexts.ForLocale(_o.Locale);

    /// <summary>The till's stored record for an order, or null.</summary>
    public FiscalFirstPending? FiscalFirstRecord(string locationId, string orderId)
    {
        var store = _s.FiscalFirst;
        // With a store present, only the store is read. The memory map is used only when there is
        // no store.
        if (store is not null) return store.Of(locationId, orderId);
        return _fiscalFirstMem.TryGetValue($"{locationId}/{orderId}", out var p) ? p : null;
    }

    /// <summary>The order's row only while AWAITING (not yet confirmed punched) — the confirm gate.</summary>
    public FiscalFirstPending? FiscalFirstAwaitingOf(string locationId, string orderId)
    {
        var rec = FiscalFirstRecord(locationId, orderId);
        // Only the exact state "awaiting" passes. Refunded and other rows return null.
        return rec is { State: "awaiting" } ? rec : null;
    }

    /// <summary>Awaiting rows for the location (the confirm queue).</summary>
    public IReadOnlyList<FiscalFirstPending> FiscalFirstAwaiting(string locationId)
    {
        // An empty location id returns an empty list without touching the store.
        if (string.IsNullOrEmpty(locationId)) return Array.Empty<FiscalFirstPending>();
        var store = _s.FiscalFirst;
        if (store is not null) return store.Awaiting(locationId);
        var list = new List<FiscalFirstPending>();
        list.AddRange(_fiscalFirstMem.Values.Where(p => p.LocationId == locationId && p.State == "awaiting"));
        return list.AsReadOnly();
    }

    private void FiscalFirstSave(FiscalFirstPending p)
    {
        var store = _s.FiscalFirst;
        if (store is not null) store.Save(p);
        else _fiscalFirstMem[$"{p.LocationId}/{p.OrderId}"] = p;
    }

    private void FiscalFirstDrop(string locationId, string orderId)
    {
        var store = _s.FiscalFirst;
        if (store is not null) store.Drop(locationId, orderId);
        else _fiscalFirstMem.TryRemove($"{locationId}/{orderId}", out _);
    }

    private int FiscalFirstNextAttempt(string locationId, string orderId)
    {
        var rec = FiscalFirstRecord(locationId, orderId);
        // The attempt counter grows only after a refund. Any other state, or no row, starts again
        // at 1.
        return rec is { State: "refunded" } ? rec.Attempt + 1 : 1;
    }

    /// <summary>
    /// Reverses a fiscal-first sale on the operator's choice: when the sale's other half already
    /// settled it is only marked refunded; otherwise a refund receipt with the sale's items and
    /// payments is punched. Returns the operator error, or null on success.
    /// </summary>
    public async Task<string?> FiscalFirstRefundAsync(FiscalFirstPending p, CancellationToken ct = default)
    {
        // A frozen write gate returns operator text here, so no refund is sent and nothing is
        // marked.
        if (Garvora.Pos.Design.Session.PosWriteGate.Current.Refuses(Garvora.Pos.Design.Session.PosWritePoint.Fiscal, "FiscalFirstRefundAsync"))
            return DesignFrozenText;
        var t = FiscalFirstT;
        // The stored awaiting row is preferred over the passed one. When the other half settled,
        // no refund receipt is punched.
        if (FiscalFirstOtherHalf(FiscalFirstAwaitingOf(p.LocationId, p.OrderId) ?? p) is not null)
        {
            FiscalFirstMarkRefunded(p);
            RecordRisk("refund", p.LocationId, p.Amount, "fiscal_first · correction_refund_income", p.OrderId, p.OrderNumber, null, null, 0, null, "fiscal_first.declined");
            return null;
        }
        var items = (p.Sale?["items"] as JsonArray) ?? new JsonArray();
        // Without items, nothing is punched or marked.
        if (items.Count == 0) return t.NoRefund;
        // Refund punch with a fresh op id derived from the sale's.
        var body = new JsonObject { ["opId"] = Garvora.Pos.Money.FiscalFirst.PosFiscalFirst.RefundOpId(p.OpId), ["kind"] = "refund", ["confirm"] = true, ["items"] = items.DeepClone() };
        // Sale can't be null here, because a null Sale yields no items and returns above. The
        // fallback is one payment of the whole amount in minor units, so 12.345 becomes 1235.
        body["payments"] = p.Sale!["payments"]?.DeepClone() ?? new JsonArray(new JsonObject { ["mode"] = p.Method == "card" ? "card" : "cash", ["amount"] = (int)Math.Round(p.Amount * 100, MidpointRounding.AwayFromZero) });
        var sign = p.Sale?["paymentMethodSign"]; if (sign is not null) body["paymentMethodSign"] = sign.DeepClone();
        var res = await _issuer.SendFiscalBodyAsync(p.LocationId, body, 20000, ct);
        // A failed punch leaves the row unmarked, so the refund can be retried.
        if (!res.Ok) return $"{t.RefundFailed}{(res.Error is { Length: > 0 } ? $" ({res.Error})" : "")}";
        // The row is marked only after the refund receipt went through.
        FiscalFirstMarkRefunded(p);
        RecordRisk("refund", p.LocationId, p.Amount, "fiscal_first · refund_income", p.OrderId, p.OrderNumber, null, null, 0, null, "fiscal_first.declined");
        return null;
    }

    /// <summary>Marks the row refunded in the store; when the store can't be written the refunded
    /// row is kept in memory.</summary>
    private void FiscalFirstMarkRefunded(FiscalFirstPending p)
    {
        // Only I/O and access errors are caught. Any other store failure propagates to the caller.
        try
        {
            var store = _s.FiscalFirst;
            if (store is not null) store.MarkRefunded(p);
            else _fiscalFirstMem[$"{p.LocationId}/{p.OrderId}"] = p with { State = "refunded", Sale = null, Result = null, At = NowIso() };
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            _o.OnError?.Invoke(e, "fiscal-first: refund mark not saved");
            // The in-memory refunded row drops the sale and result payloads.
            _fiscalFirstMem[$"{p.LocationId}/{p.OrderId}"] = p with { State = "refunded", Sale = null, Result = null, At = NowIso() };
        }
    }

    /// <summary>Punches the fiscal-first sale: builds the sale payload with its marking codes, sends
    /// it, and for an EGAIS-fixed sale refuses when EGAIS blocks the receipt.</summary>
    private async Task FiscalFirstPunchAsync(PosIssueInput input, PosFiscalFirstPay ff, double due, Action<PayStage>? onStage, CancellationToken ct)
    {
        Garvora.Pos.Design.Session.PosWriteGate.Current.Ensure(Garvora.Pos.Design.Session.PosWritePoint.Fiscal, "FiscalFirstPunchAsync");
        // Due and Sale are set on ff before sending, so they are present even when the receipt is
        // blocked or fails.
        ff.Due = due;
        var lines = Garvora.Orders.Pay.Receipts.FiscalItemsOf(PosReceiptIssuer.WithMarkingCodes(input.Sale, input.MarkingCodes), false);
        ff.Sale = PosReceiptIssuer.SalePayload(input, lines, Garvora.Orders.Pay.Receipts.SumFiscalMinor(lines), null);
        var outcome = await _issuer.FiscalSaleAsync(input, true, ct);
        // Only an EGAIS-fixed sale is checked for a block. Any other sale keeps its outcome
        // whatever it is.
        if (PosReceiptIssuer.HasEgaisFixation(input))
        {
            var block = EgaisSale.FiscalBlock(outcome.Ok, outcome.Skipped, null);
            if (block != null)
            {
                // A blocked sale sets Refusal and leaves Outcome unset.
                ff.Refusal = block;
                onStage?.Invoke(new PayStage.Failed(block));
                return;
            }
        }
        ff.Outcome = outcome;
    }
}
