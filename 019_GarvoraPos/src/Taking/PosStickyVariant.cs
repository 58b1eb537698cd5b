using System.Text.RegularExpressions;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Taking;

/// <summary>
/// One step of sticky: the label the cashier heard, and the word it means.
/// <c>Key</c> is the folded match form. It is the whole equality.
/// </summary>
/// <param name="Key">The match form.</param>
/// <param name="Label">What to tell the cashier.</param>
public record PosStickyChoice(string Key, string Label);

/// <summary>
/// Variant words the cashier pins so they apply to the items that follow.
/// Exact match only: we do not paraphrase "medium" into "Med".
/// </summary>
public static class PosStickyVariant
{
    public const string CommandId = "stickyVariant";
    public const int Max = 3;
    private static readonly Regex Spaces = new("\\s+", RegexOptions.CultureInvariant);

    /// <summary>
    /// The folded axis key: Unicode NFKC (fullwidth 'Ｌ' and decomposed 'e + ◌́' →
    /// 'L' and 'é'), lowercase, whitespace runs collapsed and trimmed. Accents and
    /// CJK survive: "Jalapeños" stays "jalapeños".
    /// </summary>
    public static string Key(string? name) => string.IsNullOrEmpty(name)
        ? ""
        : Spaces.Replace(name.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant(), " ").Trim();

