using System.Collections.Immutable;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking.LineStaff;

/// <summary>
/// Назначение сотрудника строкам тикета: провайдер (для услуги) или продавец (для товара).
/// Чистое ядро без UI: роли строк, назначение, сводка, список кандидатов и сигнал изменения для канона.
/// </summary>
public static class PosLineStaff
{
    /// <summary>Роут «все строки»: цель — все активные строки тикета.</summary>
    public const string All = "all";

    /// <summary>Роль строки: уже есть провайдер или позиция каталога — услуга → провайдер, иначе продавец.</summary>
    public static LineStaffRole Role(TicketLine line, string catalogItemType) =>
        string.IsNullOrWhiteSpace(line.ProviderSub) && (catalogItemType ?? "").Trim() != "service"
            ? LineStaffRole.Seller
            : LineStaffRole.Provider;

    /// <summary>Активная подпись строки: провайдер вытесняет продавца; нет ни одной — <c>null</c>.</summary>
    public static string? SubOf(TicketLine line) => Blank(line.ProviderSub) ?? Blank(line.SellerSub);

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>Проставить целевым строкам подпись в их роли (пустая подпись — снять). Строки вне цели и без
    /// изменений возвращаются как есть.</summary>
    public static IReadOnlyList<TicketLine> Assign(IReadOnlyList<TicketLine> lines, IReadOnlySet<string> targets, string? sub,
        Func<TicketLine, LineStaffRole> roleOf)
    {
        // A blank or whitespace-only sub becomes null, so the targeted lines lose both their
        // provider and their seller.
        string? who = Blank(sub);
        return lines.Select(l =>
        {
            if (!targets.Contains(l.LineId)) return l;
            var role = roleOf(l);
            // Only the field for the line's role gets the sub and the other is set to null, so
            // assigning also drops a sub held under the other role.
            string? provider = who is not null && role == LineStaffRole.Provider ? who : null;
            string? seller = who is not null && role == LineStaffRole.Seller ? who : null;
            // Values are compared trimmed, so a stored value that differs only by surrounding
            // whitespace counts as unchanged. Such a line is returned as the same instance.
            return Blank(l.ProviderSub) == provider && Blank(l.SellerSub) == seller
                ? l : l with { ProviderSub = provider, SellerSub = seller };
        }).ToArray();
    }

    /// <summary>Сводка для заголовка: сколько строк в цели, сколько из них провайдерских и продавческих и кто на них уже назначен.</summary>
    public static LineStaffSummary Summary(IReadOnlyList<TicketLine> lines, IReadOnlySet<string> targets, Func<TicketLine, LineStaffRole> roleOf)
    {
        int providers = 0, sellers = 0;
        // Ordinal set: a person assigned to several targeted lines is listed once.
        var assigned = new HashSet<string>(StringComparer.Ordinal);
        foreach (var l in lines)
        {
            if (!targets.Contains(l.LineId)) continue;
            // Each targeted line counts under exactly one role, so the total always equals
            // providers plus sellers.
            if (roleOf(l) == LineStaffRole.Provider) providers++; else sellers++;
            // SubOf prefers the provider, so a line that carries both subs reports only its
            // provider.
            if (SubOf(l) is { } sub) assigned.Add(sub);
        }
        return new LineStaffSummary(providers + sellers, providers, sellers, assigned);
    }

    /// <summary>Кандидаты назначения: активные сотрудники текущей точки плюс <paramref name="keep"/> — уже назначенные,
    /// которых среди сотрудников нет (без имени показываются своим кодом). Мастера впереди, дальше — по имени
    /// в порядке сравнения культуры.</summary>
    public static IReadOnlyList<LineStaffCandidate> Candidates(IEnumerable<EmployeeEntry> employees, string? locationId,
        System.Globalization.CultureInfo culture, IEnumerable<(string Sub, string Name)>? keep = null)
    {
        // Keyed by sub: if two employees share a sub, the later one overwrites the earlier.
        var byRef = new Dictionary<string, LineStaffCandidate>(StringComparer.Ordinal);
        foreach (var e in employees)
            if (!string.IsNullOrEmpty(e.Sub) && !string.IsNullOrEmpty(e.Name) && Active(e) && WorksAt(e, locationId))
                byRef[e.Sub] = new LineStaffCandidate(e.Sub, e.Name, e.Role == "master");
        // A kept sub is added only when no active employee already has it, so an employee keeps
        // their own name and master flag. Kept entries are never masters and sort after them.
        foreach (var (sub, name) in keep ?? [])
            if (!string.IsNullOrEmpty(sub) && !byRef.ContainsKey(sub)) byRef[sub] = new LineStaffCandidate(sub, string.IsNullOrEmpty(name) ? sub : name, false);
        // With CompareOptions.None the name order is case-sensitive under the given culture.
        var ord = StringComparer.Create(culture, System.Globalization.CompareOptions.None);
        return byRef.Values.OrderBy(c => c.Master ? 0 : 1).ThenBy(c => c.Name, ord).ToArray();
    }

    /// <summary>Активен: неактивен только при <c>active: false</c>; поля нет — активен.</summary>
    private static bool Active(EmployeeEntry e) =>
        e.UnknownFields is null || !e.UnknownFields.TryGetValue("active", out var a) || a.ValueKind != System.Text.Json.JsonValueKind.False;

