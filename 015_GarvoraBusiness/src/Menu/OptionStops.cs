using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Garvora.Business.Menu;

/// <summary>
/// Стоп опции — поле CANON-документа позиции
/// <c>optionStops: {"v:&lt;groupId&gt;:&lt;variantId&gt;": {"&lt;LOCATION|*&gt;": {"until": "..."}}}</c>.
///
/// Чистый слой: здесь нет ни DB, ни HTTP — разбор кармана, эффективное состояние стопа,
/// правки и патч canon-документа.
/// </summary>
public static partial class OptionStops
{
    /// <summary>Верхнеуровневое поле canon-документа.</summary>
    public const string Key = "optionStops";

    /// <summary>Ключ записи «везде».</summary>
    public const string AllLocations = "*";

    /// <summary><c>v:groupId:variantId</c> — вариант группы.</summary>
    public static string VariantKey(string groupId, string variantId) => $"v:{groupId}:{variantId}";

    /// <summary><c>a:addonId</c> — плоская addon-опция.</summary>
    public static string AddonKey(string addonId) => "a:" + addonId;

    /// <summary><c>m:groupId:optionId</c> — опция модификатора.</summary>
    public static string ModifierKey(string groupId, string optionId) => $"m:{groupId}:{optionId}";

    /// <summary>Ключ одной из трёх форм выше, без пустых частей.</summary>
    public static bool IsValidKey(string key)
    {
        var parts = key.Split(':');
        return parts.All(p => p.Length > 0) && (parts[0], parts.Length) is ("v", 3) or ("a", 2) or ("m", 3);
    }

    /// <summary>Вид опции по ключу. null — ключ не из словаря.</summary>
    public static OptionKind? KindOf(string key)
    {
        // Keys are a one-letter kind, a colon, then ids. "a:x" is an addon and "v:g:1" is a
        // variant. "v::1" and "v:g:" give null because both ids must be non-empty.
        if (key.Length < 3 || key[1] != ':') return null;
        var rest = key[2..];
        // Only the first colon after the prefix splits the group from the option, so any later
        // colons stay inside the option id.
        return key[0] switch
        {
            'a' when rest.Length > 0 => OptionKind.Addon,
            'm' or 'v' when rest.IndexOf(':') is var i and > 0 && i < rest.Length - 1
                => key[0] == 'v' ? OptionKind.Variant : OptionKind.Modifier,
            _ => null,
        };
    }

    /// <summary>Весь карман canon'а в мапу; кривые записи пропускаются, не бросают.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Parse(JsonObject? raw) =>
        ParseMap(raw?[Key]);

