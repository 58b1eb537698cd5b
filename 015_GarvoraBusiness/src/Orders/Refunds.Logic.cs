/*
 * Works out how much of an order's online payment can be refunded and turns refund inputs and
 * server replies into fixed codes. Amounts are converted between major and minor currency units
 * using a per-currency decimal table. The refunds[] list and other raw fields are read from the
 * order's extra JSON fields. Eligibility derives the refund kind, remaining and available sums,
 * then EffectiveAvailable and DoneConfirmed adjust for a remembered result. AmountFor picks the
 * sum for the chosen mode, OpId and Body build the POST, and OutcomeOf, FailureOf and
 * RightFromStaffMe read the replies. All members are static; the lookup tables are read-only.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Garvora.Business.Data;
using Garvora.Core.Models;
using Garvora.Orders.Logic;

namespace Garvora.Business.Orders;

/// <summary>
/// Возвраты оплаты заказов — чистая логика: суммы в минорных
/// единицах, вид возврата, право, тело запроса и разбор ответа.
/// Каждый опознанный сбой — стабильный код.
/// </summary>
public static class Refunds
{
    /// <summary>
    /// POST target used by SessionRefundApi.SendAsync.
    /// </summary>
    public const string PathRefund = "/admin/payments/refund";

    /// <summary>Предустановленные причины — ключи.</summary>
    public static readonly IReadOnlyList<string> ReasonPresetKeys =
        [ "complaint", "wrong-order", "late" ];

    /// <summary>
    /// CleanReason cuts a trimmed reason to this many characters.
    /// </summary>
    public const int MaxReason = 300;
    /// <summary>
    /// 5 × 60 × 1000 = 300000 ms; EffectiveAvailable ignores a remembered result older than this.
    /// </summary>
    public const long DoneTtlMs = 5 * 60 * 1000;

    /// <summary>Раздел app-permissions для онлайн-оплат.</summary>
    public const string Section = "online-payments";

    /// <summary>Валюты, у которых не 2 десятичных знака; остальные — 2.</summary>
    public static readonly IReadOnlyDictionary<string, int> MinorUnits =
        new Dictionary<string, int>
        {
            ["BHD"] = 3, ["BIF"] = 0, ["CLF"] = 4, ["CLP"] = 0, ["DJF"] = 0,
            ["GNF"] = 0, ["HUF"] = 0, ["IQD"] = 3, ["ISK"] = 0, ["JOD"] = 3,
            ["JPY"] = 0, ["KMF"] = 0, ["KRW"] = 0, ["KWD"] = 3, ["LYD"] = 3,
            ["OMR"] = 3, ["PYG"] = 0, ["RWF"] = 0, ["TND"] = 3, ["TWD"] = 0,
            ["UGX"] = 0, ["UYI"] = 0, ["UYW"] = 4, ["VND"] = 0, ["VUV"] = 0,
            ["XAF"] = 0, ["XOF"] = 0, ["XPF"] = 0,
        };

    /// <summary>Коды ошибок, при которых возврат делается на кассе.</summary>
    private static readonly HashSet<string> AtTillCodes =
        new(StringComparer.Ordinal)
        { "no_payment_provider", "no_charge_id", "not_supported",
          "provider_not_connected", "unknown_charge" };

    /// <summary>
    /// The code is trimmed and upper-cased before lookup, so " jpy" gives 0; null, empty or
    /// unlisted codes give 2.
    /// </summary>
    public static int MinorUnitsOf(string currency)
    {
        string code = (currency ?? "").Trim().ToUpperInvariant();
        return MinorUnits.TryGetValue(code, out int v) ? v : 2;
    }

    /// <summary>
    /// 10 raised to the decimal count, e.g. KWD → 1000, JPY → 1, EUR → 100.
    /// </summary>
    private static double Factor(string currency) => Math.Pow(10.0, MinorUnitsOf(currency));

    /// <summary>Перевод в минорные единицы — floor(x·10^d + 0.5).</summary>
    public static long ToMinor(double major, string currency) =>
        (long)Math.Floor(major * Factor(currency) + 0.5);

    /// <summary>
    /// Inverse of ToMinor, e.g. 1234 EUR → 12.34.
    /// </summary>
    public static double ToMajor(long minor, string currency) => minor / Factor(currency);

    // Ввод суммы: цифры и необязательная дробная часть после точки («,» заменяется на «.»).
    private static readonly Regex AmountRx =
        new(@"^\d+(\.\d*)?$", RegexOptions.CultureInvariant);

    /// <summary>Сумма ручного возврата — минорные единицы или null (текст пустой/не число/дробная часть длиннее разменных денег/<=0).</summary>
    public static long? ParseAmount(string text, string currency)
    {
        // Only ASCII and no-break spaces are removed, and a comma becomes the decimal point: "1
        // 234,5" → "1234.5".
        string t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace(',', '.');
        // The pattern needs a leading digit, so ".5", "-1" and "1e3" are rejected, while "5."
        // passes.
        if (t.Length == 0 || !AmountRx.IsMatch(t)) return null;
        int dot = t.IndexOf('.');
        // Counts the digits after the point: "1.234" is refused for EUR (2) but kept for KWD (3),
        // and "5.0" is refused for JPY (0).
        if (dot >= 0 && t.Length - dot - 1 > MinorUnitsOf(currency)) return null;
        // The finiteness check catches digit strings so long that they parse to infinity.
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double major)
            || !double.IsFinite(major))
            return null;
        // Half-up rounding; a value such as "0.00" gives 0 and is rejected as not positive.
        long minor = ToMinor(major, currency);
        return minor > 0 ? minor : null;
    }

    // ---- Записи возвратов — раздел refunds[] ----

    private static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.GetValueKind() == JsonValueKind.String && v.GetValue<string>().Trim() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Accepts a JSON number or a numeric string ("12.5" → 12.5); booleans, non-numeric text and
    /// non-finite values give null.
    /// </summary>
    private static double? Num(JsonObject o, string k)
    {
        if (o[k] is not JsonValue v) return null;
        string raw = v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : v.ToJsonString();
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)
               && double.IsFinite(d) ? d : null;
    }

    /// <summary>
    /// Accepts JSON true/false or a string that bool.TryParse reads, such as "True"; any other
    /// value or a missing key gives null.
    /// </summary>
    private static bool? Bool(JsonObject o, string k) =>
        o[k] is JsonValue v ? v.GetValueKind() switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(v.GetValue<string>(), out bool b) ? b : (bool?)null,
            _ => null,
        } : null;

    /// <summary>
    /// Half-up rounding: 2.5 → 3, -2.5 → -2.
    /// </summary>
    private static long Round(double d) => (long)Math.Floor(d + 0.5);

    /// <summary>
    /// Read-model: запись без refundId отбрасывается; сумма без числа — 0, статус без значения — pending.
    /// </summary>
    public static IReadOnlyList<RefundEntry> Entries(JsonNode? raw)
    {
        // A missing field or a non-array value gives an empty list, not null.
        if (raw is not JsonArray a) return Array.Empty<RefundEntry>();
        var list = new List<RefundEntry>();
        foreach (JsonNode? node in a)
        {
            // Elements that are not objects are skipped silently.
            if (node is not JsonObject obj) continue;
            string? id = Str(obj, "refundId");
            if (id == null) continue;
            // A missing or non-numeric amountMinor becomes 0. The unknown-outcome flag is set only
            // when outcome is exactly "unknown" after trimming.
            list.Add(new RefundEntry(
                id,
                Round(Num(obj, "amountMinor") ?? 0),
                Str(obj, "status") ?? "pending",
                Str(obj, "reason"),
                Str(obj, "createdAt"),
                Str(obj, "provider"),
                Str(obj, "outcome") == "unknown"));
        }
        return list;
    }

    // ---- Сырые поля заказа ----

    public static JsonNode? Field(OrderFile order, string key) =>
        order.UnknownFields is { } f && f.TryGetValue(key, out JsonElement e)
            ? JsonNode.Parse(e.GetRawText())
            : null;

    /// <summary>
    /// Yields the trimmed text only for a non-empty JSON string; numbers and other kinds give null.
    /// </summary>
    private static string? FieldStr(OrderFile order, string key) =>
        Field(order, key) is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>().Trim() is { Length: > 0 } s ? s : null
            : null;

    public static string? ProviderOf(OrderFile order) => FieldStr(order, "paymentProvider");

    /// <summary>
    /// Payment statuses that count as paid, compared after Eligibility lower-cases the status.
    /// </summary>
    private static readonly HashSet<string> Paid = new(StringComparer.Ordinal)
        { "paid", "partially_refunded" };

    /// <summary>
    /// A finite PaidAmountMinor is rounded and used; otherwise TotalAmount is converted, e.g. 10.5
    /// EUR → 1050. Negative results are clamped to 0.
    /// </summary>
    public static long RemainingMinor(OrderFile order) =>
        Math.Max(0L,
            order.PaidAmountMinor is { } m && double.IsFinite(m)
                ? Round(m)
                : ToMinor(order.TotalAmount, order.Currency));

    /// <summary>
    /// Online needs both a provider and a charge id as non-empty strings.
    /// </summary>
    public static bool IsOnline(OrderFile order) =>
        ProviderOf(order) != null && FieldStr(order, "paymentChargeId") != null;

    /// <summary>
    /// AIR/Refunds OrderEligibility — вид возврата заказа, остаток, доступная сумма и суммы в пути.
    /// </summary>
    public static RefundEligibility Eligibility(OrderFile? order)
    {
        // With no order, the refunds list is null rather than empty.
        if (order == null)
            return new RefundEligibility(RefundKind.None, 0, 0, null, null,
                0, null);

        // A missing PaymentStatus becomes "", which allows the Status fallback below.
        string paid = order.PaymentStatus?.Trim().ToLowerInvariant() ?? "";
        IReadOnlyList<RefundEntry> entries = Entries(Field(order, "refunds"));
        // The latest entry whose result is unknown and that is not completed; it is carried
        // through to most results.
        RefundEntry? unknown = entries
            .LastOrDefault(e => e.OutcomeUnknown && !e.Completed);
        // Every entry not marked completed counts as money in flight, whatever its status.
        long inFlight = entries
            .Where(e => !e.Completed)
            .Sum(e => e.AmountMinor);

        bool online = IsOnline(order);
        string? provider = ProviderOf(order);
        // An online order already marked refunded is reported as Refunded before the paid check.
        if (online && paid == "refunded")
            return new RefundEligibility(RefundKind.Refunded, 0, 0, provider, entries,
                0, unknown);

        // Status "paid" is used only when PaymentStatus is empty, so an explicit "unpaid" is not
        // overridden.
        bool isPaid = Paid.Contains(paid) ||
            (paid.Length == 0 && order.Status?.Trim().ToLowerInvariant() == "paid");
        // Unpaid orders still return their entries and unknown record.
        if (!isPaid)
            return new RefundEligibility(RefundKind.None, 0, 0, null, entries,
                0, unknown);
        // A paid order without provider and charge id is refunded at the till, with zero sums and
        // no unknown record.
        if (!online)
            return new RefundEligibility(RefundKind.AtTill, 0, 0, null, entries,
                0, null);

        // Nothing left to refund counts as already refunded.
        long remaining = RemainingMinor(order);
        if (remaining <= 0)
            return new RefundEligibility(RefundKind.Refunded, 0, 0, provider, entries,
                0, unknown);
        // Example: remaining 5000, in flight 2000 → available 3000; with 6000 in flight the result
        // is clamped to 0.
        long available = Math.Max(0, remaining - inFlight);
        return new RefundEligibility(RefundKind.Online, remaining, available, provider,
            entries, inFlight, unknown);
    }

    /// <summary>AIR/Refunds RefundStateStore.effectiveAvailable.</summary>
    public static long EffectiveAvailable(
        RefundEligibility e,
        RefundOrderState? st,
        long nowMs)
    {
        // Without both a remembered result and the request that produced it, the computed
        // available sum is used as is.
        RefundOutcome? done = st?.Done;
        RefundRequest? sent = st?.DoneRequest;
        if (done == null || sent == null)
            return e.AvailableMinor;
        // Запомненный итог учитывается только свежий, не дубликат и completed.
        if (nowMs - st!.DoneAtMs > DoneTtlMs
            || done.Duplicate || done.Status != "completed")
            return e.AvailableMinor;
        // The remembered sum is subtracted only while remaining still equals its value before the
        // request. Once reloaded order data reflects the refund, remaining changes and nothing is
        // subtracted twice.
        if (e.RemainingMinor != sent.RemainingBefore)
            return e.AvailableMinor;
        // Example: available 5000, remembered completed 2000, RemainingBefore 5000 and remaining
        // 5000 → 3000.
        return Math.Max(0, e.AvailableMinor - done.AmountMinor);
    }

    /// <summary>
    /// AIR/Refunds RefundStateStore.DoneConfirmed — итог completed, или op-id запомненного запроса совпал с завершённой записью refunds[].
    /// </summary>
    public static bool DoneConfirmed(RefundEligibility e, RefundOrderState? st)
    {
        // No remembered result means nothing to confirm.
        RefundOutcome? done = st?.Done;
        if (done == null) return false;
        // A completed result counts as confirmed with no further check.
        if (done.Status == "completed") return true;
        // Otherwise the remembered request's op-id must match a completed refunds[] record.
        string? op = st!.DoneRequest?.OpId;
        return op != null && e.RefundsList.Any(r => r.RefundId == op && r.Completed);
    }

    // ---- Позиции для возврата ----

    private static bool CancelledOrRejected(OrderItem i)
    {
        // Uses the workflow status from OrderAcceptance, so cancelled or rejected lines are
        // excluded from refunds.
        string w = OrderAcceptance.EffectiveWorkflowStatus(i);
        return w == "cancelled" || w == "rejected";
    }

    /// <summary>
    /// AIR/Refunds RefundableLines — позиции, не отменённые и не отклонённые, с положительной суммой.
    /// </summary>
    public static IReadOnlyList<OrderItem> RefundableLines(OrderFile order) =>
        order.Items.Where(i => !CancelledOrRejected(i) && i.TotalPrice > 0).ToList();

    /// <summary>
    /// AIR/Refunds RefundAmounts.itemsMinor — floor(total·10^d + 0.5) на строку; сумма отмеченных, усечённая до capMinor.
    /// </summary>
    public static long ItemsMinor(
        OrderFile order,
        IReadOnlySet<string> lineIds,
        long capMinor)
    {
        // Each line is converted separately and then summed; ids not among the refundable lines
        // are ignored. Example: 2.50 and 1.25 EUR → 250 + 125 = 375.
        long sum = RefundableLines(order)
            .Where(i => lineIds.Contains(i.LineId))
            .Sum(i => ToMinor(i.TotalPrice, order.Currency));
        // Capped at the given limit, e.g. 375 with cap 300 → 300.
        return Math.Min(sum, capMinor);
    }

    /// <summary>
    /// Сумма возврата по режиму — null, если полная или по позициям не положительна, а ручная пуста, не число, не положительна или сверх available.
    /// </summary>
    public static long? AmountFor(
        RefundMode mode,
        OrderFile order,
        long availableMinor,
        IReadOnlySet<string> lineIds,
        string amountText) =>
        mode switch
        {
            RefundMode.Full => availableMinor > 0 ? availableMinor : null,
            RefundMode.Items => ItemsMinor(order, lineIds, availableMinor) is > 0 and var v
                ? v
                : null,
            _ => ParseAmount(amountText, order.Currency) is { } manual
                 && manual <= availableMinor
                ? manual : null,
        };

    // ---- Право и тело запроса ----

    /// <summary>AIR/Refunds.overLimit — сумма сверх известного предела права; без предела — false.</summary>
    public static bool OverLimit(RefundRight right, long amountMinor, string currency) =>
        right.LimitMinor(currency) is { } limit && amountMinor > limit;

    /// <summary>
    /// AIR/Refunds RefundStateStore.opId — первичный op-id app-refund:orderId:remainingBefore:amount; повтор с теми же числами даёт тот же op-id.
    /// </summary>
    public static string OpId(string orderId, long remainingBefore, long amountMinor) =>
        $"app-refund:{orderId}:{remainingBefore}:{amountMinor}";

    /// <summary>Пустая после обрезки причина не идёт в wire.</summary>
    public static string? CleanReason(string? reason)
    {
        // Trimmed first, then cut to MaxReason characters; empty text gives null.
        string r = (reason ?? "").Trim();
        if (r.Length > MaxReason) r = r[..MaxReason];
        return r.Length == 0 ? null : r;
    }

    /// <summary>
    /// Тело POST возврата; reason — только непустая.
    /// </summary>
    public static JsonObject Body(RefundRequest r)
    {
        // amountMinor is sent as an integer count of minor units.
        var obj = new JsonObject
        {
            ["userId"] = r.UserId,
            ["locationId"] = r.LocationId,
            ["domain"] = r.Domain,
            ["orderId"] = r.OrderId,
            ["opId"] = r.OpId,
            ["amountMinor"] = r.AmountMinor,
        };
        // The reason key is left out entirely when it is empty.
        if (CleanReason(r.Reason) is { } reason) obj["reason"] = reason;
        return obj;
    }

    // ---- Разбор ответа ----

    /// <summary>
    /// AIR/Refunds RefundClient.parseDone — итог из body.refund (без суммы — запрошенная); reconciliation.status failed — итог неизвестен.
    /// </summary>
    public static RefundOutcome OutcomeOf(JsonObject? body, long requested)
    {
        // A refund or reconciliation value that is not an object is treated as absent.
        JsonObject? refund = body?["refund"] as JsonObject;
        JsonObject? recon = body?["reconciliation"] as JsonObject;
        // Takes the server's amountMinor rounded half-up, or the requested sum when it is missing
        // or non-numeric.
        long amount = refund != null && Num(refund, "amountMinor") is { } a
            ? Round(a)
            : requested;
        // Статус отсутствует — считается completed.
        return new RefundOutcome(
            amount,
            (refund != null ? Str(refund, "status") : null) ?? "completed",
            body != null && Bool(body, "duplicate") == true,
            recon != null && Str(recon, "status") == "failed");
    }

    /// <summary>
    /// Status 0, 401 and 403 are decided first, then the error code, then the remaining status
    /// codes. Because codes are checked before 404/405/501, a 404 carrying "nothing_to_refund"
    /// becomes Nothing.
    /// </summary>
    public static RefundFailure FailureOf(ApiResponse r)
    {
        // Only the code part of AggregatorActions.ErrorOf is used.
        string code = AggregatorActions.ErrorOf(r).Item1;
        switch (r.Status)
        {
            // Status 0 is read as no HTTP response.
            case 0: return RefundFailure.Network;
            case 401: return RefundFailure.Session;
            case 403:
                // A 403 is OverLimit only for the over-limit code; any other 403 is NotAllowed.
                return code == "refund_over_limit" ? RefundFailure.OverLimit : RefundFailure.NotAllowed;
            default:
                if (code == "nothing_to_refund") return RefundFailure.Nothing;
                // Codes listed in AtTillCodes send the refund to the till.
                if (AtTillCodes.Contains(code)) return RefundFailure.AtTill;
                if (code == "refund_outcome_unknown") return RefundFailure.OutcomeUnknown;
                if (code == "refund_in_progress") return RefundFailure.InProgress;
                if (code == "refund_reconciliation_required") return RefundFailure.Reconcile;
                // A 502 with no recognised code is still treated as a provider failure.
                if (code == "provider_error" || r.Status == 502) return RefundFailure.Provider;
                break;
        }
        switch (r.Status)
        {
            case 404:
                // A 404 whose code starts with "http_" counts as the endpoint being unavailable;
                // other 404s mean not found.
                return code.StartsWith("http_", StringComparison.Ordinal)
                    ? RefundFailure.Unavailable
                    : RefundFailure.NotFound;
            case 405:
            case 501:
                return RefundFailure.Unavailable;
            default:
                // Any other status, including 2xx with an unrecognised code, ends here as Server.
                return RefundFailure.Server;
        }
    }

    /// <summary>AIR/Refunds RefundFailure.retryable.</summary>
    public static bool Retryable(RefundFailure f) =>
        f is RefundFailure.Network or RefundFailure.InProgress or RefundFailure.OutcomeUnknown
            or RefundFailure.Provider or RefundFailure.Reconcile or RefundFailure.Server;

    /// <summary>
    /// Право по ответу /admin/staff/me: работник с тем же sub, раздел online-payments в roleDoc.sections без запрета edit и pos.canVoid; pos.maxOnlineRefund — предел. Не работник или чужой sub — Unknown, иначе без права — None.
    /// </summary>
    public static RefundRight RightFromStaffMe(string body, string sub)
    {
        // A body that does not parse to an object gives Unknown.
        if (BusinessEnv.ParseObject(body) is not JsonObject o) return RefundRight.Unknown;
        // Anything but an explicit true, including a missing flag, gives Unknown.
        if (Bool(o, "isEmployee") != true) return RefundRight.Unknown;   // не работник
        // sub is compared after trimming the given value, with ordinal case-sensitive matching.
        if (string.IsNullOrWhiteSpace(sub)
            || !string.Equals(Str(o, "sub"), sub.Trim(), StringComparison.Ordinal))
            return RefundRight.Unknown;                                    // ответ не про выбранного
        // Past this point the user is a confirmed staff member, so missing grants give None
        // instead of Unknown.
        if (o["roleDoc"] is not JsonObject doc) return RefundRight.None;
        // A missing or non-array sections value acts as an empty list, which gives None.
        JsonArray secs = doc["sections"] as JsonArray ?? new JsonArray();
        // roleDoc.sections — строки, регистр не важен.
        bool sectionGranted = secs
            .Select(s => s is JsonValue v
                         && v.GetValueKind() == JsonValueKind.String
                ? v.GetValue<string>().Trim().ToLowerInvariant()
                : null)
            .Contains(Section);
        // The section must be listed; non-string entries are ignored.
        if (!sectionGranted) return RefundRight.None;
        // An explicit edit false in sectionAccess denies the right; a missing entry or flag does
        // not.
        if (((doc["sectionAccess"] as JsonObject)?[Section] as JsonObject) is { } grant
            && Bool(grant, "edit") == false)
            return RefundRight.None;
        // pos.canVoid must be an explicit true.
        if (doc["pos"] is not JsonObject pos
            || Bool(pos, "canVoid") != true)
            return RefundRight.None;
        // maxOnlineRefund: отсутствует/отрицательная/не конечная = нет ограничения.
        double? parsedMax = Num(pos, "maxOnlineRefund");
        // Negative values give no limit, e.g. -1 → null while 0 stays a zero limit; missing or
        // non-numeric values also give null.
        double? maxOnline = parsedMax is { } pm && pm >= 0 ? pm : null;
        // Granted, with the optional limit passed to RefundRight as is.
        return new RefundRight(true, maxOnline, true);
    }

    // ---- Имя провайдера — payment-providers.js (iOS BusinessApi.providerName) ----

    public static string ProviderName(string? id) => (id?.Trim().ToLowerInvariant()) switch
    {
        "stripe" => "Stripe",
        "paypal" => "PayPal",
        "square" => "Square",
        "yookassa" => "ЮKassa",
        "tochka" => "Точка",
        "bog" => "Bank of Georgia",
        "tbc" => "TBC",
        "flitt" => "Flitt",
        "payriff" => "Payriff",
        "paytr" => "PayTR",
        "iyzico" => "iyzico",
        "viva" => "Viva",
        "airwallex" => "Airwallex",
        "paytabs" => "PayTabs",
        not null and { Length: > 0 } => char.ToUpperInvariant(id!.Trim()[0]) + id.Trim()[1..],
        _ => "",
    };
}
