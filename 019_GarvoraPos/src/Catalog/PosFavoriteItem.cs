/*
 * Wraps a menu item as a favorite. It is available unless stoplisted or hidden, and it uses
 * quick-tile helpers for title and subtitle when a tile is attached.
 */
using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// Избранная позиция меню, при наличии — с плиткой быстрого доступа.
public sealed record PosFavoriteItem(
    CdnMenuItem Item,
    string? TileId = null,
    PosQuickTile? Tile = null,
    PosQuickTileNames? Names = null)
{
    public bool Available => !Item.Stoplist && Item.Status != "hidden";

    public string Title => Tile is null ? Item.Name : PosQuickTiles.Title(Tile, Item.Name, Names);

    public string Subtitle => Tile is null ? "" : PosQuickTiles.Subtitle(Tile, Item, Names);

    /// <summary>
    /// The key is the tile id with a "qt-" prefix when a tile id is set, otherwise the item id.
    /// </summary>
    public string Key => TileId is null ? Item.Id : "qt-" + TileId;
}
