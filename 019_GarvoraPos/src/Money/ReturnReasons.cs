using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using JText = System.Text.Json.JsonValueKind;

namespace Garvora.Pos.Money;

/// <summary>Sale-5 admin-editable refund reasons (`money_settings.return_reasons`). Mirror of the PWA's
/// `return_reasons.ts` — same shape, defaults and label-resolution rules. Each reason carries an id, a label,
/// optional translations, the surfaces it applies to (`return`, `cancel`, `refund`) and an archived flag.</summary>
public sealed record ReturnReasonDef(
    string Id = "",
    string Label = "",
    IReadOnlyDictionary<string, string>? Translations = null,
    IReadOnlyList<string>? Scope = null,
    bool Archived = false)
{
    /// <summary>
    /// Callers get an empty map instead of null, so lookups never need a null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> TranslationMap => Translations ?? new Dictionary<string, string>();
    /// <summary>
    /// An empty list here means the reason shows on every surface (see Active).
    /// </summary>
    public IReadOnlyList<string> ScopeList => Scope ?? Array.Empty<string>();
}

public static class ReturnReasons
{
    public const string ScopeReturn = "return";
    public const string ScopeCancel = "cancel";
    public const string ScopeRefund = "refund";

    /// <summary>
    /// Ids are 1–40 characters. The first is a lowercase letter or digit, and the rest may also be
    /// '_' or '-'. Uppercase never matches.
    /// </summary>
    static readonly Regex IdRe = new("^[a-z0-9][a-z0-9_-]{0,39}$", RegexOptions.CultureInvariant);

    /// <summary>The built-in labels, en as the final fallback so a defaults-missing row never renders the raw
    /// id.</summary>
    static readonly Dictionary<string, Dictionary<string, string>> SeedLabels = new()
    {
        ["not_as_described"] = new() { ["en"] = "Not as described", ["ru"] = "Не соответствует описанию", ["ka"] = "აღწერას არ შეესაბამება" },
        ["damaged"] = new() { ["en"] = "Damaged or defective", ["ru"] = "Повреждён или брак", ["ka"] = "დაზიანებულია ან წუნდებული" },
        ["wrong_item"] = new() { ["en"] = "Wrong item sent", ["ru"] = "Прислали не тот товар", ["ka"] = "არასწორი ნივთი გამოგზავნეს" },
        ["size_fit"] = new() { ["en"] = "Wrong size or fit", ["ru"] = "Не подошёл размер", ["ka"] = "ზომა არ მომერგო" },
        ["changed_mind"] = new() { ["en"] = "Changed my mind", ["ru"] = "Передумал", ["ka"] = "გადავიფიქრე" },
        ["late_delivery"] = new() { ["en"] = "Delivered too late", ["ru"] = "Доставили слишком поздно", ["ka"] = "ძალიან გვიან მოიტანეს" },
    };

    /// <summary>
    /// Gives an empty string for an id with no seed entry.
    /// </summary>
    static string SeedEn(string id) => SeedLabels.TryGetValue(id, out var labels) && labels.TryGetValue("en", out var en) ? en : "";

    /// <summary>
    /// Used whenever the configured list is null or empty, both for Active and for Label.
    /// </summary>
    public static readonly IReadOnlyList<ReturnReasonDef> Defaults = new[]
    {
        new ReturnReasonDef("not_as_described", SeedEn("not_as_described"), null, new[] { ScopeReturn, ScopeRefund }, false),
        new ReturnReasonDef("damaged", SeedEn("damaged"), null, new[] { ScopeReturn, ScopeRefund }, false),
        new ReturnReasonDef("wrong_item", SeedEn("wrong_item"), null, new[] { ScopeReturn, ScopeRefund }, false),
        new ReturnReasonDef("size_fit", SeedEn("size_fit"), null, new[] { ScopeReturn }, false),
        new ReturnReasonDef("changed_mind", SeedEn("changed_mind"), null, new[] { ScopeReturn, ScopeCancel }, false),
        new ReturnReasonDef("late_delivery", SeedEn("late_delivery"), null, new[] { ScopeReturn, ScopeCancel, ScopeRefund }, false),
    };

