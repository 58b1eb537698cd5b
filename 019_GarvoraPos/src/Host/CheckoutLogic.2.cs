namespace Garvora.Pos.Host;

using Garvora.Orders.Bill;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Display;
using Garvora.Pos.Money;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

/// <summary>
/// The checkout's decisions as pure predicates — the ticket's display lines, the quote's money, the
/// tender buttons and the reader's routing — over plain shapes, so the view only renders.
/// </summary>
public static class CheckoutLogic
{
    /// <summary>The service charge billed on the ticket, in the currency (`0` when none).</summary>
    public static double TicketServiceFee(TakingUi t) => t.ServiceFeeAmount;

    /// <summary>The media tax billed add-on — off the undiscounted and the discounted bill.</summary>
    public static AddOnTaxAmount TicketAddOnTax(TakingUi t) =>
        AddOnTax.OfRule(t.Location?.AddOnTax, t.Subtotal, t.CheckDiscountAmount, TicketServiceFee(t), t.Currency);

    /// <summary>The lines the ticket shows the customer, discount framed by the locale's words.</summary>
    public static IReadOnlyList<string> TicketDisplayLines(TakingUi t, CustomerDisplay.Labels labels) =>
        CustomerDisplay.Lines(t.Lines, t.Currency, labels, TicketServiceFee(t), 0, TicketAddOnTax(t),
            t.CheckDiscountAmount,
            t.ScheduledDiscount is { } d
                ? labels.Discount.Replace("{label}", d.Label)
                    .Replace("{percent}", PosMenuPeriod.PercentLabel(d.Percent)).Trim()
                : "");

    /// <summary>A placed order as the pay sheet's subject.</summary>
    public static PayingState PayingFor(string orderId, Garvora.Core.Models.LocationInfo loc, double total,
        bool offline, string locale, long? debtLimitMinor = null) =>
        new(new Garvora.Core.Models.OrderSummary(orderId, 0, loc.Id, "new", total, 0, null, null, null, null, 0,
                false, [], locale, null, null, null, 0, null, null, null, null, null, false, null, null, null,
                null, null),
            loc.Currency, offline, loc.CashDiscountPercent, debtLimitMinor);

