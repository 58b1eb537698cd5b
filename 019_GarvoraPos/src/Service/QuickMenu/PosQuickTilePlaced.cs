using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.QuickMenu;

/// Outcome of the web-side "place"/"replace" actions: a tile onto the current
/// tab's lowest empty cell (append) or over an occupied one (replace, that
/// tile orphaned).
public sealed record PosQuickTilePlaced(
    bool Ok,
    IReadOnlyList<IReadOnlyList<string?>> Tabs,
    IReadOnlyDictionary<string, PosQuickTile> Tiles,
    string? TileId = null,
    /// True when the placement dropped a previously occupied cell (replace) —
    /// that tile is now orphaned.
    bool Replaced = false,
    /// Why nothing was placed when `Ok` is false; `Saved` when placed.
    PosQuickTileSaveResult Reason = PosQuickTileSaveResult.Saved);

/// Why a tile was not placed (`Full`: the tab has no free cell; `Limit`: the menu holds its maximum of tiles).
public enum PosQuickTileSaveResult { Saved, Full, Limit }

/// Why the ticket line can't become a tile: `Empty` when there is no live line, `Weight` for a weighed line.
public enum PosQuickTileLineBlock { None, Empty, Weight }
