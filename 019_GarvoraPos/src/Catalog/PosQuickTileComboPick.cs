namespace Garvora.Pos.Catalog;

/// <summary>One saved combo pick of a quick tile: the slot and the item chosen for it.</summary>
public sealed record PosQuickTileComboPick(string SlotId, string ItemId);