    /// <summary>Strict JSON handling — any malformed entry or non-string translation/scope value rejects the
    /// whole payload (an empty list is returned).</summary>
    public static IReadOnlyList<ReturnReasonDef> Parse(JsonNode? raw)
    {
        // A null or non-array payload yields no reasons. Active then falls back to Defaults.
        if (raw is not JsonArray array) return Array.Empty<ReturnReasonDef>();
        var list = new List<ReturnReasonDef>();
        foreach (var entry in array)
        {
            // A single malformed entry rejects the whole payload rather than being skipped.
            if (entry is not JsonObject obj) return Array.Empty<ReturnReasonDef>();
            // A missing id or label parses as an empty string. Active later drops an empty id
            // through IsValidId.
            if (!TryStr(obj["id"], out var id) || !TryStr(obj["label"], out var label)) return Array.Empty<ReturnReasonDef>();

            var translations = new Dictionary<string, string>();
            if (obj["translations"] is JsonObject transObj)
            {
                foreach (var (lang, value) in transObj)
                {
                    // TryStr accepts null, so the explicit null check is what rejects a null
                    // translation value.
                    if (!TryStr(value, out var text) || value == null) return Array.Empty<ReturnReasonDef>();
                    translations[lang] = text;
                }
            }
            else if (obj["translations"] != null) return Array.Empty<ReturnReasonDef>();

            var scope = new List<string>();
            if (obj["scope"] is JsonArray scopeArr)
            {
                foreach (var s in scopeArr)
                {
                    // Unlike a missing field, a null scope element rejects the payload.
                    if (s == null || !TryStr(s, out var v)) return Array.Empty<ReturnReasonDef>();
                    scope.Add(v);
                }
            }
            else if (obj["scope"] != null) return Array.Empty<ReturnReasonDef>();

            var archived = false;
            if (obj["archived"] is JsonValue av)
            {
                // Accepts a JSON boolean or the exact strings "true"/"false". Any other value,
                // such as 1 or "yes", rejects the payload.
                bool? parsed = av.GetValueKind() switch
                {
                    JText.True => true,
                    JText.False => false,
                    JText.String when av.GetValue<string>() is "true" or "false" => av.GetValue<string>() == "true",
                    _ => null,
                };
                if (parsed == null) return Array.Empty<ReturnReasonDef>();
                archived = parsed.Value;
            }
            else if (obj["archived"] != null) return Array.Empty<ReturnReasonDef>();

            // Translations and scope are always non-null here, empty when absent.
            list.Add(new ReturnReasonDef(id, label, translations, scope, archived));
        }
        return list;
    }

    /// <summary>
    /// A null node counts as success with "", so absent fields parse as empty. Only objects and
    /// arrays fail.
    /// </summary>
    static bool TryStr(JsonNode? node, out string value)
    {
        value = "";
        if (node == null) return true;
        if (node is not JsonValue) return false;
        value = MoneyApi.Content(node) ?? "";
        return true;
    }

    public static bool IsValidId(string? id) => !string.IsNullOrEmpty(id) && IdRe.IsMatch(id!);

    /// <summary>The reasons a till actually shows: the supplied config, or the built-in defaults when it's empty
    /// ⇒ drop archived ⇒ drop ids failing the regex ⇒ dedupe by id (first wins) ⇒ optional scope filter
    /// (EXACT match; an EMPTY scope list is "every surface" and shows everywhere).</summary>
    public static IReadOnlyList<ReturnReasonDef> Active(IReadOnlyList<ReturnReasonDef>? defs, string? scope = null)
    {
        // An empty config falls back to Defaults. A config whose entries are all archived yields
        // an empty result, not Defaults.
        var source = defs is { Count: > 0 } ? defs : Defaults;
        var seen = new HashSet<string>();
        var result = new List<ReturnReasonDef>();
        foreach (var d in source)
        {
            // Archived and invalid entries are skipped before seen.Add. They therefore never block
            // a later active entry with the same id.
            if (d.Archived || !IsValidId(d.Id) || !seen.Add(d.Id)) continue;
            // Scope matching is exact and case-sensitive. With a null scope, nothing is filtered.
            if (scope != null && d.ScopeList.Count > 0 && !d.ScopeList.Contains(scope)) continue;
            result.Add(d);
        }
        return result;
    }

    /// <summary>UI/receipt-display label. Resolution: the reason's translation for the exact UI-language key →
    /// its language root (`ru-RU`→`ru`) → the seed translation, unless the stored label is a custom rename of the
    /// English seed → non-blank stored label → en seed → <paramref name="fallback"/> → id.</summary>
    public static string Label(IReadOnlyList<ReturnReasonDef>? defs, string? id, string? lang = null, string? fallback = null)
    {
        // An empty id shows the fallback, or "" when there is none.
        if (string.IsNullOrEmpty(id)) return fallback ?? "";
        // Archived entries are still matched here. The first match wins, consistent with the
        // dedupe in Active.
        var def = (defs is { Count: > 0 } ? defs : Defaults).FirstOrDefault(d => d.Id == id);
        // The UI language is lowercased, so only translation keys stored in lowercase match
        // exactly.
        var key = (lang ?? "").ToLowerInvariant();
        // Example: "pt_BR" gives root "pt". A null language gives an empty root, which is skipped
        // below.
        var root = key.Split('-', '_')[0];
        if (def != null)
        {
            var map = def.TranslationMap;
            string? hit = map.TryGetValue(key, out var a) ? a : root.Length > 0 && map.TryGetValue(root, out var b) ? b : null;
            var t = hit?.Trim();
            // A blank translation is ignored and resolution falls through.
            if (t is { Length: > 0 }) return t!;
        }
        SeedLabels.TryGetValue(id, out var seed);
        var custom = def?.Label.Trim() ?? "";
        // A non-blank label that differs from the English seed counts as a rename. The seed
        // translations are then suppressed, so the rename is never overridden. Example: "damaged"
        // relabelled "Broken" shows "Broken" in ru. Left as "Damaged or defective", it shows the
        // Russian seed.
        var isCustomLabel = custom.Length > 0 && seed != null &&
            custom != (seed.GetValueOrDefault("en") ?? "");
        if (seed != null && !isCustomLabel)
        {
            string? seedHit = seed.TryGetValue(key, out var a) ? a : root.Length > 0 && seed.TryGetValue(root, out var b) ? b : null;
            if (seedHit != null) return seedHit;
        }
        if (custom.Length > 0) return custom;
        // Reached when the stored label is blank or no def matched the id.
        if (seed != null && seed.TryGetValue("en", out var sdEn)) return sdEn;
        // Only ids outside the seed set with no label get here.
        return fallback ?? id;
    }
}
