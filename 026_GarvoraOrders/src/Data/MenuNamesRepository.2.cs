using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Orders.Data;

/// <summary>
/// Reads the menu from the owner's `userprofile.json` and produces id→name dictionaries:
///   - item names, keyed by item id;
///   - variant/addon/modifier option names, keyed by the option id, so a selected option id
///     (e.g. "8") resolves to its display name (e.g. "Small").
/// Alongside each name dictionary it keeps the node's whole translation map.
/// </summary>
public sealed class MenuNamesRepository
{
    /// <summary>
    /// Both dependencies are stored as given; the owner id and the data bucket are read from the
    /// session on every fetch, never cached here.
    /// </summary>
    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;

    public MenuNamesRepository(IS3Storing storage, ISessionProviding sessions)
    {
        _storage = storage;
        _sessions = sessions;
    }

    /// <summary>Fetches the raw JSON and parses the names for <paramref name="locale"/>. One S3
    /// round-trip draws all four dictionaries, so the ticket path never fetches them separately. A
    /// missing/empty menu yields <see cref="MenuNames.Empty"/>.</summary>
    public async Task<MenuNames> FetchAsync(string locale, CancellationToken ct = default)
    {
        try
        {
            // Owner lookup sits inside the try, so a missing session also degrades to an empty
            // menu rather than throwing to the ticket path.
            var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var raw = await _storage
                .DownloadTextAsync(_sessions.Brand.DataBucket, $"users/{owner}/userprofile.json", ct)
                .ConfigureAwait(false);
            return Parse(raw, locale);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Offline / any failure → empty.
            return MenuNames.Empty;
        }
    }

    /// <summary>Peeks the offline cache without any network I/O. Distinguishes "no menu cached" (null →
    /// caller falls through to the blocking <see cref="FetchAsync"/>) from "menu cached" (parsed
    /// names, possibly empty).</summary>
    public async Task<MenuNames?> PeekAsync(string locale, CancellationToken ct = default)
    {
        try
        {
            var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var raw = _storage.PeekText(_sessions.Brand.DataBucket, $"users/{owner}/userprofile.json");
            // A null cache entry means "not cached" and returns null; any text, even one that
            // parses to nothing, returns a MenuNames.
            return raw is null ? null : Parse(raw, locale);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null; // unreadable cache → act like a miss, let the caller's blocking fetch decide
        }
    }

    /// <summary>Parses the profile JSON: main item names and variant/addon/modifier OPTION names, each
    /// resolved per <paramref name="locale"/> (<c>nameTranslations</c> entry → <c>name</c>), plus each
    /// node's whole translation map.</summary>
    public static MenuNames Parse(string raw, string locale)
    {
        JsonObject? root;
        // A document whose root is valid JSON but not an object becomes null here and ends as
        // Empty on the next line.
        try { root = JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return MenuNames.Empty; } // structurally corrupt (not merely absent)
        // Only the "menu-items" object is read; its keys are ignored and each entry's own "id"
        // field is used as the dictionary key.
        if (root?["menu-items"] is not JsonObject menu) return MenuNames.Empty;

        var items = new Dictionary<string, string>();
        var options = new Dictionary<string, string>();               // locale-resolved label
        var itemTr = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        var optionTr = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        foreach (var (_, node) in menu)
        {
            // Entries lacking a string "type" of exactly "item" are skipped, so casing differences
            // drop the entry.
            if (node is not JsonObject o || Str(o, "type") != "item") continue; // skip groups
            var id = Str(o, "id");
            if (id is null) continue;

            // An item with an id but no resolvable name still contributes its options and
            // translation map.
            var name = Localized(o, locale);
            if (name is not null) items[id] = name;
            var tr = Translations(o);                       // whole map
            if (tr is not null) itemTr[id] = tr;

            // Missing or non-array collections fall back to an empty array, so a partial item
            // never aborts the whole parse.
            foreach (var vg in o["variantGroups"] as JsonArray ?? new JsonArray())
                foreach (var v in (vg as JsonObject)?["variants"] as JsonArray ?? new JsonArray())
                    AddOption(v);
            foreach (var a in o["addons"] as JsonArray ?? new JsonArray())
                AddOption(a);
            foreach (var m in o["modifiers"] as JsonArray ?? new JsonArray())
            {
                AddOption(m);
                // A modifier is registered both as an option itself and through each of its nested
                // options.
                foreach (var mo in (m as JsonObject)?["options"] as JsonArray ?? new JsonArray()) AddOption(mo);
            }
        }
        // Options share one id space across variants, addons and modifiers of all items; a
        // repeated id keeps the last one seen.
        return new MenuNames(items, options) { ItemTranslations = itemTr, OptionTranslations = optionTr };

        // Variant/addon/modifier option name → `options` (locale-resolved name) + `optionTr` (whole map),
        // so the ticket shows the option's name instead of its numeric id.
        void AddOption(JsonNode? n)
        {
            if (n is not JsonObject o || Str(o, "id") is not string oid) return;
            // Last write wins: a later node with the same option id overwrites the earlier name.
            if (Localized(o, locale) is string name) options[oid] = name;
            var tr = Translations(o);
            if (tr is not null) optionTr[oid] = tr;
        }
    }

    /// <summary>Locale-resolved display name from a node carrying optional `nameTranslations` (name priority:
    /// translation → `name`). Shared by item/option nodes.</summary>
    private static string? Localized(JsonObject o, string locale)
        => (o["nameTranslations"] as JsonObject is { } tr && Str(tr, locale) is { } n ? n : null) ?? Str(o, "name");

    /// <summary>A node's whole translation object (lang→authored, trimmed); null when none survive.</summary>
    internal static Dictionary<string, string>? Translations(JsonObject o)
    {
        // A null result means no usable translations, so callers never see an empty map.
        if (o["nameTranslations"] is not JsonObject tr) return null;
        var map = new Dictionary<string, string>();
        foreach (var (lang, node) in tr)
            if (node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s))
                map[lang] = s.Trim();
        return map.Count == 0 ? null : map;
    }

    /// <summary>A string property's value; null when absent, not a string, or blank.</summary>
    private static string? Str(JsonObject o, string key)
        => o[key] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;
}
