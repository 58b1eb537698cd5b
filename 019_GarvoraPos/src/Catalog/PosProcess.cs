/*
 * Declares the catalog process enums for command refusals, quick tiles, repeat blocks, service
 * mode, shared-order handling, SKU taps and stock levels. Each one defaults to its first member.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Models;

namespace Garvora.Pos.Catalog;

/// <summary>
/// None is member zero, so a default-initialized PosCommandWhyKind means no refusal reason.
/// </summary>
public enum PosCommandWhyKind
{
    None,
    ShiftClosed,
    Offline,
    NoLines,
    Busy,
    SavedOrder,
    Delivery,
    NothingDue,
    NoProviders,
}

public enum PosQSource { Model, Class, Unverified }

public enum PosQuickTileAction { Add, Options, Combo, Refuse }

public enum PosQuickTileDrift { Variant, Addon, Modifier, Combo, Sku }

public enum PosRepeatBlock { Empty, Weight, Mark, Variant, NotFound }

public enum PosServiceMode { Table, Counter }

public enum PosServiceModeSource { Variant, Location, Vertical, Workspace }

public enum PosSharedAfterSave { Stay, Hall }

public enum PosSharedForeignTable { Allow, Pin, Deny }

public enum PosSkuTapMode { None, Single, Picker }

public enum PosStockLevel { Ok, Low, Out }
