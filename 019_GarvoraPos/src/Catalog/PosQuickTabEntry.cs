/*
 * Immutable value record that pairs an item id with an optional tile id, compared by value.
 */
using System.Text.Json.Serialization;

namespace Garvora.Pos.Catalog;

public sealed record PosQuickTabEntry(string ItemId, string? TileId = null);