    /// <summary>Работает в этой точке: текущая точка есть в списке <c>locationIds</c>; без поля или с пустым
    /// списком — во всех точках. Пустой id точки — проверка не нужна.</summary>
    private static bool WorksAt(EmployeeEntry e, string? locationId)
    {
        // A null or empty location id shows staff from every location.
        if (string.IsNullOrEmpty(locationId)) return true;
        // A locationIds field that is not an array counts as no restriction. Matching is exact
        // ordinal, and non-string entries never match.
        if (e.UnknownFields is null || !e.UnknownFields.TryGetValue("locationIds", out var ids)
            || ids.ValueKind != System.Text.Json.JsonValueKind.Array || ids.GetArrayLength() == 0) return true;
        return ids.EnumerateArray().Any(x => x.ValueKind == System.Text.Json.JsonValueKind.String && x.GetString() == locationId);
    }

    /// <summary>Фильтр выборки по имени (подстрока без учёта регистра по текущей культуре).</summary>
    public static IReadOnlyList<LineStaffCandidate> Filter(IReadOnlyList<LineStaffCandidate> list, string? query)
    {
        var q = (query ?? "").Trim();
        return q.Length == 0 ? list : list.Where(c => c.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)).ToArray();
    }

    /// <summary>Цель назначения из строк и роута: среди активных строк на выбранной строке — она, на «все» или
    /// без роута — все.</summary>
    public static IReadOnlySet<string> Targets(IReadOnlyList<TicketLine> lines, string? routeId, Func<TicketLine, bool> isActive)
    {
        var active = lines.Where(isActive);
        // A route id that names a cancelled, rejected or unknown line gives an empty set, not all
        // lines.
        if (routeId is not null && routeId != All)
            return new HashSet<string>(active.Where(l => l.LineId == routeId).Select(l => l.LineId), StringComparer.Ordinal);
        return new HashSet<string>(active.Select(l => l.LineId), StringComparer.Ordinal);
    }

    /// <summary>Строка активна для назначения: не снята и не отклонена.</summary>
    public static bool IsActive(TicketLine l) => l.WorkflowStatus != "cancelled" && l.WorkflowStatus != "rejected";

    /// <summary>На тикете уже внесена частичная оплата: в <c>posPayment.partials</c> есть запись с положительной
    /// суммой (<c>amountMinor</c> или <c>amount</c>).</summary>
    public static bool PartlyPaid(JsonObject canon) => canon?["posPayment"]?["partials"] is JsonArray parts
        && parts.Any(p => (p is JsonObject p3 && Num(p3["amountMinor"]) is > 0) || (p is JsonObject p2 && Num(p2["amount"]) is > 0));

    /// <summary>
    /// Only numeric JSON values parse, so anything else yields null and never counts as a positive
    /// amount.
    /// </summary>
    private static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

    /// <summary>Роль строки канона: как <see cref="Role"/>, но тип берётся из <c>itemType</c>, а без него —
    /// поиском по <c>itemId</c> в каталоге.</summary>
    public static LineStaffRole CanonRole(JsonObject item, Func<string, string?> catalogItemType)
    {
        // An existing providerSub keeps the provider role even for goods, matching Role.
        if (Str(item["providerSub"]) is not null) return LineStaffRole.Provider;
        // itemType wins over the catalog. The catalog is asked only when itemId is a non-blank
        // string.
        var t = Str(item["itemType"]) ?? (Str(item["itemId"]) is { } id ? catalogItemType(id) : null) ?? "";
        // The comparison is case-sensitive, so "Service" gives Seller.
        return t.Trim() != "service" ? LineStaffRole.Seller : LineStaffRole.Provider;
    }

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>Сигнал назначения для канона: все строки канона (копии), у целевых подпись проставлена или снята в
    /// их роли; изменённые перечислены в <c>changedLineIds</c>, <c>removedLineIds</c> пуст. Менять нечего —
    /// <c>null</c>.</summary>
    public static JsonObject? CanonSignal(JsonObject canon, IReadOnlySet<string> lineIds, string? sub,
        Func<string, string?> catalogItemType, string updatedAt)
    {
        // A canon without an items array is treated the same as having nothing to change.
        if (canon["items"] is not JsonArray items) return null;
        var who = Blank(sub);
        var arr = new JsonArray();
        var changed = new JsonArray();
        foreach (var n in items)
        {
            // Non-object entries, null included, are copied as they are so that item positions
            // stay the same.
            if (n is not JsonObject o) { arr.Add(n?.DeepClone()); continue; }
            var item = (JsonObject)o.DeepClone();
            var id = Str(o["lineId"]);
            if (id is not null && lineIds.Contains(id))
            {
                var role = CanonRole(o, catalogItemType);
                string? provider = who is not null && role == LineStaffRole.Provider ? who : null;
                string? seller = who is not null && role == LineStaffRole.Seller ? who : null;
                // Str does not trim, so a stored " x" against a sub of "x" counts as changed and
                // is rewritten trimmed. Assign treats the same case as unchanged.
                if (Str(o["providerSub"]) != provider || Str(o["sellerSub"]) != seller)
                {
                    // Both fields are cleared first, then only the field for the role is set, so
                    // the other role's sub is dropped.
                    item.Remove("providerSub"); item.Remove("sellerSub");
                    if (provider is not null) item["providerSub"] = provider;
                    if (seller is not null) item["sellerSub"] = seller;
                    changed.Add(id);
                }
            }
            arr.Add(item);
        }
        // No changed line means no signal, rather than an empty update.
        if (changed.Count == 0) return null;
        return new JsonObject { ["items"] = arr, ["removedLineIds"] = new JsonArray(), ["changedLineIds"] = changed, ["updatedAt"] = updatedAt };
    }
}
