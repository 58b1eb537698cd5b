/*
 * Builds a lookup of item names and per-item option names from a CdnMenu, with no prices or
 * layout. Of walks every categorized item and then the uncategorized ones, keeping the first
 * non-blank name for each id. Option names are stored per item, so the same option id can have
 * different names under different items. Item and Option read the lookups and return null for an
 * unknown id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Taking;

/// <summary>A menu's NAMES only — one id → one name, indexed over every category and the uncategorized
/// items. Option names are keyed by item id, because option ids are only looked up within their own
/// item.</summary>
public sealed class PosMenuNameSnapshot
{
    public IReadOnlyDictionary<string, string> Items { get; }
    /// <summary>
    /// Outer key is the item id and inner key is the option id; only items with at least one named
    /// option have an entry.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Options { get; }

    private PosMenuNameSnapshot(IReadOnlyDictionary<string, string> items,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> options)
        => (Items, Options) = (items, options);

    public static PosMenuNameSnapshot Of(CdnMenu menu)
    {
        var items = new Dictionary<string, string>(StringComparer.Ordinal);
        var options = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);

        foreach (var item in menu.Categories.SelectMany(c => c.Items).Concat(menu.Uncategorized))
        {
            if (item.Id.Length == 0) continue;
            // TryAdd keeps the first non-blank name when the same item id appears in several
            // categories or in the uncategorized list.
            if (!string.IsNullOrWhiteSpace(item.Name)) items.TryAdd(item.Id, item.Name);

            // A repeated item id that already has an option map is skipped, so its options come
            // from its first occurrence that had any.
            if (options.ContainsKey(item.Id)) continue;

            var byOption = new Dictionary<string, string>(StringComparer.Ordinal);
            void Put(string id, string name)
            {
                if (id.Length > 0 && !string.IsNullOrWhiteSpace(name)) byOption.TryAdd(id, name);
            }
            foreach (var group in item.VariantGroups)
                foreach (var variant in group.Variants) Put(variant.Id, variant.Name);
            foreach (var addon in item.Addons) Put(addon.Id, addon.Name);
            foreach (var group in item.Modifiers)
            {
                // Modifier group ids share one map with variant, addon and option ids, and the
                // first name stored for an id wins.
                Put(group.Id, group.Name);
                foreach (var option in group.Options) Put(option.Id, option.Name);
            }
            if (byOption.Count > 0) options[item.Id] = byOption;
        }

        return new PosMenuNameSnapshot(items, options);
    }

    public string? Item(string itemId) => Items.GetValueOrDefault(itemId);

    /// <summary>
    /// An item with no option entry falls back to the shared empty map, so the lookup returns null
    /// instead of throwing.
    /// </summary>
    public string? Option(string itemId, string optionId) =>
        (Options.GetValueOrDefault(itemId) ?? NoOptions).GetValueOrDefault(optionId);

    private static readonly IReadOnlyDictionary<string, string> NoOptions =
        new Dictionary<string, string>();
}