    /// <summary>
    /// Карман в мапу: <c>ключ опции → (loc/* → «до» или null)</c>. Значение не-объектом
    /// и пустой ключ локации пропускаются; ключ без локаций в мапу не попадает.
    /// </summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ParseMap(
        JsonNode? node)
    {
        var raw = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        if (node is not JsonObject map) return raw;
        foreach (var (key, slot) in map)
        {
            if (slot is not JsonObject locs) continue;
            var byLoc = new Dictionary<string, string>();
            foreach (var (loc, cell) in locs)
            {
                // Empty location keys are dropped here and in Apply, so a stored location key is
                // never empty.
                if (loc.Length == 0 || cell is not JsonObject o) continue;
                // A cell with no usable string "until" (absent, not a string, or empty) is kept as
                // null. That means an indefinite stop, not a skipped entry.
                byLoc[loc] = UntilOf(o);
            }
            // A key present in the map therefore always has at least one location.
            if (byLoc.Count > 0) raw[key] = byLoc;
        }
        return raw;
    }

    /// <summary>«До» записи; без него или не-строкой — null.</summary>
    private static string? UntilOf(JsonObject e) =>
        e["until"] is JsonValue { } u && u.GetValueKind() == System.Text.Json.JsonValueKind.String
            && u.GetValue<string>() is { Length: > 0 } s ? s : null;

    /// <summary>Id узла строкой; пусто или «null» — null.</summary>
    private static string? IdOf(JsonNode? n)
    {
        // The literal text "null" counts as no id, so such groups and options are skipped.
        var s = Data.Wire.Str(n)?.Trim();
        return s is { Length: > 0 } and not "null" ? s : null;
    }

    private static string NameOf(JsonObject o, string locale)
    {
        var fallback = Data.Wire.Str(o["name"]) ?? "";
        if (o["nameTranslations"] is not JsonObject tr) return fallback;
        // "ka-GE" tries "ka-GE" first, then "ka". Blank translations fall through to the next
        // choice and finally to name.
        var baseCode = locale.Split('-', '_')[0];
        return Pick(locale) ?? Pick(baseCode) ?? fallback;

        string? Pick(string code)
        {
            var text = Data.Wire.Str(tr[code]);
            return text is { } t && !string.IsNullOrWhiteSpace(t) ? t : null;
        }
    }

    /// <summary>
    /// Плоские опции позиции: варианты групп, аддоны и опции модификаторов. Имя — перевод
    /// из <c>nameTranslations</c> по локали (полной, затем базовой), иначе <c>name</c>.
    /// Невалидные ключи отбрасываются, повторы ключей схлопываются.
    /// </summary>
    public static IReadOnlyList<OptionRef> EntriesOf(JsonObject? raw, string locale)
    {
        if (raw is null) return [];
        var entries = new List<OptionRef>();
        foreach (var g in (raw["variantGroups"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (IdOf(g["id"]) is not { } gid) continue;
            foreach (var v in (g["variants"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (IdOf(v["id"]) is not { } vid) continue;
                entries.Add(new OptionRef(VariantKey(gid, vid), OptionKind.Variant,
                    NameOf(g, locale), NameOf(v, locale)));
            }
        }
        foreach (var a in (raw["addons"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (IdOf(a["id"]) is not { } aid) continue;
            entries.Add(new OptionRef(AddonKey(aid), OptionKind.Addon, null, NameOf(a, locale)));
        }
        foreach (var mg in (raw["modifiers"] as JsonArray ?? []).OfType<JsonObject>())
        {
            if (IdOf(mg["id"]) is not { } gid) continue;
            foreach (var o in (mg["options"] as JsonArray ?? []).OfType<JsonObject>())
            {
                if (IdOf(o["id"]) is not { } oid) continue;
                entries.Add(new OptionRef(ModifierKey(gid, oid), OptionKind.Modifier,
                    NameOf(mg, locale), NameOf(o, locale)));
            }
        }
        // DistinctBy keeps the first occurrence in document order. Kind prefixes differ, so
        // collisions only come from repeated ids within one kind.
        return [.. entries.Where(r => IsValidKey(r.Key)).DistinctBy(r => r.Key)];
    }

    /// <summary>Запись «до» активна только до своего момента.</summary>
    private static bool Active(string? until, System.DateTimeOffset now) =>
        MenuAvailability.IsStoplisted(true, until, now);

    /// <summary>
    /// Эффективное состояние стопа для локации: учитываются записи «везде» и самой локации;
    /// <c>Until</c> — самая поздняя из активных, null — бессрочный стоп или стопа нет.
    /// </summary>
    public static (bool On, string? Until) Effective(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        string key, string locationId, System.DateTimeOffset now)
    {
        if (!stops.TryGetValue(key, out var locs)) return (false, null);
        // "*" is always checked. The location is added only when it is set and is not "*" itself.
        var chain = !string.IsNullOrEmpty(locationId) && locationId != AllLocations
            ? new[] { AllLocations, locationId }
            : new[] { AllLocations };
        (string Until, System.DateTimeOffset At)? best = null;
        var any = false;
        foreach (var loc in chain)
        {
            if (!locs.TryGetValue(loc, out var until) || !Active(until, now)) continue;
            any = true;
            // An active entry with no until, or one that does not parse, makes the stop indefinite
            // and overrides any dated entry. Times without an offset are read as UTC.
            if (until is null || !System.DateTimeOffset.TryParse(
                    until, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var at))
                return (true, null); // бессрочный
            // The latest active time wins, and its original string is returned unchanged. "*"
            // until 12:00 plus the location until 18:00 gives 18:00.
            if (best is null || at > best.Value.At) best = (until, at);
        }
        if (!any) return (false, null);
        return (true, best?.Until);
    }

    /// <summary>Стоп-чип записи: «везде» с итоговым «до», или «здесь» со своим «до», или никакой.</summary>
    public static OptionStopState? StateOf(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        string key, string locationId, System.DateTimeOffset now)
    {
        if (!stops.TryGetValue(key, out var locs)) return null;
        // An active "*" entry takes precedence. Its until comes from Effective, so a later local
        // entry extends it.
        if (locs.TryGetValue(AllLocations, out var all) && Active(all, now))
            return new OptionStopState(StopScope.Everywhere, Effective(stops, key, locationId, now).Until);
        // A local chip shows the location's own until, which is null for an indefinite stop.
        if (!string.IsNullOrEmpty(locationId) && locs.TryGetValue(locationId, out var here) && Active(here, now))
            return new OptionStopState(StopScope.Here, here);
        return null;
    }

    /// <summary>
    /// Сколько других локаций, помимо <paramref name="locationId"/> и «везде», держат
    /// активный стоп ключа.
    /// </summary>
    public static int OtherLocalStops(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        string key, string locationId, System.DateTimeOffset now) =>
        stops.TryGetValue(key, out var locs)
            ? locs.Count(kv => kv.Key != AllLocations && kv.Key != locationId && Active(kv.Value, now))
            : 0;

    /// <summary>Локации ключа; нет ключа — пустая карта.</summary>
    private static IReadOnlyDictionary<string, string> LocsOf(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops, string key) =>
        stops.TryGetValue(key, out var m) ? m : new Dictionary<string, string>();

    /// <summary>Стоп до <c>until</c> → правка; очистка — <see cref="RestoreEdit"/>.</summary>
    public static OptionStopEdit StopEdit(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        string key, string locationId, StopScope scope, string until)
    {
        var cur = LocsOf(stops, key);
        var locs = new Dictionary<string, (bool, string?)>();
        // Противоположная область снимается той же правкой.
        if (scope != StopScope.Here || string.IsNullOrEmpty(locationId))
        {
            // Here without a location also lands on the "*" entry.
            locs[AllLocations] = (true, until);
            // Entries of other locations are left untouched, and removals are listed only for
            // entries that exist.
            if (!string.IsNullOrEmpty(locationId) && cur.ContainsKey(locationId)) locs[locationId] = (false, null);
        }
        else
        {
            locs[locationId] = (true, until);
            if (cur.ContainsKey(AllLocations)) locs[AllLocations] = (false, null);
        }
        return new OptionStopEdit(key, locs);
    }

    /// <summary>Снятие стопа: снимаются записи «везде» и текущей локации, если они есть.</summary>
    public static OptionStopEdit RestoreEdit(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        string key, string locationId)
    {
        var cur = LocsOf(stops, key);
        var locs = new Dictionary<string, (bool, string?)>();
        // Other locations' stops remain and are counted by OtherLocalStops. If neither entry
        // exists, the edit is empty.
        if (cur.ContainsKey(AllLocations)) locs[AllLocations] = (false, null);
        if (!string.IsNullOrEmpty(locationId) && cur.ContainsKey(locationId)) locs[locationId] = (false, null);
        return new OptionStopEdit(key, locs);
    }

    /// <summary>Обратная правка: прежнее состояние тех же локаций.</summary>
    public static OptionStopEdit Inverse(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        OptionStopEdit edit)
    {
        // Each touched location gets back its prior state. If the edit sets "*" and removes loc1,
        // which had until T, the inverse removes "*" and restores loc1 with T.
        var byLoc = LocsOf(stops, edit.Key);
        return new OptionStopEdit(edit.Key,
            edit.Locs.Keys.ToDictionary(loc => loc, loc => byLoc.TryGetValue(loc, out var u) ? (true, u) : (false, (string?)null)));
    }

    /// <summary>Правка уже отражена в кармане.</summary>
    public static bool Satisfied(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        OptionStopEdit edit)
    {
        var byLoc = LocsOf(stops, edit.Key);
        // Until is compared as an exact string, so the same moment written differently does not
        // count. An empty edit is always satisfied.
        return edit.Locs.All(kv => byLoc.ContainsKey(kv.Key) == kv.Value.On
            && (!kv.Value.On || byLoc.GetValueOrDefault(kv.Key) == kv.Value.Until));
    }

    /// <summary>Карман после правки; ключ не из словаря — карман без изменений.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Apply(
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> stops,
        OptionStopEdit edit)
    {
        if (!IsValidKey(edit.Key)) return stops;
        var loc = new Dictionary<string, string>(LocsOf(stops, edit.Key));
        foreach (var (key, (on, until)) in edit.Locs)
        {
            if (key.Length == 0) continue;
            if (on) loc[key] = until;
            else loc.Remove(key);
        }
        // New outer and inner maps are built, and the given map is not modified.
        var next = new Dictionary<string, IReadOnlyDictionary<string, string>>(stops);
        // Removing the last location drops the key, which keeps the ParseMap invariant.
        if (loc.Count == 0) next.Remove(edit.Key);
        else next[edit.Key] = loc;
        return next;
    }

    /// <summary>
    /// Патч ключа: <c>{ключ: {loc: {"until": ...} | {} | null, …}}</c> — бессрочный стоп
    /// пустым объектом, снятие — JSON null.
    /// </summary>
    public static JsonObject PatchOf(OptionStopEdit edit)
    {
        var inner = new JsonObject();
        foreach (var (key, (on, until)) in edit.Locs)
            inner[key] = on ? until is null ? new JsonObject() : new JsonObject { ["until"] = until } : null;
        return new JsonObject { [edit.Key] = inner };
    }

    /// <summary>Delta body: только optionStops.</summary>
    public static JsonObject UpdatesOf(OptionStopEdit edit) =>
        new() { [Key] = PatchOf(edit) };
}
