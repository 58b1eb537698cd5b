/*
 * Immutable description of a quick tile: an item, its quantity, label and label translations,
 * chosen variants, addons, modifiers and combo picks. Equality is overridden so that the
 * collection members are compared by content rather than by reference. Dictionaries are compared
 * without regard to order, and lists are compared in order.
 */
using System.Text.Json.Serialization;

namespace Garvora.Pos.Catalog;

public sealed record PosQuickTile
{
    public string ItemId { get; init; } = "";

    public string? CategoryId { get; init; }

    public string? Label { get; init; }

    /// <summary>
    /// The empty default, rather than null, lets Equals read Count without a null check, unless an
    /// initializer assigns null.
    /// </summary>
    public IReadOnlyDictionary<string, string> LabelTranslations { get; init; }
        = new Dictionary<string, string>();

    public string? Summary { get; init; }

    public int Quantity { get; init; } = 1;

    public IReadOnlyDictionary<string, string> Variants { get; init; }
        = new Dictionary<string, string>();

    public IReadOnlyList<string> Addons { get; init; } = Array.Empty<string>();

    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();

    public IReadOnlyList<PosQuickTileComboPick> Combo { get; init; } = Array.Empty<PosQuickTileComboPick>();

    public string? VariantId { get; init; }

    public string? CreatedAt { get; init; }

    /// <summary>
    /// Two dictionaries match when their counts agree and every key of this one is found in the
    /// other with an equal value, so insertion order is ignored. Addons, each modifier list and
    /// Combo must match element by element in order, so ["a","b"] differs from ["b","a"].
    /// </summary>
    public bool Equals(PosQuickTile? o)
        => o is not null
            && ItemId == o.ItemId
            && CategoryId == o.CategoryId
            && Label == o.Label
            && Summary == o.Summary
            && Quantity == o.Quantity
            && VariantId == o.VariantId
            && CreatedAt == o.CreatedAt
            && LabelTranslations.Count == o.LabelTranslations.Count
            && LabelTranslations.All(kv => o.LabelTranslations.TryGetValue(kv.Key, out var v) && v == kv.Value)
            && Variants.Count == o.Variants.Count
            && Variants.All(kv => o.Variants.TryGetValue(kv.Key, out var v) && v == kv.Value)
            && Addons.SequenceEqual(o.Addons)
            && Modifiers.Count == o.Modifiers.Count
            && Modifiers.All(kv => o.Modifiers.TryGetValue(kv.Key, out var v) && v.SequenceEqual(kv.Value))
            && Combo.SequenceEqual(o.Combo);

    /// <summary>
    /// Only four scalar fields are hashed, so tiles that are equal under Equals always share a hash
    /// code. Tiles that differ only in their collections will collide.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(ItemId, Quantity, VariantId, Label);
}