    /// <summary>
    /// The debt ceiling out of a customer profile's debt account — the read side of the desk's
    /// `debtLimitMinor`, which never leaves this pane as the private account's keys; `null` when the
    /// account is absent, off, or unset — the ceiling's off and its unset read alike as no ceiling.
    /// </summary>
    public static long? DebtLimitMinorOf(System.Text.Json.Nodes.JsonNode? debt) =>
        debt is System.Text.Json.Nodes.JsonObject o && o["limitMinor"] is System.Text.Json.Nodes.JsonValue raw
            && (raw.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.String when double.TryParse(raw.GetValue<string>(),
                        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                        out var parsed) => (double?)parsed,
                System.Text.Json.JsonValueKind.Number => raw.GetValue<double>(),
                _ => null,
            }) is { } limit && double.IsFinite(limit) && limit > 0
                ? (long)Math.Floor(limit + 0.5)
                : null;

    /// <summary>The profile's debt ceiling out of its raw JSON — no JSON, or an unreadable document, no ceiling.</summary>
    public static long? DebtLimitMinorOfProfile(string? profileJson)
    {
        // Blank or whitespace-only profile text means no ceiling, and parsing is skipped.
        if (string.IsNullOrWhiteSpace(profileJson)) return null;
        try
        {
            // A missing settings or debt node flows through as null, which the reader turns into
            // no ceiling.
            return DebtLimitMinorOf(System.Text.Json.Nodes.JsonNode.Parse(profileJson)?["settings"]?["debt"]);
        }
        catch (System.Text.Json.JsonException)
        {
            // Only malformed JSON is absorbed here; it reads as no ceiling, and other exceptions
            // still propagate.
            return null;
        }
    }

    /// <summary>Which gateway a method, with the till's terminal and link state, routes to.</summary>
    public static PayRoute Route(PayingState paying, string method, bool hasTerminal, bool cardBusy) =>
        method switch
        {
            "giftcard" or "debt" => PayRoute.Ignore,
            "card" when !paying.Offline && hasTerminal => cardBusy ? PayRoute.Busy : PayRoute.ReaderSale,
            _ => PayRoute.Proceed,
        };

    /// <summary>The target the pay sheet would offer the tip on — the gratuity's surface.</summary>
    public static TipAfterTarget? TipTarget(PayingState paying, string method, string? shiftId,
        double subtotal, IReadOnlyList<int>? locationPresets) =>
        string.IsNullOrWhiteSpace(shiftId) ? null
            : new TipAfterTarget(paying.Order.OrderId, paying.Order.OrderNumber, paying.Order.LocationId, shiftId,
                subtotal, paying.Currency, locationPresets is { Count: > 0 } ? locationPresets : ReaderTipRequest.PresetFallback,
                method == "cash" ? ["cash", "card"] : ["card", "cash"], 0);

    /// <summary>The presets the reader's custom-tip prompt offers — the place's, else the stock.</summary>
    public static IReadOnlyList<int> ReaderPresets(IReadOnlyList<int>? locationPresets) =>
        locationPresets is { Count: > 0 } ? locationPresets : ReaderTipRequest.PresetFallback;

    /// <summary>The settings the till ships the gateway, out of the catalog's own shape.</summary>
    public static Garvora.Pos.Card.ReaderTipSettings ToCard(Garvora.Pos.Catalog.ReaderTipSettings s) => new(
        s.Mode switch
        {
            Garvora.Pos.Catalog.TerminalTippingMode.On => Garvora.Pos.Card.TerminalTippingMode.On,
            Garvora.Pos.Catalog.TerminalTippingMode.Off => Garvora.Pos.Card.TerminalTippingMode.Off,
            _ => Garvora.Pos.Card.TerminalTippingMode.Auto,
        },
        s.CustomAmount);

    /// <summary>The request a reader sale ships the gateway — in minor, with the exact identity.</summary>
    public static CardChargeRequest CardRequest(PayingState paying, long amountMinor, TerminalInfo info,
        ReaderTipRequest readerTip) =>
        new(paying.Order.LocationId, paying.Order.OrderId,
            paying.Order.OrderNumber > 0 ? paying.Order.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
            amountMinor, paying.Currency.ToUpperInvariant(), TerminalLabel(info), info.Vendor ?? TerminalLabel(info), "", readerTip);

    /// <summary>The terminal's own words, without a doubled vendor.</summary>
    public static string TerminalLabel(TerminalInfo info) =>
        string.Join(" ", new[] { info.Vendor, info.Model }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct()) is { Length: > 0 } i
            ? i : "Terminal";

    /// <summary>The sheet's tip with the reader's own gratuity along — one figure to the guest.</summary>
    public static double TipWithReader(double sheetTip, ReaderTip readerTip, string currency) =>
        sheetTip + BillMoney.FromMinor(readerTip.Minor, currency);

    /// <summary>The due in minor units, straight from the quote's figure.</summary>
    public static long? DueMinor(PayQuote? cardQuote) =>
        cardQuote is null ? null : BillMoney.ToMinor(cardQuote.Due, cardQuote.Currency);

    /// <summary>
    /// The amount a stored value applies to the bill — the entered amount, clipped to the bill's not-yet-
    /// paid due and to the balance, in the bill's currency's own minors, because a read on a foreign
    /// currency says exactly nothing about how much outstanding bill it can settle.
    /// </summary>
    public static long GiftCardWantMinor(double amount, string currency, long dueMinor, long balanceMinor) =>
        Math.Min(BillMoney.ToMinor(amount, currency), GiftCards.CapMinor(dueMinor, balanceMinor));

    /// <summary>The applications ledger with a redemption folded in; one tender per card, as the desk books.</summary>
    public static IReadOnlyList<AppliedGiftCard> WithApplied(IReadOnlyList<AppliedGiftCard> applied,
        GiftCardRedeemed res, GiftCardPreview card)
    {
        // The redemption's own last four digits are preferred, and the preview's are used only
        // when the redemption carries none.
        var last4 = res.Last4 ?? card.Last4;
        // Any earlier entry for the same last four digits is dropped before the new one is
        // appended. Redeeming a card again replaces its entry, keeping one tender per card, and
        // moves it to the end of the ledger.
        IReadOnlyList<AppliedGiftCard> next = [.. applied.Where(c => c.Last4 != last4), new(last4, res.AppliedMinor, res.BalanceMinor)];
        return next;
    }

    /// <summary>The Host-stamped approval, the desk's entry naming the cashier — `null` with no signed-in cashier.</summary>
    public static ReceiptApproval? SelfApproval(CheckoutActor? actor, string detail, DateTimeOffset at) =>
        actor is null
            ? null
            : new ReceiptApproval
            {
                BySub = actor.Sub,
                ByName = actor.Name,
                ByRole = actor.Role,
                Kind = ApprovalKinds.Wire(ApprovalKind.DebtLimit),
                Detail = detail,
                At = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                Ticket = actor.Ticket,
            };

    /// <summary>The guest the sheet's phone named already has a ledger entry or a directory entry behind it.</summary>
    public static bool IsKnownGuest(DebtGuest guest, IReadOnlyList<DebtRecord> ledger, IReadOnlyList<DirectoryGuest> directory)
    {
        // The entered phone is normalized before matching. Ledger and directory phones are
        // compared as stored, so they match only if they are held in the same normalized form.
        var phone = Debts.NormalizePhone(guest.Phone);
        return ledger.Any(r => r.Phone == phone) || directory.Any(d => d.Phone == phone);
    }

    /// <summary>
    /// The pay sheet's figures — the default tip, the tip's quote, the order the card is charged, the
    /// cash discount and the payable: every figure the desk reckons, off the quote rather than the
    /// arithmetic.
    /// </summary>
    public static PaySheetFigures Figures(Func<string, double, PayQuote> quote, double orderTotal,
        double cashDiscountPercent, string method, int? tipPercent, string customTip)
    {
        // The card quote is taken with a zero tip so the subtotal it yields never already contains
        // a gratuity.
        var cardQuote = quote("card", 0);
        // The subtotal is read back off a zero-tip card quote, so the tip percent applies to the
        // pre-tax amount. For example, BillTotal 55.00 with Tip 0 and Tax 5.00 gives 50.00. With
        // no quote it falls back to the order total as given.
        var subtotal = cardQuote is null ? orderTotal : cardQuote.BillTotal - cardQuote.Tip - cardQuote.Tax;
        // A preset percent wins over the custom entry and is rounded to two places. For example,
        // 15 % of 50.00 gives 7.50. Without a preset, unreadable or blank custom text yields a tip
        // of 0.
        var tip = tipPercent is { } p ? DualPricing.Round2(subtotal * p / 100.0) : CustomTip(customTip);
        // The bill is quoted for the chosen method and tip, so a cash quote can carry its own
        // discount and due.
        var bill = quote(method, tip);
        // This is the charge used only when no quote came back: the order total plus the tip, with
        // no tax or discount reckoned.
        var charge = orderTotal + tip;
        // The quote's discount is preferred. The percent-based figure is used only when the quote
        // is absent.
        var discount = bill?.CashDiscount ?? DualPricing.CashDiscount(orderTotal, cashDiscountPercent);
        // The discount counts as applied only for cash and only when positive. A zero or negative
        // discount leaves the card figures untouched.
        var applied = method == "cash" && discount > 0;
        // Without a quote the payable is the charge less any applied discount, rounded. For
        // example, 40.00 + 4.00 tip − 1.20 discount gives 42.80.
        var payable = bill?.Due ?? (applied ? DualPricing.Round2(charge - discount) : charge);
        // The bill line shows the quoted total without the tip, so the tip stays a separate figure
        // on the sheet.
        var billLine = bill is null ? orderTotal : DualPricing.Round2(bill.BillTotal - tip);
        return new PaySheetFigures(tip, bill!, billLine, discount, applied, payable);
    }

    /// <summary>A custom-tip entry as an amount — blank or unreadable is no tip at all.</summary>
    public static double CustomTip(string? text) =>
        double.TryParse((text ?? "").Replace(',', '.'), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : 0;

    /// <summary>The till the sheet shows selected first — the signed-in cashier's own when more than one is open.</summary>
    public static string InitialShift(IReadOnlyList<CashShiftRecord> shifts, string? myCashierSub) =>
        shifts.Count <= 1
            ? (shifts.Count == 1 ? shifts[0].Id : "")
            : shifts.FirstOrDefault(s => s.Cashier.Sub == myCashierSub)?.Id ?? "";

    /// <summary>The shift row's state off the open tills syncd for the location.</summary>
    public static ShiftSectionKind ShiftSection(IReadOnlyList<CashShiftRecord>? shifts, bool requireOpenShift) =>
        shifts switch
        {
            null => ShiftSectionKind.Loading,
            { Count: 0 } => requireOpenShift ? ShiftSectionKind.Blocked : ShiftSectionKind.Free,
            { Count: 1 } => ShiftSectionKind.AutoSelected,
            _ => ShiftSectionKind.Picker,
        };

    /// <summary>Whether the policy blocks taking money until a till is selected among the open ones.</summary>
    public static bool PayBlocked(bool requireOpenShift, IReadOnlyList<CashShiftRecord>? shifts,
        string selectedShiftId) =>
        requireOpenShift && (shifts is null || shifts.All(s => s.Id != selectedShiftId));

    /// <summary>Whether the sheet's money key takes the sale — no gate, not settling, a cash take covered.</summary>
    public static bool CanConfirm(bool payBlocked, bool submitted, string method, CashTender.Result tender) =>
        !payBlocked && !submitted && (method != "cash" || tender.Enough);

    /// <summary>The percent mark an amount carries.</summary>
    public static string PercentSuffix(double percent) =>
        percent > 0 ? $" (−{(percent == Math.Floor(percent) ? ((long)percent).ToString(System.Globalization.CultureInfo.InvariantCulture) : percent.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.'))} %)" : "";

    /// <summary>An amount as typed — integral amounts locale-free, fractions two-place the catalog's,</summary>
    public static string PlainAmount(double v) =>
        v == Math.Floor(v) ? ((long)v).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : DualPricing.Round2(v).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Whether the entry is exactly a quick-money option's amount.</summary>
    public static bool QuickSelected(string text, double option) =>
        CashTender.Parse(text) is { } v && Math.Abs(v - option) < 0.005;

    /// <summary>The default tip choices, percent of the subtotal.</summary>
    public static IReadOnlyList<int> TipPercents { get; } = [0, 5, 10, 15, 20];
}
