using Garvora.Core.Models;

namespace Garvora.Orders.Hall;

/// CDN menu-language overlay. The CDN menu json is a single-language snapshot
/// (its `language` field). When the request's base language differs from the
/// snapshot language, names are overlaid from the tenant menu-names document.
public static class CdnMenuLang
{
    /// Base language of a menu json url: menu_<code>.json -> "<code>"
    /// (query string stripped); null when the url names no language.
    public static string? LangOfMenuUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Splitting on both '?' and '#' strips the query and the fragment.
        var file = url.Split('?', '#')[0];
        var slash = file.LastIndexOf('/');
        file = slash >= 0 ? file[(slash + 1)..] : file;
        if (!file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return null;
        // Drops ".json" (5 chars): ".../menu_pt-BR.json?v=3" gives stem "pt-BR". A name without
        // the "menu_" prefix, such as "en.json", is also accepted.
        var stem = file[..^5];
        if (stem.StartsWith("menu_", StringComparison.OrdinalIgnoreCase)) stem = stem[5..];
        // Only stems of 2–8 ASCII letters, '-' or '_' count as a language.
        if (stem.Length is < 2 or > 8 || !stem.All(c =>
                char.IsAsciiLetter(c) || c is '-' or '_'))
            return null;
        return MenuNames.BaseLang(stem);
    }

    /// True when the CDN snapshot language (menu.Language) is set and its base
    /// language differs from the request's base language.
    public static bool NeedsOverlay(CdnMenu menu, string locale)
    {
        // An empty snapshot language or locale never triggers an overlay.
        if (string.IsNullOrWhiteSpace(menu.Language) || string.IsNullOrWhiteSpace(locale))
            return false;
        return MenuNames.BaseLang(menu.Language) != MenuNames.BaseLang(locale);
    }

    /// Returns a copy of the menu with every translated category / item /
    /// variant / addon / modifier-group / modifier-option name replaced by its
    /// locale entry. Untranslated names keep the snapshot's name.
    public static CdnMenu Overlay(CdnMenu menu, MenuNames names, string locale)
    {
        if (!NeedsOverlay(menu, locale)) return menu;
        // With no translations at all, the original menu is returned without copying.
        if (names.ItemTranslations.Count == 0 && names.OptionTranslations.Count == 0 &&
            names.GroupTranslations.Count == 0)
            return menu;

        var changed = false;
        // Name maps are id-keyed.
        string Localized(IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> translations,
            string id, string name)
        {
            // An empty id is never looked up.
            var translated = id.Length > 0
                ? MenuNames.Translation(translations.GetValueOrDefault(id), locale)
                : null;
            // A translation identical to the current name does not count as a change.
            if (translated == null || translated == name) return name;
            changed = true;
            return translated;
        }

        // Variant groups, variants, addons, modifier groups and options all share the option map;
        // only items and categories have their own maps.
        string LocalizedOption(string id, string name) =>
            Localized(names.OptionTranslations, id, name);

        CdnMenuItem ItemFn(CdnMenuItem it) => it with
        {
            Name = Localized(names.ItemTranslations, it.Id, it.Name),
            VariantGroups = it.VariantGroups.Select(g => g with
            {
                Name = LocalizedOption(g.Id, g.Name),
                Variants = g.Variants.Select(v => v with { Name = LocalizedOption(v.Id, v.Name) }).ToList(),
            }).ToList(),
            Addons = it.Addons.Select(a => a with { Name = LocalizedOption(a.Id, a.Name) }).ToList(),
            Modifiers = it.Modifiers.Select(o => o with
            {
                Name = LocalizedOption(o.Id, o.Name),
                Options = o.Options.Select(s => s with { Name = LocalizedOption(s.Id, s.Name) }).ToList(),
            }).ToList(),
        };

        var overlaid = menu with
        {
            Categories = menu.Categories.Select(c => c with
            {
                Name = Localized(names.GroupTranslations, c.Id, c.Name),
                Items = c.Items.Select(ItemFn).ToList(),
            }).ToList(),
            Uncategorized = menu.Uncategorized.Select(ItemFn).ToList(),
        };

        // ToList runs every lambda before this check, so changed is final here. When no name
        // changed, the caller gets the original instance back.
        return changed ? overlaid : menu;
    }
}
