/*
 * Immutable result record carrying an add flag, the resolved variants, addons, modifiers and combo
 * selections, a variant id, a quantity and drift entries.
 */
namespace Garvora.Pos.Catalog;

public sealed record PosQuickTileResolved(
    bool Add,
    IReadOnlyDictionary<string, string> Variants,
    IReadOnlyList<string> Addons,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers,
    IReadOnlyDictionary<string, string> Combo,
    bool HasCombo,
    string? VariantId,
    int Quantity,
    IReadOnlyList<PosQuickTileDrift> Drift);
