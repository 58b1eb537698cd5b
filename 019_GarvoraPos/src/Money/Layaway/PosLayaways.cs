using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money.Advance;

namespace Garvora.Pos.Money.Layaway;

/// <summary>A logical reservation for a post-paid goods receipt with a daily due date.</summary>
public static class PosLayaways
{
    public const string CommandId = "layaway";

    /// <summary>Cash-register tender for the prepayment slice.</summary>
    public const string Tender = "layaway";

    /// <summary>Default number of days for the due date.</summary>
    public const int DefaultDays = 30;

    /// <summary>Maximum number of days for the due date.</summary>
    public const int MaxDays = 365;

    /// <summary>JSON key of the layaway data within the POS payment.</summary>
    public const string Key = "layaway";

    /// <summary>
    /// Accepts only the exact ten-character yyyy-MM-dd form; null, padded or differently shaped
    /// text fails, and callers treat such values as having no layaway day.
    /// </summary>
    private static bool IsDay(string? s) => s != null && s.Length == 10
        && DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _)
        && char.IsDigit(s[0]) && s[4] == '-' && s[7] == '-';

    /// <summary>Converts a POS amount (major) to integer minor units.</summary>
    public static long ToMinor(double major) =>
        double.IsFinite(major) ? KotlinMath.RoundToLong(major * 100) : 0;

    /// <summary>Converts minor units to the major currency.</summary>
    public static double Major(long minor) => Math.Round(minor / 100d, 2, MidpointRounding.AwayFromZero);

    /// <summary>Validates and normalizes the raw order reservation.</summary>
    public static PosLayaway? Of(JsonNode? raw)
    {
        // A reservation is kept only with a known status and a valid due day; a missing customer
        // yields an empty name rather than a rejection.
        if (raw is not JsonObject o) return null;
        string? status = Str(o, "status");
        if (status != LayawayStatus.Active && status != LayawayStatus.Completed
                                           && status != LayawayStatus.Cancelled)
            return null;
        string unt = Str(o, "until") ?? "";
        if (!IsDay(unt)) return null;
        JsonObject? c = o["customer"] as JsonObject;
        string nm = (c == null ? null : Str(c, "name"))?.Trim() ?? "";
        string? ph = (c == null ? null : Str(c, "phone"))?.Trim();
        string? hold = Str(o, "hold");
        // Zero, negative or non-finite refund amounts are dropped to null rather than kept as a
        // refund of nothing.
        long? refunded = o["refundedMinor"] is JsonValue rv && rv.TryGetValue<double>(out double d)
                         && double.IsFinite(d) && d > 0
            ? KotlinMath.RoundToLong(d) : null;
        string? note = Str(o, "note")?.Trim();
        return new PosLayaway(
            status, unt, Str(o, "createdAt") ?? "", nm,
            string.IsNullOrEmpty(ph) ? null : ph,
            Str(o, "createdBy") is { Length: > 0 } by ? by : null,
            string.IsNullOrEmpty(note) ? null : note,
            LayawayHold.Known(hold) ? hold : null,
            Str(o, "completedAt"), Str(o, "cancelledAt"),
            Str(o, "cancelReason") is { Length: > 0 } why ? why : null,
            refunded);
    }

    /// <summary>Reads a reservation from the fiscal tender, if any.</summary>
    public static PosLayaway? Of(OrderPosPayment posPayment)
    {
        // A null payment or a non-object layaway entry reads as no reservation; the element is
        // parsed again so it can be read as a mutable node.
        IReadOnlyDictionary<string, JsonElement>? unknown = posPayment?.UnknownFields;
        return unknown != null && unknown.TryGetValue(Key, out JsonElement el)
               && el.ValueKind == JsonValueKind.Object
            ? Of(JsonNode.Parse(el.GetRawText()))
            : null;
    }

    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue j && j.TryGetValue<string>(out string? s) ? s : null;

    /// <summary>Current merchant date <c>yyyy-MM-dd</c>.</summary>
    public static string LocalDay(DateTimeOffset now, string? timeZone = null)
    {
        if (!string.IsNullOrWhiteSpace(timeZone))
        {
            try
            {
                TimeZoneInfo zone = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
                return TimeZoneInfo.ConvertTime(now, zone)
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
                // The device clock remains authoritative when the device has no valid zone ID.
            }
        }
        return now.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>Adds (or subtracts, if negative) calendar days to a day.</summary>
    public static string AddDays(string day, int n) =>
        DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .AddDays(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Whole number of days until due date. Negative means overdue.</summary>
    public static int DaysLeft(string until, string today) =>
        IsDay(until) && IsDay(today)
            ? (int)Math.Round((DateTime.ParseExact(until, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                               - DateTime.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays)
            : 0;

    /// <summary>A reservation is overdue when the due day is already in the past.</summary>
    public static bool Overdue(string until, string today) => DaysLeft(until, today) < 0;

    /// <summary>Due-date display. Parameterized, no platform literals.</summary>
    public static (string Text, bool Overdue) DueText(PosLayawayTexts t, string until, string today)
    {
        int n = DaysLeft(until, today);
        return n < 0 ? (PosLayawayTexts.Fill(t.Overdue, "n",
                           (-n).ToString(CultureInfo.InvariantCulture)), true)
            : n == 0 ? (t.DueToday, false)
            : (PosLayawayTexts.Fill(t.DaysLeft, "n",
                   n.ToString(CultureInfo.InvariantCulture)), false);
    }

    /// <summary>Formats a day according to the POS language. Falls back to the raw key.</summary>
    public static string FormatDay(string day, string locale)
    {
        // An unparseable day or an unknown locale returns the raw text unchanged.
        if (!DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime d)) return day;
        try
        {
            CultureInfo c = CultureInfo.GetCultureInfo(locale);
            return d.ToString(c.DateTimeFormat.ShortDatePattern, c);
        }
        catch (CultureNotFoundException) { return day; }
    }

    /// <summary>
    /// Validates the due date: it must lie at least one day and at most <see cref="MaxDays"/>
    /// days ahead.
    /// </summary>
    public static LayawayError ValidateUntil(string until, string today)
    {
        if (!IsDay(until)) return LayawayError.UntilInvalid;
        int n = DaysLeft(until, today);
        // Today itself is rejected, tomorrow is the earliest accepted day and day 365 is still
        // allowed. An invalid today makes DaysLeft 0, so it reports UntilPast.
        if (n < 1) return LayawayError.UntilPast;
        return n > MaxDays ? LayawayError.UntilTooFar : LayawayError.None;
    }

    /// <summary>Validates creating a reservation without expecting an already selected customer.</summary>
    public static LayawayError ValidateDraft(string name, string until,
        long depositMinor, long totalMinor, string today)
    {
        // Checks run in this order and the first failure is reported, so an empty ticket hides
        // every other error.
        if (totalMinor <= 0) return LayawayError.EmptyTicket;
        if (string.IsNullOrWhiteSpace(name)) return LayawayError.NameRequired;
        LayawayError uerr = ValidateUntil(until, today);
        if (uerr != LayawayError.None) return uerr;
        if (depositMinor <= 0) return LayawayError.DepositRequired;
        // A deposit equal to the total is rejected, e.g. total 5000 and deposit 5000 gives
        // DepositTooMuch.
        return depositMinor >= totalMinor ? LayawayError.DepositTooMuch : LayawayError.None;
    }

    /// <summary>Validates a prepayment, which must stay below the remaining balance.</summary>
    public static LayawayError ValidatePayment(long amountMinor, long remainingMinor)
    {
        if (amountMinor <= 0) return LayawayError.AmountRequired;
        // The amount must stay strictly below the balance, e.g. remaining 3000 and amount 3000
        // gives AmountTooMuch.
        return amountMinor < remainingMinor ? LayawayError.None : LayawayError.AmountTooMuch;
    }

    /// <summary>Validation message text.</summary>
    public static string ErrorText(PosLayawayTexts t, LayawayError e) => e switch
    {
        LayawayError.NameRequired => t.ErrName,
        LayawayError.UntilInvalid => t.ErrUntil,
        LayawayError.UntilPast => t.ErrUntilPast,
        LayawayError.UntilTooFar => t.ErrUntilFar,
        LayawayError.DepositRequired => t.ErrDeposit,
        LayawayError.DepositTooMuch => t.ErrDepositTooMuch,
        LayawayError.EmptyTicket => t.ErrEmpty,
        LayawayError.AmountRequired => t.ErrAmount,
        LayawayError.AmountTooMuch => t.ErrAmountTooMuch,
        _ => "",
    };

    /// <summary>Hold outcome text.</summary>
    public static string? HoldText(PosLayawayTexts t, string? hold) => hold switch
    {
        LayawayHold.Held => t.HoldHeld,
        LayawayHold.Short => t.HoldShort,
        LayawayHold.Untracked => t.HoldUntracked,
        LayawayHold.Failed => t.HoldFailed,
        _ => null,
    };

    /// <summary>
    /// Parses money entered as major text into minor units through Double. Examples:
    /// "2 199,01", "500". Invalid or non-finite values become zero.
    /// </summary>
    public static long ParseMinor(string? text)
    {
        // Spaces are stripped and a comma becomes the decimal point, so "2 199,01" parses as
        // 2199.01 and gives 219901. Text with both a comma and a point, such as "1,234.50", fails
        // and gives 0.
        string n = (text ?? "").Replace(" ", "").Replace(" ", "").Replace(',', '.').Trim();
        return Double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
               && double.IsFinite(d)
            ? ToMinor(d) : 0;
    }

    // ─── Fiscal advances and the ticket balance ──────────────────────────────────────

    /// <summary>
    /// An advance is fiscal per its <c>fiscalized : bool</c> marker; entries without the marker
    /// count as fiscal when they carry a sign.
    /// </summary>
    public static bool Fiscalized(PosAdvanceEntry a) =>
        a.Fiscalized ?? !string.IsNullOrEmpty(a.Sign);

    /// <summary>
    /// Fiscally active advance amounts in minor units, for offsetting goods receipts. A
    /// refunded advance no longer reduces the invoice because its money has been returned.
    /// </summary>
    public static long FiscalOffsetMinor(IEnumerable<PosAdvanceEntry> advances) =>
        advances.Where(a => string.IsNullOrEmpty(a.RefundedBy) && Fiscalized(a)).Sum(a => ToMinor(a.Amount));

    /// <summary>Ticket balance from all unrefunded advances, fiscal or not.</summary>
    public static LayawayMoney Money(double totalMajor, IEnumerable<PosAdvanceEntry> advances)
    {
        // Each advance is rounded to minor units before summing. The balance never goes below
        // zero, e.g. total 100.00 with advances 30.00 and 20.00 gives 10000, 5000 and 5000.
        long advanced = advances.Where(a => string.IsNullOrEmpty(a.RefundedBy)).Sum(a => ToMinor(a.Amount));
        long total = ToMinor(totalMajor);
        return new(total, advanced, Math.Max(0, total - advanced));
    }

    /// <summary>
    /// Sign of a prepayment: full once the prior amount plus this amount reaches the total.
    /// </summary>
    public static string PaymentSign(long priorMinor, long amountMinor, long totalMinor) =>
        totalMinor > 0 && priorMinor + amountMinor >= totalMinor
            ? "full_prepayment" : "partial_prepayment";

    /// <summary>
    /// A Russian fiscal sale is permitted only when the method sign appears in its advertised
    /// capabilities. Other locales keep the ordinary POS payment behavior.
    /// </summary>
    public static bool FiscalReady(bool ru, FiscalPayCaps? caps) =>
        !ru || (caps?.PaymentMethodSign ?? false);

    /// <summary>First receipt idempotency key.</summary>
    public static string NewOpId(string orderId, long nowMs) =>
        "lay_" + orderId + "_" + Base36(nowMs);

    /// <summary>Deterministic refund operation id for the same reservation.</summary>
    public static string CancelOpId(string orderId) => "layc_" + orderId;

    /// <summary>
    /// Lower-case unsigned base-36 without culture-specific digits. Zero or negative values
    /// yield "0".
    /// </summary>
    internal static string Base36(long v)
    {
        if (v <= 0) return "0";
        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var s = new Stack<char>();
        long x = v;
        while (x > 0)
        {
            // Digits come out least significant first and the stack reverses them, e.g. 36 gives
            // "10" and 35 gives "z".
            s.Push(digits[(int)(x % 36)]);
            x /= 36;
        }
        return new string([.. s]);
    }

    // ─── Aggregate and list-row operations ──────────────────────────────────────

    /// <summary>Server-hold items: lines not cancelled or rejected, with an item id and positive quantity.</summary>
    public static IReadOnlyList<LayawayHoldItem> HoldItems(IEnumerable<OrderItem> items) =>
        [.. items
            .Where(i =>
            {
                // The effective workflow status decides exclusion, not the raw line status.
                string wf = OrderAcceptance.EffectiveWorkflowStatus(i);
                return wf is not (OrderWorkflowStatus.Cancelled or OrderWorkflowStatus.Rejected)
                       && !string.IsNullOrEmpty(i.ItemId) && i.Quantity > 0;
            })
            .Select(i => new LayawayHoldItem(
                i.ItemId,
                string.IsNullOrEmpty(i.VariantId) ? null : i.VariantId, i.Quantity))];

    /// <summary>Refund order: unrefunded advances with a positive amount, newest first.</summary>
    public static IReadOnlyList<PosAdvanceEntry> RefundPlan(IEnumerable<PosAdvanceEntry> advances) =>
        [.. advances
            .Where(a => string.IsNullOrEmpty(a.RefundedBy) && ToMinor(a.Amount) > 0)
            .OrderByDescending(a => a.PaidAt ?? "", StringComparer.Ordinal)];

    /// <summary>Receipt ids of unrefunded advances that have one.</summary>
    public static IReadOnlyList<string> OffsetReceiptIds(IEnumerable<PosAdvanceEntry> advances) =>
        [.. advances
            .Where(a => string.IsNullOrEmpty(a.RefundedBy) && !string.IsNullOrEmpty(a.ReceiptId))
            .Select(a => a.ReceiptId!)];

    /// <summary>Constructs an active reservation record.</summary>
    public static PosLayaway New(string until, string name, string? phone, string? note,
        string? by, string nowIso) =>
        new(LayawayStatus.Active, until, nowIso, name.Trim(),
            string.IsNullOrEmpty(phone?.Trim()) ? null : phone!.Trim(),
            string.IsNullOrEmpty(by) ? null : by,
            string.IsNullOrEmpty(note?.Trim()) ? null : note!.Trim());

    /// <summary>Orders with a valid layaway day, ordered by due date.</summary>
    public static IReadOnlyList<LayawayListRow> ActiveList(IEnumerable<OrderSummary> open) =>
        [.. open.Where(o => IsDay(o.LayawayUntil))
            .OrderBy(o => o.LayawayUntil, StringComparer.Ordinal)
            .Select(o => new LayawayListRow(o, o.LayawayUntil))];

    /// <summary>Badge text, or null when the order has no valid layaway.</summary>
    public static string? Badge(PosLayawayTexts t, string? until, string locale) =>
        IsDay(until) ? PosLayawayTexts.Fill(t.Badge, "date", FormatDay(until!, locale)) : null;

    /// <summary>The quote of an order on an active layaway: its deposits count as paid, so the guest pays what remains
    /// after them (what <see cref="WithClose"/> then offsets them against).</summary>
    public static PayQuote Remaining(PayQuote q, OrderPosPayment? posPayment, string currency)
    {
        long advanceMinor = posPayment is not null && Of(posPayment) is { Active: true } ? OrderAdvances.ActiveMinor(posPayment, currency) : 0;
        if (advanceMinor <= 0) return q;
        long paidMinor = BillMoney.ToMinor(q.Paid, currency) + advanceMinor;
        return q with
        {
            Paid = BillMoney.FromMinor(paidMinor, currency),
            Due = BillMoney.FromMinor(Math.Max(0, BillMoney.ToMinor(q.Due, currency) - advanceMinor), currency),
            FullyCovered = paidMinor + 1 >= BillMoney.ToMinor(q.ChargedTotal, currency),
        };
    }

    /// <summary>
    /// Closes an active layaway in the settlement. Settlements without an active reservation
    /// are returned unchanged.
    /// </summary>
    public static StoredValueSettle WithClose(StoredValueSettle sv,
        OrderPosPayment posPayment, string currency, string nowIso)
    {
        PosLayaway? lay = Of(posPayment);
        // Settlements with an inactive reservation, or with no tender, pass through untouched.
        if (lay is not { Active: true } || sv.Tender is not { } tender) return sv;
        IReadOnlyList<PosAdvanceEntry> advances = PosAdvances.Of(posPayment);
        long advanceMinor = OrderAdvances.ActiveMinor(posPayment, currency);
        // With no positive advance there is nothing to offset, so the settlement stays as is.
        if (advanceMinor <= 0) return sv;
        // Falls back to the tender's plain payments when no order split is set.
        IReadOnlyList<PaymentShare> shares = tender.OrderPayments ?? [.. tender.Payments];
        return sv with
        {
            Tender = tender with
            {
                OrderPayments = [new PaymentShare(PosLayaways.Tender,
                                     BillMoney.FromMinor(advanceMinor, currency)), .. shares],
                AdvanceOffsetIds = OffsetReceiptIds(advances),
                PosPaymentExtra = new JsonObject { ["layaway"] = (lay with
                    { Status = LayawayStatus.Completed, CompletedAt = nowIso }).Json() },
            }
        };
    }

    /// <summary>True when payment is already stored and has not been refunded yet.</summary>
    public static bool CancelGuarded(OrderPosPayment posPayment)
    {
        PosLayaway? lay = Of(posPayment);
        // Only an active reservation with at least one unrefunded advance blocks a plain cancel.
        return lay is { Active: true } && PosAdvances.Of(posPayment).Any(a => string.IsNullOrEmpty(a.RefundedBy));
    }
}
