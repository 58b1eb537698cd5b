/*
 * Keeps an immutable collect session: scanned barcodes with accumulated quantities, plus the codes
 * whose product lookup is still outstanding. Every mutator returns a new instance through `with`
 * and never changes the current one. Add puts the touched row first, so Entries run newest to
 * oldest. Enqueue and Resolved bracket the background lookup of one code. ToJson and Parse
 * round-trip the state for local storage, while ToLineDrafts and LineNames turn it into submission
 * lines and their display names.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Tsd.Lookup;

/// <summary>
/// 수집 모드 — 여러 바코드를 수량만큼 누적해 한 건의 입고/감사로 제출. "싼 슬라이스의
/// 비싼 제출": 상태·스토어(가벼운 로컬 JSON) · 제출(검증된 make*+outbox 재사용)만 얹는다.
/// </summary>
public sealed record CollectState
{
    /// <summary>
    /// Null arguments become empty arrays, so Entries and Pending are never null for any instance
    /// built here.
    /// </summary>
    public CollectState(IReadOnlyList<CollectEntry>? entries = null, IReadOnlyList<string>? pending = null)
    {
        Entries = entries ?? Array.Empty<CollectEntry>();
        Pending = pending ?? Array.Empty<string>();
    }

    public IReadOnlyList<CollectEntry> Entries { get; init; }
    public IReadOnlyList<string> Pending { get; init; }
    /// <summary>
    /// Sums all row quantities; rows of 2 and 0.5 give 2.5.
    /// </summary>
    public double Units => Entries.Sum(e => e.Qty);

    /// <summary>같은 코드는 수량 합산 후 맨 위로(한 줄에 누적 — 새 행 폭증 방지, 동스캔 디바운스).</summary>
    public CollectState Add(string code, double qty = 1, string? productId = null, string? name = null,
        string? unit = null, long atMs = 0)
    {
        // The code is trimmed before matching, and a blank code or a quantity of zero or less
        // returns this same instance unchanged.
        var c = code.Trim();
        if (c.Length == 0 || qty <= 0) return this;
        // Matching uses exact, case-sensitive string equality. With A at qty 3, Add("A", 2) gives
        // A at qty 5 as the first row, and the other rows keep their order.
        var existing = Entries.FirstOrDefault(e => e.Code == c);
        var merged = existing is null
            ? new CollectEntry(c, qty, productId, name, unit, atMs)
            : existing with
            {
                Qty = existing.Qty + qty,
                ProductId = productId ?? existing.ProductId,
                Name = name ?? existing.Name,
                Unit = unit ?? existing.Unit,
                AtMs = atMs,
            };
        // Null productId, name or unit keep the row's earlier values, but AtMs is always
        // overwritten.
        return this with { Entries = new[] { merged }.Concat(Entries.Where(e => e.Code != c)).ToList() };
    }

    /// <summary>수량 직접 수정. 0 이하면 제거.</summary>
    public CollectState SetQty(string code, double qty) => qty <= 0
        ? Remove(code)
        : this with { Entries = Entries.Select(e => e.Code != code ? e : e with { Qty = qty }).ToList() };

    /// <summary>
    /// Removing a code that is absent yields a new instance with the same rows.
    /// </summary>
    public CollectState Remove(string code) => this with { Entries = Entries.Where(e => e.Code != code).ToList() };
    public CollectState Clear() => this with { Entries = Array.Empty<CollectEntry>() };

    /// <summary>백그라운드 조회 완료 → 행에 상품을 채우고 대기 코드에서 뺀다.</summary>
    public CollectState Resolved(string code, string? productId, string? name, string? unit = null) => this with
    {
        Entries = Entries.Select(e => e.Code != code ? e
            : e with { ProductId = productId, Name = name, Unit = unit ?? e.Unit }).ToList(),
        Pending = Pending.Where(p => p != code).ToList(),
    };

    /// <summary>스캔 직후 — 행을 즉시 추가하되 조회는 대기(낙관적 UI, 팩트: 조회는 비동기).</summary>
    public CollectState Enqueue(string code) => string.IsNullOrWhiteSpace(code) || Pending.Contains(code)
        ? this : this with { Pending = Pending.Concat(new[] { code }).ToArray() };
    /// <summary>
    /// Drops the code from Pending only and leaves its row unresolved, unlike Resolved.
    /// </summary>
    public CollectState Dequeue(string code) => this with { Pending = Pending.Where(p => p != code).ToList() };

    /// <summary>엑셀/클립보드용 CSV(구분자 ';', 비ASCII는 UTF-8 가정).</summary>
    public string ToCsv()
    {
        // Writes a header row, then one row per entry in Entries order (newest first), separated
        // by ';' and ended with '\n'.
        var b = new StringBuilder("code;name;qty;unit;productId\n");
        foreach (var e in Entries)
            b.Append(Csv(e.Code)).Append(';').Append(Csv(e.Name ?? "")).Append(';')
             .Append(QtyText(e.Qty)).Append(';').Append(Csv(e.Unit ?? "")).Append(';')
             .Append(Csv(e.ProductId ?? "")).Append('\n');
        return b.ToString();
    }

    /// <summary>제출 줄 초안(순수 변환 — OpId는 호출자가 칠한다, 결정성 규약).</summary>
    public IReadOnlyList<TsdCommands.LineDraft> ToLineDrafts(TsdSessionClient.Who who, long nowMs, Func<string> newId)
        => Entries.Reverse()
            .Select(e => new TsdCommands.LineDraft(newId(), e.ProductId, e.ProductId is null ? e.Code : null,
                e.Qty, Envelope.IsoUtc(nowMs), who.Sub, who.StationId, e.Unit))
            .ToList();

    /// <summary>제출 대기함(<see cref="QueueRecord.LineNames"/>) 규약 — LineOpId → 표시 이름.</summary>
    public IReadOnlyDictionary<string, string> LineNames(IReadOnlyList<TsdCommands.LineDraft> drafts)
        => drafts.ToDictionary(d => d.LineOpId,
            d => Entries.FirstOrDefault(e => e.Code == (d.UnknownCode ?? "") || (d.ProductId != null && e.ProductId == d.ProductId))?.Name
                 ?? d.UnknownCode ?? d.ProductId ?? "");

    /// <summary>
    /// Null product fields are left out of the JSON, "at" is always written, and "v" marks the
    /// layout as version 1.
    /// </summary>
    public JsonObject ToJson()
    {
        var arr = new JsonArray();
        foreach (var e in Entries)
        {
            var o = new JsonObject { ["code"] = e.Code, ["qty"] = TsdJson.Number(e.Qty) };
            if (e.ProductId != null) o["productId"] = e.ProductId;
            if (e.Name != null) o["name"] = e.Name;
            if (e.Unit != null) o["unit"] = e.Unit;
            o["at"] = e.AtMs;
            arr.Add(o);
        }
        return new JsonObject { ["v"] = 1, ["entries"] = arr, ["pending"] = new JsonArray(Pending.Select(p => (JsonNode)p).ToArray()) };
    }

    /// <summary>
    /// Returns an empty state when TsdJson.ParseObject yields null. Entries without a string "code"
    /// are skipped, a missing qty becomes 1 and a missing "at" becomes 0.
    /// </summary>
    public static CollectState Parse(string? text)
    {
        var j = TsdJson.ParseObject(text);
        if (j == null) return new CollectState();
        var es = new List<CollectEntry>();
        foreach (var n in TsdJson.Arr(j, "entries") ?? new JsonArray())
            if (n is JsonObject o && TsdJson.Str(o, "code") is { } c)
                es.Add(new CollectEntry(c, TsdJson.Num(o, "qty") ?? 1, TsdJson.Str(o, "productId"),
                    TsdJson.Str(o, "name"), TsdJson.Str(o, "unit"), (long)(TsdJson.Num(o, "at") ?? 0)));
        // Non-value and blank pending items are dropped, and duplicates are removed.
        var pend = (TsdJson.Arr(j, "pending") ?? new JsonArray()).OfType<JsonValue>()
            .Select(TsdJson.Content).Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).Distinct().ToList();
        return new CollectState(es, pend);
    }

    /// <summary>
    /// A whole number prints without decimals, so 3.0 gives "3". Otherwise the value is rounded to
    /// three decimals and trailing zeros are trimmed: 2.5 becomes "2.500", then "2.5". 0.0004
    /// becomes "0.000", then "0.", then "0".
    /// </summary>
    public static string QtyText(double q) => q % 1 == 0
        ? ((long)q).ToString(CultureInfo.InvariantCulture)
        : q.ToString("F3", CultureInfo.InvariantCulture).TrimEnd('0').TrimEnd('.');

    /// <summary>
    /// Quotes a field only when it contains ';', '"', CR or LF, and doubles inner quotes, so a"b
    /// becomes "a""b".
    /// </summary>
    private static string Csv(string s) => s.Any(c => c is ';' or '"' or '\n' or '\r')
        ? "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : s;

    /// <summary>
    /// Compares both lists element by element, so two states built from different list instances
    /// with the same contents are equal.
    /// </summary>
    public bool Equals(CollectState? other)
        => other is not null && Entries.SequenceEqual(other.Entries) && Pending.SequenceEqual(other.Pending);

    /// <summary>
    /// Hashes only the two counts, which stays consistent with Equals because equal sequences
    /// always have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Entries.Count, Pending.Count);
}
