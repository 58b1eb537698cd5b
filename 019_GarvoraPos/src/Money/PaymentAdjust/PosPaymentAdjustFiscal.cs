using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>
/// Фискальная пара коррекции — чистое ядро: возможности ККТ и формат чека на
/// входе, payload обеих ветвей на выходе. Ноль I/O: касса читает состояние и разделы
/// конфигурации и передаёт сюда значения.
/// </summary>
public static class PosPaymentAdjustFiscal
{
    /// <summary>
    /// Код формата фискального документа (ФФД):
    /// "1.05"/"105"/2 -> "1.05", "1.10"/"1.1"/"110"/3 -> "1.1",
    /// "1.20"/"1.2"/"120"/4 -> "1.2", иначе null. Значение принимается
    /// числом (Number) или строкой — оба вида поддержаны.
    /// </summary>
    public static string? NormalizeFfd(JsonNode? raw)
    {
        var s = raw switch
        {
            JsonValue v when v.TryGetValue<string>(out var str) => str,
            JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.Number
                => v.ToJsonString(),
            _ => "",
        };
        // A comma decimal separator is accepted, so "1,05" maps to "1.05".
        s = s.Trim().Replace(',', '.');
        return s is "1.05" or "105" or "2" ? "1.05"
             : s is "1.10" or "1.1" or "110" or "3" ? "1.1"
             : s is "1.20" or "1.2" or "120" or "4" ? "1.2"
             : null;
    }

