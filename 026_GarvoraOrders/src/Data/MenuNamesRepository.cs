using Garvora.Core.Models;
using Garvora.Core.Session;
using Garvora.Core.Storage;
using System.Text.Json.Nodes;

namespace Garvora.Orders.Data;

/// <summary>
/// Menu display names (product/option/group id -> name per language) read from the owner's menu
/// profile. Used to label the preparation board and the bills. Best-effort: on any failure it yields
/// empty names and the caller falls back to showing ids.
/// </summary>
public sealed class MenuNamesRepository
{
    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;
    /// <summary>Marker written at `menuItems` when the menu is stored in a separate document.</summary>
    public const string ExternalMarker = "menuItemsExternal";

    public MenuNamesRepository(IS3Storing storage, ISessionProviding sessions)
    {
        _storage = storage;
        _sessions = sessions;
    }

    /// <summary>The S3 key of the menu profile, per owner.</summary>
    public static string ProfileKey(string owner) => MenuItemsExternal.ProfileKey(owner);

    /// <summary>The S3 key of the whole-menu store, used when the profile is external — per owner.</summary>
    public static string ExternalDictKey(string owner) => MenuItemsExternal.DictKey(owner);

    /// <summary>A non-blank string at <paramref name="k"/>, else null.</summary>
    private static string? Str(JsonObject o, string k)
        => o[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s : null;

    /// <summary>The translation for <paramref name="locale"/>, falling back to the name when the translation is blank.</summary>
    private static string? Localized(JsonObject o, string locale)
        => (o["nameTranslations"] is JsonObject t ? Str(t, locale) : null) ?? Str(o, "name");

    /// <summary>Parses an already-downloaded profile body, or null on bad JSON.</summary>
    private static JsonObject? ParseObject(string? raw)
        => MenuItemsExternal.ParseObject(raw);

    /// <summary>True while <c>menuItems</c> is the external marker object.</summary>
    public static bool IsExternal(JsonObject? profile)
        => MenuItemsExternal.IsExternal(profile);

    /// <summary>
    /// Single-body overload: no external document is ever passed in, so an external profile is
    /// parsed with none.
    /// </summary>
    public static MenuNames Parse(string raw, string locale)
        => Parse(raw, externalRaw: null, locale);

    /// <summary>
    /// Parses the menu. With an external profile the dictionary is read from the external body
    /// (downloaded by the caller); without it the same dictionary is read from `menuItems` embedded in
    /// the profile.
    /// </summary>
    public static MenuNames Parse(string? raw, string? externalRaw, string locale)
    {
        var root = ParseObject(raw);
        // The external body is parsed only when the profile carries the marker; for an embedded
        // menu any externalRaw given is ignored.
        return Parse(root, IsExternal(root) ? ParseObject(externalRaw) : null, locale);
    }

    private static MenuNames Parse(JsonObject? root, JsonObject? externalDoc, string locale)
    {
        var dict = MenuItemsExternal.Entries(root, externalDoc);
        // A null from Entries gives the shared empty result rather than an exception, so callers
        // fall back to ids.
        return dict is null ? MenuNames.Empty : Build(dict, locale);
    }

    private static MenuNames Build(IEnumerable<KeyValuePair<string, JsonNode?>> dict, string locale)
    {
        var items = new Dictionary<string, string>();
        var options = new Dictionary<string, string>();
        var itemTr = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        var optionTr = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        var groupTr = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        var itemBase = new Dictionary<string, string>();
        var optionBase = new Dictionary<string, string>();
        // group lookups fall back to the map key: a group's dedicated "id" field may be absent while
        // the order still holds the key. Items and options are keyed by their JSON "id".
        foreach (var (key, node) in dict)
        {
            // Entries that are not objects, and types other than "group" and "item", are skipped.
            if (node is not JsonObject o) continue;
            var type = Str(o, "type");
            if (type == "group")
            {
                // translated category names
                if (BuildTranslatedName(o) is { } tr) groupTr[Str(o, "id") ?? key] = tr;
                continue;
            }
            if (type != "item") continue;
            // An item without a non-blank id is dropped along with every option under it.
            if (Str(o, "id") is not { } id) continue;

            // The display name is stored untrimmed while the base name is trimmed: a name " Soup "
            // with no translations gives items " Soup " and itemBase "Soup".
            if (Localized(o, locale) is { } name) items[id] = name;
            if (Str(o, "name") is { } baseName) itemBase[id] = baseName.Trim();
            if (BuildTranslatedName(o) is { } translations) itemTr[id] = translations;

            // options are named by variant groups and their variants, by addons, and by the
            // modifiers with their options.
            foreach (var group in o["variantGroups"] as JsonArray ?? new JsonArray())
            {
                // All items share one options map, so an option id repeated under two items keeps
                // the name from the item read last.
                Into(group, locale, options, optionBase, optionTr);
                foreach (var v in (group as JsonObject)?["variants"] as JsonArray ?? new JsonArray())
                    Into(v, locale, options, optionBase, optionTr);
            }
            foreach (var n in o["addons"] as JsonArray ?? new JsonArray())
                Into(n, locale, options, optionBase, optionTr);
            // Modifiers are read as well as variant groups and addons, and an id found in more
            // than one place keeps the name from the last one read.
            foreach (var n in o["modifiers"] as JsonArray ?? new JsonArray())   // legacy shape
            {
                Into(n, locale, options, optionBase, optionTr);
                foreach (var opt in (n as JsonObject)?["options"] as JsonArray ?? new JsonArray())
                    Into(opt, locale, options, optionBase, optionTr);
            }
        }

        return new(items, options)
        {
            ItemTranslations = itemTr,
            OptionTranslations = optionTr,
            ItemBaseNames = itemBase,
            OptionBaseNames = optionBase,
            GroupTranslations = groupTr,
        };
    }

    /// <summary>The nameTranslations of an item/category as trimmed per-language strings, or null.</summary>
    internal static Dictionary<string, string>? BuildTranslatedName(JsonObject o)
    {
        // Blank translations are dropped, and if none remain the result is null so no translation
        // entry is stored.
        if (o["nameTranslations"] is not JsonObject nameTranslations) return null;
        var tr = new Dictionary<string, string>();
        foreach (var (lang, node) in nameTranslations)
        {
            if (node is JsonValue v && v.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text))
                tr[lang] = text.Trim();
        }
        return tr.Count == 0 ? null : tr;
    }

