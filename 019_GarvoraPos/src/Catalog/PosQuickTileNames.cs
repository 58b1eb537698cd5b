/*
 * Bundles a locale and menu names with an optional item-name lookup function.
 */
using Garvora.Core.Models;

namespace Garvora.Pos.Catalog;

public sealed record PosQuickTileNames(
    string Locale,
    MenuNames Names,
    Func<string, string>? ItemName = null);
