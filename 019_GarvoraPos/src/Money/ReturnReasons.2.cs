/*
 * Manages reason codes for returns, cancels and refunds. Parse reads a server JSON array into
 * reason definitions and discards the whole payload if any entry is malformed. Active filters
 * definitions down to the usable reasons for a scope. Label picks display text for an id and a
 * language. Both Active and Label fall back to Defaults when given a null or empty list, so an
 * unparseable payload ends up showing the seeded reasons.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Money;

/// <summary>
/// Structured reason codes for return/cancel/refund. Stored by ID; localized from
/// server-authored multilingual labels. Stays in the dependency-free
/// Money layer: parsing is pure over an injected <see cref="System.Text.Json.Nodes.JsonNode"/>.
/// </summary>
public sealed record ReturnReasonDef(
    string Id = "",
    string Label = "",
    IReadOnlyDictionary<string, string>? Translations = null,
    IReadOnlyList<string>? Scope = null,
    bool Archived = false)
{
    public IReadOnlyDictionary<string, string> TranslationMap => Translations ?? new Dictionary<string, string>();

    public IReadOnlyList<string> ScopeList => Scope ?? Array.Empty<string>();
}

public static class ReturnReasons
{
    public const string ScopeReturn = "return";
    public const string ScopeCancel = "cancel";
    public const string ScopeRefund = "refund";

    /// <summary>
    /// Ids are 1 to 40 characters: a lowercase letter or digit, then lowercase letters, digits,
    /// underscores or hyphens, so "size_fit" matches but "Size" or "_x" do not.
    /// </summary>
    private static readonly Regex IdRe = new("^[a-z0-9][a-z0-9_-]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Seed labels keyed by reason id, then language code; Label uses them when a definition has no
    /// usable translation and its stored label is empty or still equals the seed English text.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> SeedLabels =
        new Dictionary<string, IReadOnlyDictionary<string, string>>
        {
            ["not_as_described"] = new Dictionary<string, string>
            {
                ["en"] = "Not as described",
                ["ru"] = "Не соответствует описанию",
                ["ka"] = "აღწერას არ შეესაბამება",
            },
            ["damaged"] = new Dictionary<string, string>
            {
                ["en"] = "Damaged or defective",
                ["ru"] = "Повреждён или брак",
                ["ka"] = "დაზიანებულია ან წუნდებული",
            },
            ["wrong_item"] = new Dictionary<string, string>
            {
                ["en"] = "Wrong item sent",
                ["ru"] = "Прислали не тот товар",
                ["ka"] = "არასწორი ნივთი გამოგზავნეს",
            },
            ["size_fit"] = new Dictionary<string, string>
            {
                ["en"] = "Wrong size or fit",
                ["ru"] = "Не подошёл размер",
                ["ka"] = "ზომა არ მომერგო",
            },
            ["changed_mind"] = new Dictionary<string, string>
            {
                ["en"] = "Changed my mind",
                ["ru"] = "Передумал",
                ["ka"] = "გადავიფიქრე",
            },
            ["late_delivery"] = new Dictionary<string, string>
            {
                ["en"] = "Delivered too late",
                ["ru"] = "Доставили слишком поздно",
                ["ka"] = "ძალიან გვიან მოიტანეს",
            },
        };

    private static string SeedEn(string id) =>
        SeedLabels.TryGetValue(id, out var tr) && tr.TryGetValue("en", out var en) ? en : "";

    public static IReadOnlyList<ReturnReasonDef> Parse(JsonNode? raw)
    {
        // Anything other than a JSON array, including null, yields an empty list.
        if (raw is not JsonArray arr) return Array.Empty<ReturnReasonDef>();
        var rows = new List<ReturnReasonDef>();
        foreach (var node in arr)
        {
            // Parsing is all-or-nothing: one malformed entry discards every row, and Active and
            // Label then fall back to Defaults.
            if (node is not JsonObject o)
                return Array.Empty<ReturnReasonDef>();
            // TryStr treats a missing or null field as an empty string, so only an object or array
            // in id or label rejects the payload; ids are checked later in Active, not here.
            if (!TryStr(o["id"], out var id) || !TryStr(o["label"], out var label))
                return Array.Empty<ReturnReasonDef>();

            var translations = new Dictionary<string, string>();
            // A missing or JSON null translations key leaves the map empty, and any non-object
            // value rejects the payload.
            if (o["translations"] is JsonObject trObj)
            {
                foreach (var (k, v) in trObj)
                {
                    // A JSON null translation value is rejected here, although TryStr alone would
                    // accept it.
                    if (!TryStr(v, out var s) || v == null)
                        return Array.Empty<ReturnReasonDef>();
                    translations[k] = s!;
                }
            }
            else if (o["translations"] != null)
                return Array.Empty<ReturnReasonDef>();

            // Scope follows the same rules: absent or null means unscoped, and a null or non-value
            // item rejects the payload.
            var scope = new List<string>();
            if (o["scope"] is JsonArray scopeArr)
            {
                foreach (var item in scopeArr)
                {
                    if (item == null || !TryStr(item, out var s))
                        return Array.Empty<ReturnReasonDef>();
                    scope.Add(s!);
                }
            }
            else if (o["scope"] != null)
                return Array.Empty<ReturnReasonDef>();

            var archived = false;
            // Accepts JSON true or false, or the exact strings "true" and "false"; any other
            // value, such as 1 or "yes", rejects the payload, while absence means not archived.
            if (o["archived"] is JsonValue av)
            {
                bool? parsed = av.GetValueKind() switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.String when av.GetValue<string>() is "true" or "false" =>
                        av.GetValue<string>() == "true",
                    _ => null,
                };
                if (parsed is not { } b)
                    return Array.Empty<ReturnReasonDef>();
                archived = b;
            }
            else if (o["archived"] != null)
                return Array.Empty<ReturnReasonDef>();

            rows.Add(new ReturnReasonDef(id!, label!, translations, scope, archived));
        }
        return rows;
    }

    /// <summary>
    /// Returns false only for an object or array; a null node succeeds with an empty string, and a
    /// null from MoneyApi.Content also becomes empty.
    /// </summary>
    private static bool TryStr(JsonNode? node, out string? value)
    {
        value = "";
        if (node == null)
            return true;
        if (node is not JsonValue)
            return false;
        value = MoneyApi.Content(node) ?? "";
        return true;
    }

    public static bool IsValidId(string? id) => !string.IsNullOrEmpty(id) && IdRe.IsMatch(id);

    public static IReadOnlyList<ReturnReasonDef> Active(IReadOnlyList<ReturnReasonDef> defs, string? scope = null)
    {
        var source = defs != null && defs.Count > 0 ? defs : Defaults;
        var seen = new HashSet<string>();
        var rows = new List<ReturnReasonDef>();
        foreach (var d in source)
        {
            // Archived entries never mark their id as seen, so a later active duplicate is still
            // kept; seen.Add runs before the scope test, so an out-of-scope first entry hides
            // later duplicates.
            if (d.Archived || !IsValidId(d.Id) || !seen.Add(d.Id))
                continue;
            // An empty scope list applies everywhere; with Defaults and scope "cancel", only
            // changed_mind and late_delivery pass.
            if (scope != null && d.ScopeList.Count > 0 && !d.ScopeList.Contains(scope))
                continue;
            rows.Add(d);
        }
        return rows;
    }

    /// <summary>
    /// Tries the definition's translation for the exact language, then for its primary subtag, then
    /// the seed label unless the stored label is customized, then the stored label, the seed
    /// English and finally fallback or the id; archived definitions match too.
    /// </summary>
    public static string Label(
        IReadOnlyList<ReturnReasonDef> defs,
        string? id,
        string? lang = null,
        string? fallback = null)
    {
        if (string.IsNullOrEmpty(id)) return fallback ?? "";
        var source = defs != null && defs.Count > 0 ? defs : Defaults;
        var d = source.FirstOrDefault(x => x.Id == id);
        // "ka-GE" becomes exact key "ka-ge" and primary "ka"; a null language gives empty keys
        // that match nothing.
        var lk = (lang ?? "").ToLowerInvariant();
        var primary = lk.Split('-', '_')[0];
        if (d != null)
        {
            var tr = d.TranslationMap;
            var via = tr.TryGetValue(lk, out var exact) ? exact
                : primary.Length > 0 && tr.TryGetValue(primary, out var prim) ? prim
                : null;
            var t = via?.Trim();
            if (t is { Length: > 0 })
                return t;
        }
        SeedLabels.TryGetValue(id, out var seed);
        var stored = d?.Label.Trim() ?? "";
        // A stored label that differs from the seed English, such as "Broken" for damaged, counts
        // as customized and then beats seed translations in every language. For Defaults, id
        // damaged and lang "ka-GE", the label equals the seed, "ka-ge" misses and "ka" returns the
        // seed ka text.
        var customEn = stored.Length > 0 && seed != null && stored != seed.GetValueOrDefault("en");
        if (seed is { } sd && !customEn)
        {
            var sv = sd.TryGetValue(lk, out var seedExact) ? seedExact
                : primary.Length > 0 && sd.TryGetValue(primary, out var seedPrim) ? seedPrim
                : null;
            if (sv != null)
                return sv;
        }
        if (stored.Length > 0)
            return stored;
        if (seed != null && seed.TryGetValue("en", out var en))
            return en;
        // Reached for an id with no seed and no stored label.
        return fallback ?? id;
    }

    /// <summary>
    /// Static initializers run in textual order, so SeedLabels is filled before SeedEn reads it
    /// here; moving Defaults above SeedLabels would throw during type initialization.
    /// </summary>
    public static readonly IReadOnlyList<ReturnReasonDef> Defaults = new[]
    {
        new ReturnReasonDef("not_as_described", SeedEn("not_as_described"), null, new[] { ScopeReturn, ScopeRefund }),
        new ReturnReasonDef("damaged", SeedEn("damaged"), null, new[] { ScopeReturn, ScopeRefund }),
        new ReturnReasonDef("wrong_item", SeedEn("wrong_item"), null, new[] { ScopeReturn, ScopeRefund }),
        new ReturnReasonDef("size_fit", SeedEn("size_fit"), null, new[] { ScopeReturn }),
        new ReturnReasonDef("changed_mind", SeedEn("changed_mind"), null, new[] { ScopeReturn, ScopeCancel }),
        new ReturnReasonDef("late_delivery", SeedEn("late_delivery"), null, new[] { ScopeReturn, ScopeCancel, ScopeRefund }),
    };
}
