/*
 * Turns JSON from the bridge into waybill, document-result, status and balance records, and builds
 * the JSON bodies for write-off and receipt-act documents. ParseWaybills feeds
 * WaybillReconciliation, which tracks scanned marks, extra marks and hand-entered quantities
 * against one waybill. It then decides between a full or partial receipt and emits the act body
 * through BuildAct. Snapshot and Restore carry that progress across restarts, matched by the
 * waybill key. Operation ids come from ShortHash over stable inputs, so resending the same
 * write-off or act yields the same opId.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;

/// <summary>Чистая логика ТСД ЕГАИС, без UI.</summary>
public static class EgaisRules
{
    /// <summary>
    /// A null from TsdJson.Str becomes an empty string, so callers always get a trimmed, non-null
    /// value.
    /// </summary>
    internal static string S(this JsonObject o, string key) => (TsdJson.Str(o, key) ?? "").Trim();

    /// <summary>Распарсить ответ bridge: массив накладных → позиции.</summary>
    public static IReadOnlyList<EgaisWaybill> ParseWaybills(JsonObject obj)
    {
        var list = new List<EgaisWaybill>();
        // With no "waybills" array the result is an empty list rather than null.
        if (TsdJson.Arr(obj, "waybills") is not { } arr) return list;
        foreach (var node in arr)
        {
            if (node is not JsonObject w) continue;
            var positions = new List<EgaisPosition>();
            // seq counts every array element, including skipped non-objects, so the fallback
            // identity is the 1-based index in the array; a third element with a blank identity
            // becomes "3".
            int seq = 0;
            var pArr = TsdJson.Arr(w, "positions") ?? new JsonArray();
            foreach (var pn in pArr)
            {
                seq++;
                if (pn is not JsonObject p) continue;
                var identity = S(p, "identity");
                // Marks are normalized, blank ones dropped and duplicates within the position
                // removed, so each mark maps to one slot.
                var marks = (TsdJson.Arr(p, "marks") ?? new JsonArray()).OfType<JsonValue>()
                    .Select(v => TsdJson.Content(v))
                    .OfType<string>()
                    .Select(m => NormalizeMark(m))
                    .Where(m => m.Length > 0)
                    .Distinct()
                    .ToList();
                positions.Add(new EgaisPosition(
                    identity.Length > 0 ? identity : seq.ToString(CultureInfo.InvariantCulture),
                    S(p, "fullName"), S(p, "alcCode"),
                    S(p, "capacity"), S(p, "quantity"), S(p, "price"),
                    S(p, "f2RegId"), marks));
            }
            list.Add(new EgaisWaybill(
                TsdJson.Obj(w, "entry")?.DeepClone() as JsonObject,
                S(w, "version"), S(w, "identity"), S(w, "number"), S(w, "date"),
                S(w, "shipper"), S(w, "wbRegId"), positions));
        }
        return list;
    }

    /// <summary>Марка учёта: удаляются символы 0x1D («ГС») и пробелы по краям.</summary>
    public static string NormalizeMark(string raw)
        => raw.Replace("\u001D", "", StringComparison.Ordinal).Trim();

    /// <summary>Буквенно-цифровая строка из 68 или 150 символов — так выглядит марка после удаления 0x1D.</summary>
    public static bool LooksLikeExciseMark(string raw)
    {
        var s = NormalizeMark(raw);
        // Only ASCII letters and digits pass; any other character, including Cyrillic letters,
        // fails the check.
        return (s.Length == 68 || s.Length == 150)
               && s.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z');
    }

    // ── приходование ───────────────────────────────────────
    public static EgaisDocResult? ParseDocResult(JsonObject? o) => o is null ? null
        : new EgaisDocResult(TsdJson.Str(o, "queued") == "true", S(o, "docType"),
            S(o, "identity"), S(o, "transportId"), TsdJson.Str(o, "duplicate") == "true");

    public static EgaisDocStatus? ParseDocStatus(JsonObject? o) => o is null ? null
        : new EgaisDocStatus(TsdJson.Str(o, "found") == "true", TsdJson.Str(o, "accepted") == "true",
            S(o, "comment"));

    // ── остатки ────────────────────────────────────────────
    public static IReadOnlyList<EgaisRest> ParseRests(JsonObject o) =>
        (TsdJson.Arr(o, "balances") ?? new JsonArray()).OfType<JsonObject>().Select(b =>
        {
            // If parsing fails, TryParse sets q to 0, so a missing or malformed quantity reads as
            // zero instead of throwing.
            double q = 0; _ = double.TryParse(TsdJson.Str(b, "quantity"),
                NumberStyles.Float, CultureInfo.InvariantCulture, out q);
            return new EgaisRest(S(b, "alcCode"), S(b, "fullName"), S(b, "capacity"), q, S(b, "f2RegId"));
        }).ToList();

    // ── списание ───────────────────────────────────────────
    /// <summary>Время до срока в часах с округлением вниз (отрицательное — срок прошёл).</summary>
    public static long HoursLeft(WriteoffItem item, long now) => FloorDiv(item.DueAt - now, 3_600_000);

    public static readonly IReadOnlyList<string> WriteoffReasons = new[]
    { "Реализация", "Недостача", "Порча", "Пересортица", "Уценка", "Проверки",
      "Производственные потери", "Иные цели" };

    /// <summary>Тело документа списания: позиции сгруппированы по f2RegId.</summary>
    public static JsonObject BuildWriteoff(IReadOnlyList<WriteoffItem> items, string reason,
        DateOnly? actDate = null)
    {
        var positions = new JsonArray();
        // Each item carries one mark, so the group size is the quantity; two items sharing an
        // f2RegId produce quantity "2" with both marks.
        foreach (var byReg in items.GroupBy(i => i.F2RegId))
        {
            var marks = new JsonArray();
            foreach (var it in byReg) marks.Add(it.Mark);
            positions.Add(new JsonObject
            {
                ["f2RegId"] = byReg.Key,
                ["quantity"] = byReg.Count().ToString(CultureInfo.InvariantCulture),
                ["marks"] = marks,
            });
        }
        return new JsonObject
        {
            ["opId"] = WriteoffOpId(items, reason),
            ["confirm"] = true,
            ["reason"] = reason,
            ["actDate"] = Iso(actDate ?? MoscowToday()),
            ["positions"] = positions,
        };
    }

    public static string WriteoffOpId(IReadOnlyList<WriteoffItem> items, string reason)
        => "tsd-egais-wo-" + ShortHash(reason + "|"
            + string.Join("|", items.Select(i => i.Mark).OrderBy(m => m, StringComparer.Ordinal)));

    /// <summary>Короткий SHA-256-префикс (12 байт в hex).</summary>
    public static string ShortHash(string s) =>
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(s))[..12]);

    /// <summary>Количество: целое — без дробной части, иначе до 4 знаков после точки.</summary>
    public static string FormatQty(double v) => v == Math.Floor(v) && !double.IsInfinity(v)
        ? ((long)v).ToString(CultureInfo.InvariantCulture)
        : v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Moscow date as a fixed UTC+3 offset, with no time-zone lookup.
    /// </summary>
    public static DateOnly MoscowToday() =>
        DateOnly.FromDateTime(DateTime.UtcNow.AddHours(3));

    /// <summary>
    /// Unix time in milliseconds, the unit HoursLeft assumes when it divides by 3,600,000.
    /// </summary>
    public static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    internal static string Iso(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    static long FloorDiv(long a, long b) =>
        a / b - (a % b != 0 && (a < 0) != (b < 0) ? 1 : 0);
}

// ── сверка с ТТН ───────────────────────────────────────────
public sealed class WaybillReconciliation
{
    /// <summary>
    /// If the same mark is listed under two positions, the later position wins because the
    /// constructor assigns in order.
    /// </summary>
    readonly Dictionary<string, EgaisPosition> _markToPosition = new(StringComparer.Ordinal);
    /// <summary>
    /// Each HashSet gives fast membership checks; the paired list keeps insertion order for
    /// ScannedMarks, ExtraMarks and Snapshot.
    /// </summary>
    readonly List<string> _scannedOrder = new();
    readonly HashSet<string> _scanned = new(StringComparer.Ordinal);
    readonly List<string> _extraOrder = new();
    readonly HashSet<string> _extra = new(StringComparer.Ordinal);   // марки не по ТТН
    readonly Dictionary<string, double> _manual = new(StringComparer.Ordinal); // identity → кол-во
    readonly List<string> _manualOrder = new();

    public WaybillReconciliation(EgaisWaybill waybill)
    {
        Waybill = waybill;
        foreach (var p in waybill.Positions)
            foreach (var m in p.Marks)
                _markToPosition[m] = p;
    }

    public EgaisWaybill Waybill { get; }

    /// <summary>Скан марки: Accepted/Duplicate/Extra/NotAMark.</summary>
    public MarkVerdict Scan(string raw)
    {
        var mark = EgaisRules.NormalizeMark(raw);
        if (mark.Length == 0) return MarkVerdict.NotAMark.Instance;
        // Marks listed in the waybill are matched before the format check, so a listed mark is
        // accepted even if it is not 68 or 150 characters long.
        if (_markToPosition.TryGetValue(mark, out var p))
        {
            if (!_scanned.Add(mark)) return new MarkVerdict.Duplicate(p);
            _scannedOrder.Add(mark);
            return new MarkVerdict.Accepted(p);
        }
        // An unknown string is counted as an extra mark only if it looks like an excise mark;
        // otherwise it is rejected as NotAMark.
        if (!EgaisRules.LooksLikeExciseMark(mark)) return MarkVerdict.NotAMark.Instance;
        // A repeated extra mark is a Duplicate with no position, because it belongs to none.
        if (!_extra.Add(mark)) return new MarkVerdict.Duplicate(null);
        _extraOrder.Add(mark);
        return MarkVerdict.Extra.Instance;
    }

    public void Unscan(string raw)
    {
        var mark = EgaisRules.NormalizeMark(raw);
        // Removes the mark from whichever set holds it; an unknown mark changes nothing.
        if (_scanned.Remove(mark)) _scannedOrder.Remove(mark);
        if (_extra.Remove(mark)) _extraOrder.Remove(mark);
    }

    /// <summary>Количество по позиции без марок: оператор сам введёт фактическое.</summary>
    public void SetManual(string identity, double qty)
    {
        var p = Waybill.Positions.FirstOrDefault(x => x.Identity == identity);
        // Unknown identities and marked positions are ignored, since marked positions are counted
        // only by scanning.
        if (p is null || p.Marked) return;
        // Order is recorded only on the first entry; later edits overwrite the value in place, and
        // negative input is clamped to 0.
        if (!_manual.ContainsKey(identity)) _manualOrder.Add(identity);
        _manual[identity] = Math.Max(0, qty);
    }

    /// <summary>Безмарочную позицию — принять по ТТН в полном объёме.</summary>
    public void AcceptUnmarkedAsListed()
    {
        foreach (var p in Waybill.Positions)
            if (!p.Marked && !_manual.ContainsKey(p.Identity))
            {
                _manualOrder.Add(p.Identity);
                _manual[p.Identity] = p.QuantityNumber;
            }
    }

    public IReadOnlyCollection<string> ScannedMarks => _scannedOrder.AsReadOnly();
    public IReadOnlyCollection<string> ExtraMarks => _extraOrder.AsReadOnly();

    public IReadOnlyList<PositionProgress> Progress() => Waybill.Positions.Select(p =>
    {
        // An unmarked position counts its manual quantity, or 0 if none was entered, and never has
        // missing marks.
        if (!p.Marked)
            return new PositionProgress(p, _manual.TryGetValue(p.Identity, out var q) ? q : 0,
                Array.Empty<string>());
        // A marked position counts how many of its own marks were scanned; its unscanned marks
        // become the missing list.
        return new PositionProgress(p, p.Marks.Count(_scanned.Contains),
            p.Marks.Where(m => !_scanned.Contains(m)).ToList());
    }).ToList();

    /// <summary>Все позиции без марок посчитаны вручную.</summary>
    public bool UnmarkedCounted => Waybill.Positions.All(p => p.Marked || _manual.ContainsKey(p.Identity));

    public (int Scanned, int Total) MarkProgress => (_scanned.Count, Waybill.MarkCount);

    public ActDecision Decision() =>
        Progress().All(p => p.Accepted >= p.Expected) ? ActDecision.Accepted : ActDecision.Differences;

    /// <summary>Тело документа РАП: Accepted, если позиция набрана до ТТН; иначе Differences с refusedMarks.</summary>
    public JsonObject BuildAct(bool reject = false, DateOnly? actDate = null, string? note = null)
    {
        // An explicit reject overrides the computed decision.
        var decision = reject ? ActDecision.Rejected : Decision();
        var o = new JsonObject
        {
            ["opId"] = ActOpId(Waybill), ["confirm"] = true, ["version"] = Waybill.Version,
            ["decision"] = ActDecisions.Wire(decision), ["wbRegId"] = Waybill.WbRegId,
            ["actDate"] = EgaisRules.Iso(actDate ?? EgaisRules.MoscowToday()),
        };
        if (Waybill.Entry is not null)
            o["entry"] = Waybill.Entry.DeepClone();
        var notes = new List<string>();
        if (!string.IsNullOrWhiteSpace(note)) notes.Add(note);
        if (_extra.Count > 0) notes.Add($"Лишние марки (не по ТТН): {_extra.Count}");
        if (notes.Count > 0)
        {
            var joined = string.Join("; ", notes);
            // The combined note is cut to its first 200 characters.
            o["note"] = joined.Length > 200 ? joined[..200] : joined;
        }
        // Only in a Differences act are the short positions listed; fully received positions are
        // left out, and extra marks appear only as a count in the note.
        if (decision == ActDecision.Differences)
        {
            var pos = new JsonArray();
            foreach (var pp in Progress())
            {
                if (pp.Accepted >= pp.Expected) continue;
                var item = new JsonObject
                {
                    ["identity"] = pp.Position.Identity, ["f2RegId"] = pp.Position.F2RegId,
                    ["realQuantity"] = EgaisRules.FormatQty(pp.Accepted),
                };
                if (pp.MissingMarks.Count > 0)
                {
                    var refused = new JsonArray();
                    foreach (var m in pp.MissingMarks) refused.Add(m);
                    item["refusedMarks"] = refused;
                }
                pos.Add(item);
            }
            o["positions"] = pos;
        }
        return o;
    }

    /// <summary>Прогресс сверки — в черновик, чтобы продолжить после рестарта.</summary>
    public JsonObject Snapshot()
    {
        var sc = new JsonArray(); foreach (var m in _scannedOrder) sc.Add(m);
        var ex = new JsonArray(); foreach (var m in _extraOrder) ex.Add(m);
        // Manual quantities are written in the order they were first entered.
        var man = new JsonObject(); foreach (var id in _manualOrder) man[id] = _manual[id];
        return new JsonObject { ["key"] = Waybill.Key, ["scanned"] = sc, ["extra"] = ex, ["manual"] = man };
    }

    public void Restore(JsonObject? o)
    {
        // A snapshot from another waybill is ignored; a matching one is merged into the current
        // state, not replacing it.
        if (o is null || EgaisRules.S(o, "key") != Waybill.Key) return;
        foreach (var m in TsdJson.Strings(TsdJson.Arr(o, "scanned")))
            if (_markToPosition.ContainsKey(m) && _scanned.Add(m)) _scannedOrder.Add(m);
        foreach (var m in TsdJson.Strings(TsdJson.Arr(o, "extra")))
            if (_extra.Add(m)) _extraOrder.Add(m);
        if (TsdJson.Obj(o, "manual") is { } man)
            foreach (var (k, v) in man)
                if (TsdJson.AsDouble(v) is { } q) { if (!_manual.ContainsKey(k)) _manualOrder.Add(k); _manual[k] = q; }
    }

    /// <summary>
    /// Used to tell whether any progress exists, for example before saving a draft.
    /// </summary>
    public bool Touched => _scanned.Count > 0 || _extra.Count > 0 || _manual.Count > 0;

    /// <summary>Детерминированный opId: повтор того же акта не плодит дубль.</summary>
    public static string ActOpId(EgaisWaybill wb) =>
        "tsd-egais-act-" + EgaisRules.ShortHash(wb.Key);
}
