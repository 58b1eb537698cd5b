 /*
  * Static, stateless helpers that turn the taking screen state (TakingUi) and payment state
  * (PayingState) into checkout values. These include customer display lines and discount labels,
  * item photo URLs, debt limits read from profile JSON, payment routes, card charge requests,
  * applied gift cards and the pay sheet figures. Some helpers build on others: TicketDisplayLines
  * uses ManualDiscountLabel and ItemPhotoUrl, DebtLimitMinorOfProfile delegates to
  * DebtLimitMinorOf, and Figures calls the supplied quote function twice, first for a zero-tip
  * card quote and then for the chosen method. The only stored value is the fixed TipPercents list.
  */
 using System.Text.RegularExpressions;
using Garvora.Pos.Catalog;
using Garvora.Pos.Card;
using Garvora.Pos.Controller;
using Garvora.Pos.Display;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using static Garvora.Orders.Bill.BillMoney;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ReceiptApproval = Garvora.Pos.Money.ReceiptApproval;

namespace Garvora.Pos.Host;

/// <summary>会計画面の計算論理。</summary>
public static class CheckoutLogic
{
/// <summary>既存の未払い伝票だけを支払う場合（下書きで変更なし）。</summary>
public static bool PaysOpenBillOnly(TakingUi t)
    => t is not null
       && t.DraftMode
       && t.TargetOrder is not null
       && t.Lines is { Count: 0 }
       && !t.FieldsChanged;

/// <summary>伝票のサービス料。</summary>
public static double TicketServiceFee(TakingUi t)
    => t.ServiceFeeAmount;

/// <summary>伝票の追加税額。</summary>
public static AddOnTaxAmount TicketAddOnTax(TakingUi t)
    => AddOnTax.OfRule(
        t.Location?.AddOnTax,
        t.Subtotal,
        t.CheckDiscountAmount,
        TicketServiceFee(t),
        t.Currency);

/// <summary>客面表示の行。</summary>
public static IReadOnlyList<string> TicketDisplayLines(
    TakingUi t, CustomerDisplay.Labels labels, string? imagesBase = null,
    Func<TicketLine, string?>? second = null)
{
    // 手動割引は下書きモード以外でのみ表示する。
    ScheduledDiscount? sched = t.ScheduledDiscount;
    // A scheduled discount takes priority, so when both discounts exist only the scheduled label
    // is shown.
    PosCheckDiscountRule? manual = t.ManualDiscount;
    // When neither discount label applies, the label is an empty string, not null, so the display
    // always gets a string.
    string? discount =
        sched is not null
            ? labels.Discount.Replace("{label}", sched.Label)
                .Replace("{percent}", PosMenuPeriod.PercentLabel(sched.Percent)).Trim()
        : manual is not null && !t.DraftMode
            ? ManualDiscountLabel(labels.Discount, manual)
            : "";
    // The photo delegate is passed only when imagesBase is non-null, and ItemPhotoUrl can still
    // return null per line, for example when the base is blank or the item has no image.
    return CustomerDisplay.Lines(
        t.Lines, t.Currency, labels,
        serviceFee: TicketServiceFee(t), tax: TicketAddOnTax(t),
        discount: t.CheckDiscountAmount,
        discountLabel: discount,
        photo: imagesBase is null ? null : l => ItemPhotoUrl(t, l.ItemId, imagesBase),
        second: second);
}

/// <summary>
/// Builds the manual discount label from the display template. For type "pct" the {percent}
/// placeholder gets the formatted value. For any other type, the "−{percent}%" fragment and any
/// leftover {percent} are removed.
/// </summary>
internal static string? ManualDiscountLabel(string template, PosCheckDiscountRule m)
{
    // Example with template "{label} · −{percent}%", a non-pct rule and reason "Staff": the
    // fragment is cut to give "{label} · ", then "Staff · ", and the trims below leave "Staff".
    var value = m.Type == "pct"
        ? template.Replace("{percent}", PosMenuPeriod.PercentLabel(m.Value), StringComparison.Ordinal)
        : template.Replace("−{percent}%", "", StringComparison.Ordinal).Replace("{percent}", "", StringComparison.Ordinal);
    // A null reason becomes empty, so the {label} placeholder never survives into the output.
    value = value.Replace("{label}", m.Reason ?? "", StringComparison.Ordinal);
    // Collapses the whitespace runs left by removed placeholders, then strips spaces and middle
    // dots only at the two ends; inner separators are kept.
    return Regex.Replace(value, @"\s+", " ").Trim().Trim('·').Trim();
}

/// <summary>項目写真の URL。画像なし/ベース URL なしは null。</summary>
public static string? ItemPhotoUrl(TakingUi t, string itemId, string? imagesBase)
{
    // Returns null early if the item id, the image base or the location prefix is missing, so no
    // URL is built with an empty segment.
    if (string.IsNullOrEmpty(itemId) || string.IsNullOrWhiteSpace(imagesBase)
        || t.Location?.S3Prefix is not { Length: > 0 } prefix) return null;
    // Linear search over every category; the first item with a matching id decides. The URL is the
    // base without trailing slashes, then the prefix, then menu-photos/{id}/medium.webp.
    foreach (var cat in t.Categories)
        foreach (var item in cat.Items)
            if (item.Id == itemId)
                return item.HasImage
                    ? $"{imagesBase.TrimEnd('/')}/{prefix}/menu-photos/{item.Id}/medium.webp"
                    : null;
    // An item id found in no category gives null.
    return null;
}

/// <summary>新規注文の支払い状態を作る。</summary>
public static PayingState PayingFor(string orderId, LocationInfo loc, double total, bool offline, string locale,
    long? debtLimitMinor = null) =>
    new(
        new OrderSummary(orderId, 0, loc.Id, "new", total, 0, null, null, null, null, 0, false, [], locale,
            null, null, null, 0, null, null, null, null, null, false),
        loc.Currency, offline, loc.CashDiscountPercent, debtLimitMinor);

/// <summary>
/// debt 設定の limitMinor を取り出す。欠損 / 非数値 / 非有限 / 0 以下は <c>null</c>（無制限）。
/// 値は四捨五入して <c>long</c> にする。
/// </summary>
public static long? DebtLimitMinorOf(JsonNode? debt)
{
    // A debt value that is not a JSON object, or an object without limitMinor, yields a null node
    // here.
    var node = (debt as JsonObject)?["limitMinor"];
    // Arrays or objects under limitMinor are not JsonValue, so they also mean no limit.
    if (node is not JsonValue v) return null;
    double d;
    switch (v.GetValueKind())
    {
        // Numeric strings are accepted when they parse as invariant-culture floats, for example
        // "1500.4". Strings that do not parse fall through to default and give null.
        case JsonValueKind.String when double.TryParse(v.GetValue<string>(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var s):
            d = s;
            break;
        case JsonValueKind.Number:
            d = v.GetValue<double>();
            break;
        // Booleans and every other value kind give null, which means unlimited.
        default:
            return null;
    }
    // Also rejects NaN and infinity, which float parsing of strings can produce; zero and negative
    // limits mean unlimited.
    if (!double.IsFinite(d) || d <= 0) return null;
    // Rounds half up: 1500.5 becomes 1501 and 1500.4 becomes 1500.
    return (long)Math.Floor(d + 0.5);
}

/// <summary>
/// プロファイル JSON の <c>settings.debt</c> から limitMinor を取り出す。空または不正な JSON は <c>null</c>。
/// </summary>
public static long? DebtLimitMinorOfProfile(string? profileJson)
{
    // Blank input returns null without attempting a parse.
    if (string.IsNullOrWhiteSpace(profileJson)) return null;
    try
    {
        // A missing settings or debt key yields null through the null-conditional chain, and
        // DebtLimitMinorOf then returns null.
        JsonNode? root = JsonNode.Parse(profileJson);
        return DebtLimitMinorOf(root?["settings"]?["debt"]);
    }
    catch (JsonException)
    {
        // Malformed JSON text is treated like an absent setting, meaning no limit.
        return null;
    }
}

/// <summary>
/// 支払い方法から処理経路を決める。<c>giftcard</c> と <c>debt</c> は端末を使わない別経路。
/// </summary>
public static PayRoute Route(PayingState paying, string method, bool hasTerminal, bool cardBusy,
    bool terminalUnreachable = false) =>
    method switch
    {
        "giftcard" or "debt" => PayRoute.Ignore,
        "card" when hasTerminal => cardBusy ? PayRoute.CardBusy : PayRoute.Terminal,
        // オフラインで端末に届かない場合はカード払いを不可として示す。
        "card" when paying.Offline && terminalUnreachable => PayRoute.TerminalUnavailable,
        _ => PayRoute.Proceed,
    };

/// <summary>
/// 支払い後チップの対象。シフト未選択は null。現在の支払い方法を先頭にする。
/// </summary>
public static TipAfterTarget? TipTarget(PayingState paying,
    string method, string shiftId, double subtotal,
    IReadOnlyList<int>? locationPresets) =>
    string.IsNullOrWhiteSpace(shiftId) ? null :
    new TipAfterTarget(paying.Order.OrderId, paying.Order.OrderNumber,
        paying.Order.LocationId, shiftId, subtotal, paying.Currency,
        locationPresets is { Count: > 0 } ? locationPresets : ReaderTipRequest.PresetFallback,
        method == "cash" ? ["cash", "card"] : ["card", "cash"]);

/// <summary>端末リーダーのチップ候補。店舗設定が空なら既定値。</summary>
public static IReadOnlyList<int> ReaderPresets(IReadOnlyList<int>? locationPresets) =>
    locationPresets is { Count: > 0 } presets ? presets : ReaderTipRequest.PresetFallback;

/// <summary>店舗の端末チップ設定をカード側の型に変換する。</summary>
public static Garvora.Pos.Card.ReaderTipSettings ToCard(Garvora.Pos.Catalog.ReaderTipSettings s) => new(
    s.Mode switch
    {
        Garvora.Pos.Catalog.TerminalTippingMode.On => Garvora.Pos.Card.TerminalTippingMode.On,
        Garvora.Pos.Catalog.TerminalTippingMode.Off => Garvora.Pos.Card.TerminalTippingMode.Off,
        _ => Garvora.Pos.Card.TerminalTippingMode.Auto,
    },
    s.CustomAmount);

/// <summary>カード決済依頼を組み立てる。</summary>
public static CardChargeRequest CardRequest(PayingState paying, long amountMinor,
    TerminalInfo info, ReaderTipRequest readerTip) => new(
        paying.Order.LocationId, paying.Order.OrderId,
        paying.Order.OrderNumber > 0 ? paying.Order.OrderNumber.ToString(CultureInfo.InvariantCulture) : null,
        amountMinor, paying.Currency.ToUpperInvariant(),
        TerminalLabel(info), info.Vendor ?? TerminalLabel(info), "",
        readerTip);

/// <summary>端末の表示名（メーカー + 機種）。</summary>
public static string TerminalLabel(TerminalInfo info)
{
    // Blank parts are dropped and equal vendor and model values are collapsed, so identical
    // strings appear once rather than twice.
    var label = string.Join(" ", new[] { info.Vendor, info.Model }
        .Where(s => !string.IsNullOrWhiteSpace(s))!.Distinct()!);
    // Falls back to "Terminal" when both parts are blank; CardRequest also uses this label in
    // place of a null Vendor.
    return label.Length > 0 ? label : "Terminal";
}

/// <summary>シートのチップに端末で入力されたチップ（通貨の minor 単位）を加える。</summary>
public static double TipWithReader(double sheetTip, ReaderTip readerTip, string currency) =>
    sheetTip + FromMinor(readerTip.Minor, currency);

/// <summary>カード見積りの支払額（minor 単位）。見積りなしは null。</summary>
public static long? DueMinor(PayQuote? cardQuote) =>
    cardQuote is not null ? ToMinor(cardQuote.Due, cardQuote.Currency) : null;

/// <summary>ギフトカードで使う額（minor）。支払額と残高による上限で抑える。</summary>
public static long GiftCardWantMinor(double amount, string currency, long dueMinor, long balanceMinor) =>
    Math.Min(ToMinor(amount, currency), GiftCards.CapMinor(dueMinor, balanceMinor));

/// <summary>同じ下4桁のカードを置き換え、適用済みカードの末尾に追加する。</summary>
public static IReadOnlyList<AppliedGiftCard> WithApplied(
    IReadOnlyList<AppliedGiftCard> applied, GiftCardRedeemed res, GiftCardPreview card)
{
    // Prefers the last four digits from the redeem result and falls back to the preview's.
    string last4 = res.Last4 ?? card.Last4;
    // Drops any earlier entry with the same last four digits, so reapplying a card replaces its
    // amounts instead of counting them twice; the other cards keep their order.
    var next = new List<AppliedGiftCard>(applied.Where(c => c.Last4 != last4));
    // The new entry always goes last, so a replaced card moves to the end of the list.
    next.Add(new AppliedGiftCard(last4, res.AppliedMinor, res.BalanceMinor));
    return next;
}

/// <summary>担当者自身による債務上限の承認記録。担当者なしは null。</summary>
public static ReceiptApproval? SelfApproval(CheckoutActor? actor, string detail, DateTimeOffset at) =>
    actor is null ? null : new ReceiptApproval
    {
        BySub = actor.Sub,
        ByName = actor.Name,
        ByRole = actor.Role,
        Kind = ApprovalKinds.Wire(ApprovalKind.DebtLimit),
        Detail = detail,
        // UTC、小数秒 7 桁。
        At = at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture),
        Ticket = actor.Ticket,
    };

/// <summary>電話番号が台帳か名簿にあれば既知の客。</summary>
public static bool IsKnownGuest(DebtGuest guest, IReadOnlyList<DebtRecord> ledger,
    IReadOnlyList<DirectoryGuest> directory)
{
    // Only the guest phone is normalized; ledger and directory phones are compared by exact
    // equality, so they match only if already stored in normalized form.
    string phone = Debts.NormalizePhone(guest.Phone);
    return ledger.Any(r => r.Phone == phone) || directory.Any(d => d.Phone == phone);
}

/// <summary>
/// 支払いシートの金額を計算する。割合チップはカード見積りのチップ・税抜き合計を基準にする。
/// </summary>
public static PaySheetFigures Figures(
    Func<string, double, PayQuote?> quote, double orderTotal, double cashDiscountPercent,
    string method, int? tipPercent, string customTip)
{
    // A zero-tip card quote supplies the base for percentage tips: its bill total minus its tip
    // and tax. Without that quote the order total is used.
    PayQuote? cardDue = quote("card", 0);
    double preTotal = cardDue is not null ? cardDue.BillTotal - cardDue.Tip - cardDue.Tax : orderTotal;
    // A percentage wins over the custom text. For example, a base of 42.00 at 15 percent gives
    // 6.30.
    double tip = tipPercent is int p ? DualPricing.Round2(preTotal * p / 100d) : CustomTip(customTip);
    PayQuote? q = quote(method, tip);
    // Used only when the method quote is null; it ignores any quote figures.
    double payable = orderTotal + tip;
    // The quote's cash discount is preferred; otherwise it is computed from the order total and
    // the location percent.
    double disc = q?.CashDiscount ?? DualPricing.CashDiscount(orderTotal, cashDiscountPercent);
    // The discount counts as applied only for cash and only when positive.
    bool applied = method == "cash" && disc > 0;
    // Fallback example: order 50, tip 5, discount 2.5 gives 52.5 for cash and 55 for other
    // methods.
    double due = q?.Due ?? (applied ? DualPricing.Round2(payable - disc) : payable);
    // The bill line is the quoted bill without the tip, or the plain order total when there is no
    // quote.
    double line = q is not null ? DualPricing.Round2(q.BillTotal - tip) : orderTotal;
    // The due amount becomes the record's Payable field.
    return new(tip, q, line, disc, applied, due);
}

/// <summary>
/// 任意チップの入力値。カンマも小数点として扱い、不正値は 0。
/// </summary>
public static double CustomTip(string? text) =>
    double.TryParse((text ?? "").Replace(',', '.'), NumberStyles.Float,
        CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : 0;

/// <summary>
/// 初期選択シフト。1 件ならそれ、複数なら自分のシフト、なければ空。
/// </summary>
public static string InitialShift(IReadOnlyList<CashShiftRecord> shifts, string myCashierSub) =>
    shifts.Count switch
    {
        0 => "",
        1 => shifts[0].Id,
        _ => shifts.FirstOrDefault(s => s.Cashier.Sub == myCashierSub)?.Id ?? "",
    };

/// <summary>シフト選択欄の表示種別。</summary>
public static ShiftSectionKind ShiftSection(IReadOnlyList<CashShiftRecord>? shifts, bool requireOpenShift) =>
    shifts is null ? ShiftSectionKind.Loading :
    shifts.Count == 0 ? (requireOpenShift ? ShiftSectionKind.RequiredGate : ShiftSectionKind.WarningNone) :
    shifts.Count == 1 ? ShiftSectionKind.AutoSelected : ShiftSectionKind.Picker;

/// <summary>シフト必須で選択シフトが一覧にない場合は会計不可。読込中（null）も不可。</summary>
public static bool PayBlocked(bool requireOpenShift, IReadOnlyList<CashShiftRecord>? shifts,
    string selectedShiftId) =>
    requireOpenShift && (shifts is null || shifts.All(s => s.Id != selectedShiftId));

/// <summary>確定可否。現金は預かり額が足りる場合のみ。</summary>
public static bool CanConfirm(bool payBlocked, bool submitted, string method, CashTender.Result tender) =>
    !payBlocked && !submitted && (method != "cash" || tender.Enough);

/// <summary>割引率の表示接尾辞。0 以下は空。</summary>
public static string PercentSuffix(double percent)
{
    // Zero and negative percents give an empty suffix, so no "(−0 %)" appears.
    if (percent <= 0) return "";
    // Whole numbers print without decimals, so 10 gives "10". Fractions use two decimals with
    // trailing zeros trimmed, so 12.5 gives "12.50" and then "12.5".
    string text = percent == Math.Floor(percent)
        ? ((long)percent).ToString(CultureInfo.InvariantCulture)
        : percent.ToString("0.00", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');
    // The leading space lets the suffix be appended directly to a label, as in " (−12.5 %)".
    return " (−" + text + " %)";
}

/// <summary>金額の簡易表示。整数は小数なし。</summary>
public static string PlainAmount(double v) =>
    v != Math.Floor(v)
        ? DualPricing.Round2(v).ToString(CultureInfo.InvariantCulture)
        : ((long)v).ToString(CultureInfo.InvariantCulture);

/// <summary>入力値がクイック選択額と一致するか。</summary>
public static bool QuickSelected(string text, double option) =>
    CashTender.Parse(text) is double v && Math.Abs(v - option) < 0.005;

/// <summary>チップ割合の選択肢。</summary>
public static IReadOnlyList<int> TipPercents { get; } = [0, 5, 10, 15, 20];
}
