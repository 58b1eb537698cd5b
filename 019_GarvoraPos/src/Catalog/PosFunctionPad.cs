/*
 * Describes a function pad: a record holding a slot, grid size, button size and optional per-id
 * key looks. Its value equality compares the key dictionary by content rather than by reference.
 * Derived properties turn the stored values into grid capacity, a slot to render into and a size
 * flag.
 */
namespace Garvora.Pos.Catalog;

/// <summary>
/// Function pad: vast raster van sleutels per id. Keys leveren
/// uiterlijk + actie; id's en rasterformaat vast.
/// </summary>
public sealed record PosFunctionPad(
    string Slot,
    int Cols,
    int Rows,
    string ButtonSize,
    IReadOnlyDictionary<string, PosPadKeyLook>? Keys = null)
{
    public const int KeyLabelMax = 16;
    public const int KeysMax = 18;

    public const string AboveTicketDock = "aboveTicketDock";
    public const string AboveCatalog = "aboveCatalog";
    public const string BelowCategories = "belowCategories";

    public static IReadOnlyList<string> Slots { get; } =
        ["aboveTicketDock", "aboveCatalog", "belowCategories"];

    public static PosFunctionPad Default { get; } = new("aboveTicketDock", 3, 2, "lg");

    public PosPadKeyLook? KeyLook(string id) =>
        Keys is not null && Keys.TryGetValue(id, out var look) ? look : null;

    /// <summary>
    /// Equality treats a null Keys as empty, so null and an empty dictionary compare equal. With
    /// equal counts, every key of this pad must also exist in other with an equal look.
    /// </summary>
    public bool Equals(PosFunctionPad? other) =>
        other is not null
        && Slot == other.Slot
        && Cols == other.Cols
        && Rows == other.Rows
        && ButtonSize == other.ButtonSize
        && (Keys?.Count ?? 0) == (other.Keys?.Count ?? 0)
        && (Keys is null
            || Keys.All(kv => other.Keys!.TryGetValue(kv.Key, out var look) && look == kv.Value));

    /// <summary>
    /// Only the key count goes into the hash, so pads that are equal by content always hash alike.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Slot, Cols, Rows, ButtonSize, Keys?.Count ?? 0);

    public int Capacity => Cols * Rows;
    /// <summary>
    /// A slot not in Slots falls back to aboveTicketDock.
    /// </summary>
    public string RenderSlot => Slots.Contains(Slot) ? Slot : AboveTicketDock;
    /// <summary>
    /// Any size other than "md" counts as large, including the "lg" of Default.
    /// </summary>
    public bool Large => ButtonSize != "md";
}