    /// <summary>
    /// The words worth offering as chips: every variant of a group or axis that has
    /// at least two values, counted once per item, most common first and then in
    /// the order they were first seen.
    /// </summary>
    public static IReadOnlyList<PosStickyChoice> Choices(IEnumerable<CdnMenuItem> items, IEnumerable<PosSkuItem> skuItems, string locale, int limit = 24)
    {
        var tr = PosSkuPick.Tr(locale);
        var seen = new Dictionary<string, (string Label, int Items, int Order)>(StringComparer.Ordinal);
        var order = 0;
        void Bump(string label, HashSet<string> perItem)
        {
            label = label.Trim();
            var k = Key(label);
            // A word counts once per item, even if two of its groups carry it, and a label that
            // folds to nothing is never offered.
            if (k.Length == 0 || !perItem.Add(k)) return;
            // Only the first sighting sets the label and the order, so ties stay in first-seen
            // order: "Large" in three items ranks above "Small" in two.
            seen[k] = seen.TryGetValue(k, out var cur) ? cur with { Items = cur.Items + 1 } : (label, 1, order++);
        }
        foreach (var item in items)
        {
            var forThisItem = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in item.VariantGroups)
            {
                // A group with a single variant offers no choice, so its words are not offered.
                if (g.Variants.Count < 2) continue;
                foreach (var v in g.Variants) Bump(v.Name, forThisItem);
            }
        }
        foreach (var sku in skuItems)
        {
            var forThisItem = new HashSet<string>(StringComparer.Ordinal);
            foreach (var axis in sku.Axes)
            {
                if (axis.Values.Count < 2) continue;
                // Axis values are ranked under their label in this locale, so the chip reads in
                // the cashier's language.
                foreach (var v in axis.Values) Bump(tr(v.Value, v.ValueTranslations), forThisItem);
            }
        }
        return [.. seen.OrderByDescending(kv => kv.Value.Items).ThenBy(kv => kv.Value.Order)
            .Take(limit).Select(kv => new PosStickyChoice(kv.Key, kv.Value.Label))];
    }

    /// <summary>
    /// A word the cashier typed or said. Whitespace is collapsed and an oversized
    /// value is capped at 40 characters, never refused.
    /// </summary>
    /// <returns>The choice, or null for a value that folds to nothing.</returns>
    public static PosStickyChoice? Custom(string? label)
    {
        var text = Spaces.Replace(label ?? "", " ").Trim();
        // The cap applies before folding, so the key is built from at most 40 characters.
        if (text.Length > 40) text = text[..40];
        var k = Key(text);
        return k.Length > 0 ? new PosStickyChoice(k, text) : null;
    }

    /// <summary>
    /// Tapping a pinned word removes it; any other word is appended, keeping only
    /// the last <see cref="Max"/>.
    /// </summary>
    public static IReadOnlyList<PosStickyChoice> Toggle(IReadOnlyList<PosStickyChoice> list, PosStickyChoice c)
    {
        // Removal goes by key, so "LARGE" unpins a chip labelled "Large".
        if (list.Any(x => x.Key == c.Key)) return [.. list.Where(x => x.Key != c.Key)];
        var added = list.Append(c).ToList();
        // Only the newest Max survive: with A, B, C pinned, adding D leaves B, C, D.
        return [.. added.Skip(Math.Max(0, added.Count - Max))];
    }

    /// <summary>The phrase for the tray cell — one term per word ("Large · No ice").</summary>
    public static string Label(IReadOnlyList<PosStickyChoice> list) =>
        string.Join(" · ", list.Select(c => c.Label));

    /// <summary>
    /// What the pinned words mean on one item: the item's own variant groups first,
    /// one word per group; failing that, the stock line they pick, but only when
    /// exactly one live line fits. No matching word, nothing happens.
    /// </summary>
    public static PosStickyMatch Match(CdnMenuItem? item, PosSkuItem? sku, IReadOnlyList<PosStickyChoice> sticky)
    {
        // Without a menu item nothing matches, even when a stock line is given.
        if (item is null || sticky.Count == 0) return PosStickyMatch.Nothing;
        var byGroup = new Dictionary<string, string>(StringComparer.Ordinal);
        var matched = new List<string>();
        foreach (var s in sticky)
        {
            foreach (var g in item.VariantGroups)
            {
                // Each group takes at most one word, and the earliest pinned word that fits wins
                // it.
                if (string.IsNullOrEmpty(g.Id) || byGroup.ContainsKey(g.Id) || g.Variants.Count == 0) continue;
                var hit = g.Variants.FirstOrDefault(v => !string.IsNullOrEmpty(v.Id) && Key(v.Name) == s.Key);
                if (hit is not null)
                {
                    byGroup[g.Id] = hit.Id;
                    matched.Add(s.Key);
                    // A word fills one group only, the first in group order.
                    break;
                }
            }
        }
        // Once any group matches, stock lines are not consulted at all.
        if (matched.Count > 0) return new PosStickyMatch.Groups(byGroup, matched);

        var axes = sku?.Axes ?? [];
        var live = PosSkuPick.LiveVariants(sku);
        if (axes.Count == 0 || live.Count == 0) return PosStickyMatch.Nothing;
        var pick = new string?[axes.Count];
        var used = new List<string>();
        foreach (var s in sticky)
        {
            for (var i = 0; i < axes.Count; i++)
            {
                if (pick[i] is not null) continue;
                // Translations count too, so a word pinned in another language still finds its
                // axis value.
                var hit = axes[i].Values.FirstOrDefault(v => !string.IsNullOrEmpty(v.Id) && KeysOf(v).Contains(s.Key));
                if (hit is not null)
                {
                    pick[i] = hit.Id;
                    used.Add(s.Key);
                    break;
                }
            }
        }
        if (used.Count == 0) return PosStickyMatch.Nothing;
        // An axis no word picked accepts any value; a picked axis needs the row's id at the same
        // index, and a row with too few ids fails it.
        var rows = live.Where(v => pick.Select((id, i) => id is null
            || v.OptionValueIds is { } ids && i < ids.Count && ids[i] == id).All(x => x)).ToList();
        // Zero or several fitting rows give nothing rather than a guess: "Large" across two live
        // colours stays unresolved.
        return rows.Count == 1 ? new PosStickyMatch.Sku(rows[0].Id, used) : PosStickyMatch.Nothing;
    }

    /// <summary>The keys one axis value answers to: its own, plus every translation's.</summary>
    private static HashSet<string> KeysOf(PosSkuAxisValue v)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        var own = Key(v.Value);
        if (own.Length > 0) keys.Add(own);
        foreach (var t in v.ValueTranslations?.Values ?? Array.Empty<string>())
        {
            var k = Key(t);
            if (k.Length > 0) keys.Add(k);
        }
        return keys;
    }

    /// <summary>
    /// Whether the item can go straight onto the ticket: no combo slots, no add-ons,
    /// no modifier options, and every group with a real choice already chosen.
    /// </summary>
    public static bool DirectAdd(CdnMenuItem item, IReadOnlyDictionary<string, string> chosen, bool hasComboSlots) =>
        !hasComboSlots
        && item.Addons.Count == 0
        && !item.Modifiers.Any(g => g.Options.Count > 0)
        && item.VariantGroups.All(g => chosen.ContainsKey(g.Id) || g.Variants.Count <= 1);
}
