/*
 * Declares the enums for sale-screen view settings: navigation, layout, tiles, tickets, images,
 * scale, sound, and where a value or setting came from. Each is an int enum numbered from zero, so
 * an unset field holds its first member, such as Flat for PosCategoryNavMode or Auto for
 * PosLayoutMode. The Catalog TerminalTippingMode lists Auto, On and Off in the same order as the
 * Card copy, so a cast maps them by position.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync;

namespace Garvora.Pos.Catalog;

public enum PosCategoryNavMode { Flat, Strip, Drilldown }

public enum PosFeedbackSound { Scans, Errors, Off }

public enum PosFormFactor { Phone, Touch, Desktop }

public enum PosImageAspect { Square, R4x3, R3x2, Wide }

public enum PosImageFit { Cover, Contain }

public enum PosLayout { List, Tiles }

public enum PosLayoutMode { Auto, Split, Bottom, Drawer }

public enum PosScreenSizeSource { Passport, Manual, Estimate }

public enum PosSettingsSource { Unknown, Own, Shared, None }

public enum PosStockOnTileMode { Off, Low, All }

public enum PosTicketHeaderDensity { Rows, Sheet, Split }

public enum PosTicketPlacement { Side, Bottom, Drawer }

public enum PosTicketSide { Left, Right }

public enum PosTicketWidth { Narrow, Normal, Wide }

public enum PosTileColorMode { Plain, Category }

public enum PosTileDensity { Comfortable, Compact }

public enum PosTilePlaceholder { Solid, Initials, Emoji }

public enum PosTileRadius { None, Sm, Md, Lg, Xl }

public enum PosTileSize { Sm, Md, Lg }

public enum PosTileStyle { Flat, Raised }

public enum PosTileTextAlign { Left, Center }

public enum PosUiScale { Sm, Md, Lg }

public enum PosValueOrigin { Point, Workspace, Device }

public enum PosWebLayoutKind { Split, Bottom, Drawer }

/// <summary>
/// There are eight members, numbered Local=0 to Pair=7. Inserting a member anywhere before Pair
/// shifts the integer of every member after it.
/// </summary>
public enum PosWorkspaceSource { Local, Device, Role, Default, Legacy, None, Target, Pair }

/// <summary>
/// This type is separate from Garvora.Pos.Card.TerminalTippingMode; values cross between the two
/// only by cast or mapping.
/// </summary>
public enum TerminalTippingMode { Auto, On, Off }