    /// <summary>
    /// Возможности ККТ из состояния устройства (capabilities, смена в ops.shift).
    /// <paramref name="registration"/> — сырой ответ регистрации (поле ffdVersion может
    /// быть и внутри обёрток registration/value); <paramref name="ops"/> — сырое состояние
    /// смены. Коррекция с позициями при неизвестном ФФД даёт ffd_unknown.
    /// </summary>
    public static AdjustKktProbe KktOf(JsonNode? status, JsonNode? ops = null,
        JsonNode? registration = null)
    {
        // Without a status object the probe is not Ready and nothing is enabled.
        if (status is not JsonObject root)
            return new AdjustKktProbe(new AdjustKkt(null, false, false), false, null, false);
        var caps = root["capabilities"] as JsonObject;

        // A missing or non-boolean capability counts as false.
        bool Cap(string k) => caps?[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;

        var regObj = registration as JsonObject;
        // A top-level ffdVersion takes precedence over the wrapped ones.
        var ffdNode = regObj?["ffdVersion"]
            ?? (regObj?["registration"] as JsonObject)?["ffdVersion"]
            ?? (regObj?["value"] as JsonObject)?["ffdVersion"];
        var ffd = NormalizeFfd(ffdNode);
        var shift = ops is JsonObject op ? op : root["ops"] as JsonObject;
        bool shiftOpen = (shift?["shift"] as JsonObject)?["state"] is JsonValue s
            && s.TryGetValue<string>(out var st) && st == "open";
        // Correction is enabled only with both capabilities and a known format; capabilities
        // without a format report ffd_unknown instead.
        var corrKkt = Cap("correction") && Cap("correctionItems");

        return new AdjustKktProbe(
            new AdjustKkt(ffd, shiftOpen, corrKkt && ffd != null),
            Reachable: true,
            Note: corrKkt && ffd == null ? "ffd_unknown" : null,
            SubjectSign: Cap("subjectSign"));
    }

    /// <summary>Нормализованный режим оплаты: cash, card или other; неизвестный — null.</summary>
    public static string? PaymentMode(string? method) => (method ?? "").Trim().ToLowerInvariant() switch
    {
        "cash" => "cash",
        "card" or "online" or "transfer" or "sbp" => "card",
        "other" => "other",
        _ => null,
    };

    /// <summary>
    /// Rounds half away from zero on the scaled double, so 0.125 becomes 13 kopecks.
    /// </summary>
    static long Minor(double v) => (long)Math.Round(v * 100, MidpointRounding.AwayFromZero);

    // null при недопустимом режиме; суммы по нормализованным режимам, порядок первого
    // вхождения.
    static List<(string mode, long amount)>? PaymentsOf(IEnumerable<AdjustTender> tenders)
    {
        var acc = new List<(string mode, long amount)>();
        foreach (var t in tenders)
        {
            var minor = Minor(t.Amount);
            // Non-positive tenders are dropped before their method is checked, so they never cause
            // a method failure.
            if (minor <= 0) continue;
            var mode = PaymentMode(t.Method);
            if (mode is null) return null;
            // Methods that map to one mode are summed: card 1.00 plus sbp 0.50 give a single card
            // entry of 150.
            var i = acc.FindIndex(p => p.mode == mode);
            if (i >= 0) acc[i] = (mode, acc[i].amount + minor);
            else acc.Add((mode, minor));
        }
        return acc;
    }

    /// <summary>
    /// Дата основания коррекции: dd-MM-yyyy из дня в формате yyyy-MM-dd,
    /// иначе "".
    /// </summary>
    public static string BaseDate(string? isoDay)
    {
        return DateOnly.TryParseExact(isoDay ?? "", "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
    }

    /// <summary>
    /// OpId обеих команд пары: у каждой команды свой, с суффиксом -cr и -ci.
    /// </summary>
    public static (string cor, string inc) OpIds(string opId) => (opId + "-cr", opId + "-ci");

    /// <summary>
    /// Пара документов коррекции чека терминала. Берутся позиции с положительным
    /// количеством; нет позиций — failure=empty, недопустимый режим оплаты — failure=method.
    /// Сумма оплат до и после должна совпадать с Total - Tip, иначе failure=mismatch и ни
    /// одной команды. Позиции раскладывает RestSale.FiscalItems, недостающие копейки
    /// добавляются строкой услуги. Суммы — целые копейки; refund_income идёт первым,
    /// income — вторым.
    /// </summary>
    public static AdjustPair BuildPair(string opId, Receipt receipt,
        IReadOnlyList<AdjustTender> before, IReadOnlyList<AdjustTender> after,
        string paidDate, string serviceLineName, bool subjectSign)
    {
        // Lines with zero or negative quantity are ignored entirely.
        var lines = receipt.Items.Where(it => it.Qty > 0).ToList();
        if (lines.Count == 0)
            return new AdjustPair([], 0, "empty");
        var pBefore = PaymentsOf(before);
        var pAfter = PaymentsOf(after);
        if (pBefore == null || pAfter == null)
            return new AdjustPair([], 0, "method");
        var totalMinor = pBefore.Sum(p => p.amount);

        var pAfterTotal = pAfter.Sum(p => p.amount);
        // Tips are not part of the corrected documents: a Total of 1250.50 with Tip 50.00 needs
        // both payment lists to total 120050 kopecks.
        var want = Minor(receipt.Total) - Minor(receipt.Tip);
        // A zero total also catches lists where every tender was skipped.
        if (totalMinor <= 0 || totalMinor != pAfterTotal || totalMinor != want)
            return new AdjustPair([], 0, "mismatch");

        // ReceiptItem -> ReceiptItemInput: позиции раскладывает RestSale.FiscalItems,
        // затем проставляются признаки предмета.
        var goodsInput = lines.Select(it => new ReceiptItemInput(
            it.ItemId, it.Name, it.Options, it.Qty, it.UnitPrice, it.LineTotal, null, null)
            { OpenSubject = it.OpenSubject }).ToList();
        var itemsSum = goodsInput.Sum(it =>
            double.IsFinite(it.LineTotal) && it.LineTotal >= 0
                ? Minor(it.LineTotal) : Minor(it.UnitPrice) * (long)Math.Round(it.Qty));
        var svcMinor = Math.Max(0L, Minor(receipt.ServiceFee));
        // Excess of item lines plus service fee over the paid total, never negative; items 120000,
        // fee 1000, paid 120050 give 950.
        var boundary = Math.Max(0L, itemsSum + svcMinor - totalMinor);
        var items = Receipts.WithSubjectSigns(
            RestSale.FiscalItems(goodsInput, svcMinor, serviceLineName, boundary), subjectSign).ToList();
        // Only a shortfall is topped up with a service line; an excess stays and fails the check
        // below.
        var rounding = totalMinor - Receipts.SumFiscalMinor(items);
        if (rounding > 0)
            items.Add(new FiscalItemLine(serviceLineName, (int)rounding, 1, null));
        if (Receipts.SumFiscalMinor(items) != totalMinor)
            return new AdjustPair([], 0, "mismatch");

        // Each command of the pair gets its own id derived from the shared one.
        var (cor, inc) = OpIds(opId);
        var baseDate = BaseDate(paidDate);
        // Refund of the old payments comes first, income with the new ones second.
        return new AdjustPair([
            new AdjustCorrectionDoc("correction_refund_income",
                CorrectionPayload(cor, "income_refund", pBefore, totalMinor, items, baseDate)),
            new AdjustCorrectionDoc("correction_income",
                CorrectionPayload(inc, "income", pAfter, totalMinor, items, baseDate)),
        ], totalMinor);
    }

    /// <summary>
    /// Документ ветви из ответа печати коррекции (сырой объект) или его
    /// обёртки <c>result</c>: номер документа, фискальный признак и время
    /// (при отсутствии — текущее время UTC).
    /// </summary>
    public static JsonObject? DocOf(string kind, JsonNode? data, DateTimeOffset now)
    {
        var o = data as JsonObject;
        if (o?["result"] is JsonObject inner) o = inner;
        JsonObject? doc = new() { ["kind"] = kind };
        // docNumber may come as a number or a numeric string; zero or negative is omitted.
        if (o?["docNumber"] is JsonValue dv
            && (dv.TryGetValue<long>(out var n) || (dv.TryGetValue<string>(out var ns) && long.TryParse(ns, out n)))
            && n > 0)
            doc["fd"] = n;
        if (o?["fiscalSign"] is JsonValue sv && sv.TryGetValue<string>(out var fs) && fs.Length > 0)
            doc["fp"] = fs;
        doc["at"] = (o?["dateTime"] is JsonValue tv && tv.TryGetValue<string>(out var t) && t.Length > 0)
            ? t
            : now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                System.Globalization.CultureInfo.InvariantCulture);

        return doc;
    }

    static JsonObject CorrectionPayload(string id, string kind, List<(string mode, long amount)> pays, long totalMinor, List<FiscalItemLine> items, string baseDate)
    {
        // Both payloads share amount and items; only id, kind and payments differ.
        JsonObject? o = new()
        {
            ["opId"] = id,
            ["correctionKind"] = kind,
            ["correctionType"] = "self",
            ["amount"] = totalMinor,
            ["items"] = new JsonArray([.. items.Select(l => (JsonNode?)l.ToJson())]),
            ["payments"] = new JsonArray([.. pays.Select(p => (JsonNode?)new JsonObject { ["mode"] = p.mode, ["amount"] = p.amount })]),
        };
        // An unparseable paid date simply leaves baseDocDate out.
        if (baseDate.Length > 0) o["baseDocDate"] = baseDate;
        return o;
    }
}
