/*
 * Stores the variant, addon and modifier picks for a menu item, builds its default picks and
 * checks modifier counts against limits.
 */
using Garvora.Orders.Hall;

namespace Garvora.Orders.Taking;

public sealed record ItemChoice(
    IReadOnlyDictionary<string, CdnVariant> Variants,
    IReadOnlyList<CdnAddon> Addons,
    IReadOnlyDictionary<string, IReadOnlyList<CdnModifierOption>> Modifiers)
{
    /// <summary>
    /// Non-empty variant groups get their first default variant, else their first variant; addons
    /// start empty; modifiers get default options.
    /// </summary>
    public static ItemChoice Defaults(CdnMenuItem item) => new(
        Variants: item.VariantGroups
            .Where(g => g.Variants.Count > 0)
            .ToDictionary(g => g.Id, g => g.Variants.FirstOrDefault(v => v.IsDefault) ?? g.Variants[0]),
        Addons:
        [
        ],
        Modifiers: item.Modifiers
            .ToDictionary(m => m.Id, m => (IReadOnlyList<CdnModifierOption>)m.Options.Where(o => o.IsDefault).ToList()));

    public static bool NeedsDialog(CdnMenuItem item) =>
        item.VariantGroups.Any(g => g.Variants.Count > 1) || item.Addons.Count > 0 || item.Modifiers.Any(m => m.Options.Count > 0);

    public bool Satisfies(CdnMenuItem item) => item.Modifiers.All(m =>
    {
        int count = Modifiers.GetValueOrDefault(m.Id)?.Count ?? 0;
        // Required lifts the minimum to 1, e.g. MinSelections 0 gives 1.
        int min = (int)Math.Max(m.MinSelections ?? 0, m.Required == true ? 1 : 0);
        // Null or non-positive MaxSelections means no upper limit.
        int max = m.MaxSelections is > 0 ? (int)m.MaxSelections.Value : int.MaxValue;
        return count >= min && count <= max;
    });
}
