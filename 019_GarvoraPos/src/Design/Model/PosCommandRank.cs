using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Design.Model;

/// <summary>
/// Ранги по частоте продаж — порядок показа, поиска и вставки кнопок.
/// Документ — встроенный ресурс <c>command-rank.json</c>; без документа все id
/// неизвестны, сортировка сохраняет исходный порядок, поиск матчит текст.
/// </summary>
public static class PosCommandRank
{
    public const string Sale = "sale";
    /// <summary>Сигнал «id вне рейтинга» — хвост, вставка в конец.</summary>
    public const int Unknown = int.MaxValue;

    /// <summary>
    /// Load runs once on first use, and the result is shared. A missing or malformed resource
    /// leaves the empty document in place for the life of the process.
    /// </summary>
    private static readonly Lazy<PosCommandRankDoc> DataLazy = new(Load);

    public static PosCommandRankDoc Data => DataLazy.Value;

    private static PosCommandRankDoc Load()
    {
        try
        {
            using var stream = typeof(PosCommandRank).Assembly
                .GetManifestResourceStream("Garvora.Pos.command-rank.json");
            return stream == null ? PosCommandRankDoc.Empty : PosCommandRankDoc.Parse(JsonNode.Parse(stream));
        }
        catch (JsonException)
        {
            return PosCommandRankDoc.Empty;
        }
    }

    /// <summary>Вертикаль профиля: имя с собственным рангом, иначе — алиас вертикали, иначе — запасная вертикаль документа.</summary>
    public static string Vertical(string? businessType, PosCommandRankDoc? doc = null)
    {
        doc ??= Data;
        var key = businessType?.Trim();
        // A key equal to the fallback is not accepted here, so an alias entry can still redirect
        // it. A null or blank type ends at the fallback.
        if (!string.IsNullOrEmpty(key) && doc.Ranks.ContainsKey(key) && key != doc.Fallback) return key;
        // An alias whose target has no ranks of its own is ignored.
        if (!string.IsNullOrEmpty(key) && doc.VerticalAlias.TryGetValue(key, out var vertical)
            && doc.Ranks.ContainsKey(vertical))
            return vertical;
        return doc.Fallback;
    }

    /// <summary>Ранги id для вертикали профиля и окна.</summary>
    private static IReadOnlyDictionary<string, int> Index(PosCommandRankDoc doc, string? businessType,
        string? window)
        => doc.Index(Vertical(businessType, doc), window);

    /// <summary>Ранг id или <see cref="Unknown"/>, если id вне рейтинга.</summary>
    public static int RankOf(string? businessType, string? window, string id, PosCommandRankDoc? doc = null)
        => Index(doc ?? Data, businessType, window).TryGetValue(id, out var r) ? r : Unknown;

    /// <summary>
    /// Отсортировать по рангу.
    /// Стабильно: при равном ранге — исходный порядок; без ранга — в конец.
    /// </summary>
    public static IReadOnlyList<T> Sort<T>(IEnumerable<T> items, Func<T, string> idOf,
        string? businessType, string? window, PosCommandRankDoc? doc = null)
    {
        var idx = Index(doc ?? Data, businessType, window);
        // Unranked ids get int.MaxValue and sort after every ranked one. The position i breaks
        // ties, so equal ranks keep their input order.
        var rows = items.Select((item, i) => (item, i, rank: idx.TryGetValue(idOf(item), out var r) ? r : Unknown))
            .OrderBy(x => x.rank).ThenBy(x => x.i).Select(x => x.item);
        // The list is built here so idOf runs once per item and the caller gets a fixed snapshot.
        return rows.ToList();
    }

    public static IReadOnlyList<string> Sort(IEnumerable<string> ids, string? businessType, string? window,
        PosCommandRankDoc? doc = null)
        => Sort(ids, id => id, businessType, window, doc);

    /// <summary>
    /// Разбить на секции: в каждой секции порядок по рангу из <paramref name="idOf"/>,
    /// а секции — сначала по <paramref name="sectionOrder"/>, затем по первому
    /// появлению в items. Пустые секции опускаются.
    /// </summary>
    public static IReadOnlyList<PosRankSection<T>> Group<T>(IEnumerable<T> items, Func<T, string?> sectionOf,
        Func<T, string> idOf, string? businessType, string? window,
        IEnumerable<string>? sectionOrder = null, PosCommandRankDoc? doc = null)
    {
        var order = new List<string?>();
        var groups = new Dictionary<ValueTuple<string?>, List<T>>();
        // Seeding fixes the section order. TryAdd drops duplicate names in sectionOrder, and
        // seeded sections that get no items are filtered out below.
        foreach (var s in sectionOrder ?? [])
            if (groups.TryAdd(ValueTuple.Create<string?>(s), new())) order.Add(s);
        foreach (var item in items)
        {
            var s = sectionOf(item);
            // Sections missing from sectionOrder are appended in order of first appearance.
            if (!groups.TryGetValue(ValueTuple.Create(s), out var bucket)) { groups[ValueTuple.Create(s)] = bucket = []; order.Add(s); }
            bucket.Add(item);
        }
        return order.Where(s => groups[ValueTuple.Create(s)].Count > 0)
            .Select(s => new PosRankSection<T>(s, Sort(groups[ValueTuple.Create(s)], idOf, businessType, window, doc)))
            .ToList();
    }

