using System.Text.Json.Nodes;

namespace Garvora.Tsd.Marking;

// Маркировка подлежащих переводу (UPD) — чистые данные и разбор ответов API. Без I/O.

/// <summary>Код маркировки из документа UPD.</summary>
public sealed record RegistryCode(string Cis, string Gtin, string Status, string? Parent = null, string? ProductId = null);

/// <summary>Краткая запись документа для списка (без тела).</summary>
public sealed record UpdHeader(string UpdId, string Title, string? CreatedAt, string? SellerInn, int Codes, int Boxes);

/// <summary>Документ целиком: коды и состав упаковок.</summary>
public sealed class UpdDoc(string updId, string title, IReadOnlyList<RegistryCode> codes, bool truncated)
{
    public string UpdId => updId;
    public string Title => title;
    public IReadOnlyList<RegistryCode> Codes => codes;
    public bool Truncated => truncated;

    /// <summary>Идентичности кодов без дублей, в порядке документа.</summary>
    public IReadOnlyList<string> IdentityList => _ids.Value;

    /// <summary>
    /// Built once per instance on first use. Distinct keeps the first occurrence of each identity,
    /// so the list follows document order even when a code appears again in another form.
    /// </summary>
    private readonly Lazy<IReadOnlyList<string>> _ids = new(() => codes.Select(c => MarkingRules.Identity(c.Cis)).Distinct().ToList());

    /// <summary>Множество идентичностей (без дублей).</summary>
    public IReadOnlySet<string> Identities => _ids.Value.ToHashSet(StringComparer.Ordinal);

    /// <summary>SSCC упаковки → идентичности её кодов.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Boxes => codes
        .Where(c => !string.IsNullOrEmpty(c.Parent))
        .GroupBy(c => c.Parent!)
        .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(c => MarkingRules.Identity(c.Cis)).ToList());

    /// <summary>Каноническая форма (как в документе) для идентичности кода; null если кода нет.</summary>
    public string? FormOf(string code) => _forms.Value.GetValueOrDefault(MarkingRules.Identity(code));

    /// <summary>
    /// Cached once per instance. With builds a new UpdDoc, so a changed code set never reuses this
    /// map.
    /// </summary>
    private readonly Lazy<Dictionary<string, string>> _forms = new(() =>
    {
        var f = new Dictionary<string, string>(StringComparer.Ordinal);
        // If two codes share an identity, the later entry overwrites the earlier, so FormOf
        // returns the last form listed.
        foreach (var c in codes) f[MarkingRules.Identity(c.Cis)] = c.Cis;
        return f;
    });

    /// <summary>Копия с другим набором кодов.</summary>
    public UpdDoc With(IReadOnlyList<RegistryCode> newCodes) => new(UpdId, Title, newCodes, Truncated);
}

/// <summary>Ответ сервера на запись набора.</summary>
/// <param name="DocIds">id записей.</param>
/// <param name="Status">recorded | awaiting_submission.</param>
/// <param name="Rejected">Не вошедшие в документ коды: cis + причина.</param>
public sealed record PostedMarking(IReadOnlyList<string> DocIds, string Status,
    IReadOnlyList<(string Cis, string Reason)> Rejected)
{
    /// <summary>Документ ожидает подачи.</summary>
    public bool AwaitingSubmission => Status == "awaiting_submission";
}

/// <summary>Содержимое одной коробки: SSCC, статус (может быть пуст) и коды.</summary>
public sealed record BoxInfo(string Sscc, string Status, IReadOnlyList<RegistryCode> Codes);

/// <summary>Разбор ответов API маркировки.</summary>
public static class MarkingParse
{
    /// <summary>Код из объекта ответа; null если без cis.</summary>
    public static RegistryCode? Code(JsonObject? o)
    {
        var cis = TsdJson.Str(o, "cis");
        return cis == null ? null
            : new RegistryCode(cis, TsdJson.Str(o, "gtin"), TsdJson.Str(o, "status"),
                TsdJson.Str(o, "parent"), TsdJson.Str(o, "productId"));
    }

    /// <summary>Коды из объекта (поле codes); записи без cis выпадают.</summary>
    public static IReadOnlyList<RegistryCode> Codes(JsonObject? o) =>
        (TsdJson.Arr(o, "codes") ?? new())
        .Select(n => Code(n as JsonObject)).OfType<RegistryCode>().ToList();

    /// <summary>Реестр документов (ответ «?upds»).</summary>
    public static IReadOnlyList<UpdHeader> Upds(JsonObject? o)
    {
        var list = new List<UpdHeader>();
        foreach (var n in TsdJson.Arr(o, "upds") ?? new())
        {
            // Entries that are not objects, or have no updId, are dropped. A missing title falls
            // back to the id, and missing counts fall back to 0.
            if (n is not JsonObject u) continue;
            var id = TsdJson.Str(u, "updId");
            if (id != null) list.Add(new UpdHeader(id, TsdJson.Str(u, "title") ?? id,
                TsdJson.Str(u, "createdAt"), TsdJson.Str(u, "sellerInn"),
                TsdJson.Int(u, "codes") ?? 0, TsdJson.Int(u, "boxes") ?? 0));
        }
        return list;
    }

    /// <summary>UpdDoc целиком (ответ «?upd=»).</summary>
    public static UpdDoc? Upd(JsonObject? o)
    {
        var id = TsdJson.Str(o, "updId");
        // Without updId the whole reply counts as absent. A missing truncated flag is read as a
        // complete document.
        return id == null ? null
            : new UpdDoc(id, TsdJson.Str(o, "title") ?? id, Codes(o), TsdJson.Bool(o, "truncated") ?? false);
    }

    /// <summary>Содержимое коробки (ответ «?box=»).</summary>
    public static BoxInfo? Box(JsonObject? o)
    {
        var sscc = TsdJson.Str(o, "sscc");
        // Status becomes an empty string rather than null, so callers can compare it without a
        // null check.
        return sscc == null ? null : new BoxInfo(sscc, TsdJson.Str(o, "status") ?? "", Codes(o));
    }

    /// <summary>Ответ «POST /marking?user=»; null если ответа нет.</summary>
    public static PostedMarking? Posted(JsonObject? o)
    {
        // A reply body that parses but has no fields still yields a result. Status then defaults
        // to "recorded", so AwaitingSubmission is false.
        if (o == null) return null;
        var rejected = new List<(string, string)>();
        foreach (var n in TsdJson.Arr(o, "rejected") ?? new())
        {
            if (n is not JsonObject r) continue;
            var cis = TsdJson.Str(r, "cis");
            // A rejected code with no reason keeps an empty reason, so the code itself is still
            // reported.
            if (cis != null) rejected.Add((cis, TsdJson.Str(r, "reason") ?? ""));
        }
        return new PostedMarking(TsdJson.Strings(TsdJson.Arr(o, "docIds")),
            TsdJson.Str(o, "status") ?? "recorded", rejected);
    }

    /// <summary>Человекочитаемая ошибка из тела неуспешного ответа (поле error, иначе code);
    /// null если тела нет или это не JSON.</summary>
    public static string? ErrorOf(string? body)
    {
        if (body == null) return null;
        try
        {
            var o = TsdJson.ParseObject(body);
            // error takes priority over code. Only JsonException is turned into null; any other
            // exception from parsing propagates.
            return TsdJson.Str(o, "error") ?? TsdJson.Str(o, "code");
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