    private static void Into(JsonNode? n, string locale, Dictionary<string, string> options, Dictionary<string, string> optionBaseNames, Dictionary<string, IReadOnlyDictionary<string, string>> optionTr)
    {
        // A node that is not an object or has no non-blank id adds nothing.
        if (n is not JsonObject o || Str(o, "id") is not { } id) return;
        if (Localized(o, locale) is { } name) options[id] = name;
        if (Str(o, "name") is { } baseName) optionBaseNames[id] = baseName.Trim();
        if (BuildTranslatedName(o) is { } tr) optionTr[id] = tr;
    }

    /// <summary>The menu names, fetched with the signed-in session. Empty on failure.</summary>
    public async Task<MenuNames> FetchAsync(string locale, CancellationToken ct = default)
    {
        try
        {
            var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var bucket = _sessions.Brand.DataBucket;
            var raw = await _storage.DownloadTextAsync(bucket, ProfileKey(owner), ct).ConfigureAwait(false);
            var root = ParseObject(raw);
            JsonObject? ext = null;
            if (IsExternal(root))
            {
                // A failed external download leaves ext null instead of failing the whole fetch.
                // Cancellation still propagates.
                try { ext = ParseObject(await _storage.DownloadTextAsync(bucket, ExternalDictKey(owner), ct).ConfigureAwait(false)); }
                catch (Exception ex) when (ex is not OperationCanceledException) { ext = null; }
            }
            return Parse(root, ext, locale);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return MenuNames.Empty;
        }
    }

    /// <summary>
    /// Last-seen menu names, read from the download cache without downloading the menu; null when
    /// there is no cached copy.
    /// </summary>
    public async Task<MenuNames?> PeekAsync(string locale, CancellationToken ct = default)
    {
        try
        {
            var owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var bucket = _sessions.Brand.DataBucket;
            var raw = _storage.PeekText(bucket, ProfileKey(owner));
            // Null means nothing is cached, which is distinct from an empty result for a cached
            // but unreadable menu.
            if (raw is null) return null;
            var root = ParseObject(raw);
            // A missing cached external body peeks as null and is parsed as no external document.
            return Parse(root, IsExternal(root) ? ParseObject(_storage.PeekText(bucket, ExternalDictKey(owner))) : null, locale);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null;
        }
    }
}