    /// <summary>Нормализация для поиска: нижний регистр, «ё» → «е», пробелы схлопнуты и обрезаны.</summary>
    public static string Normalize(string? s)
        => Spaces.Replace((s ?? "").ToLowerInvariant().Replace('ё', 'е'), " ").Trim();

    private static readonly Regex Spaces = new("\\s+", RegexOptions.CultureInvariant);
    private static readonly Regex NonWord = new("[^\\p{L}\\p{N}]+", RegexOptions.CultureInvariant);

    /// <summary>Лучший ярус совпадения запроса с метками: 0 — точно, 1 — префикс, 2 — префикс слова, 3 — подстрока; <c>null</c> — нет совпадения; пустой запрос — 3.</summary>
    public static int? MatchTier(string query, IEnumerable<string?> labels)
    {
        var q = Normalize(query);
        // An empty query matches every item at the weakest tier.
        if (q.Length == 0) return 3;
        int? best = null;
        foreach (var raw in labels)
        {
            var l = Normalize(raw);
            if (l.Length == 0) continue;
            // The first passing test wins. For query "tea": "tea" gives 0, "tea latte" gives 1,
            // "green tea" gives 2, "steak" gives 3.
            var tier = l == q ? 0
                : l.StartsWith(q, StringComparison.Ordinal) ? 1
                : NonWord.Split(l).Any(w => w.Length > 0 && w.StartsWith(q, StringComparison.Ordinal)) ? 2
                : l.Contains(q, StringComparison.Ordinal) ? 3
                : (int?)null;
            if (tier.HasValue && (best == null || tier.Value < best)) best = tier;
        }
        return best;
    }

    /// <summary>
    /// Поиск по подстроке (Normalize): ярус совпадения (<see cref="MatchTier"/>),
    /// затем ранг вертикали. Стабильно: ничья — базовый порядок.
    /// </summary>
    public static IReadOnlyList<T> Search<T>(IEnumerable<T> items, string query,
        Func<T, IEnumerable<string?>> labelsOf, Func<T, string> idOf,
        string? businessType, string? window, PosCommandRankDoc? doc = null)
    {
        // A blank query filters nothing and returns plain rank order.
        if (Normalize(query).Length == 0)
            return Sort(items, idOf, businessType, window, doc);
        var idx = Index(doc ?? Data, businessType, window);
        var rows = items.Select((item, i) => (item, i, tier: MatchTier(query, labelsOf(item)),
                rank: idx.TryGetValue(idOf(item), out var r) ? r : Unknown))
            .Where(x => x.tier.HasValue)
            .OrderBy(x => x.tier!.Value).ThenBy(x => x.rank).ThenBy(x => x.i).Select(x => x.item);
        return rows.ToList();
    }

    /// <summary>Кнопки, которые по умолчанию остаются в конце дорожки при вставке.</summary>
    public static IReadOnlyList<string> KeepLast { get; } = ["payButton"];

    /// <summary>Индекс вставки кнопки <paramref name="id"/>: после последней с лучшим рангом, но не дальше первой из <paramref name="keepLast"/> (по умолчанию — <see cref="KeepLast"/>).</summary>
    public static int InsertIndex(IReadOnlyList<string> placed, string id, string? businessType, string? window,
        IReadOnlyList<string>? keepLast = null, PosCommandRankDoc? doc = null)
    {
        keepLast ??= KeepLast;
        var idx = Index(doc ?? Data, businessType, window);
        var r = idx.TryGetValue(id, out var rank) ? rank : Unknown;
        // Starting at 0 puts an id with no better-ranked neighbour at the front. An unranked id
        // lands after the last ranked button, because every rank is below Unknown.
        var at = 0; var tail = -1;
        for (var i = 0; i < placed.Count; i++)
        {
            var rid = placed[i];
            // The id's own slot is ignored, so a button being moved does not anchor on itself, and
            // a keep-last button is not clamped by its own position.
            if (rid == id) continue;
            // This keeps the last better-ranked position, so a lane that is not sorted still gives
            // a defined index.
            if (idx.TryGetValue(rid, out var rr) && rr < r) at = i + 1;
            if (tail < 0 && keepLast.Contains(rid)) tail = i;
        }
        // Example: placed is [a, payButton, b] and only b ranks better than id. Then at is 3 and
        // tail is 1, so the result is 1.
        return tail >= 0 && at > tail ? tail : at;
    }
}
