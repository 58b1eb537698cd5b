using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Garvora.Core.Json;

namespace Garvora.Orders.Hall;

// A static snapshot of a venue's hall: the tables, rooms, walls, doors and fixtures
// placed on its floor plan.
//
// Element vocabulary:
//   table / bed / room  → bindable elements
//   bed                 → may belong to a room type
//   wall / door / window / bar / wc / kitchen / entrance / stairs / elevator / plant / text
//                       → static decoration
// Coordinates are metres in the hall's plan space (origin top-left); Rotation degrees.

/// <summary>Element kinds the floor plan understands. A kind outside this set is read as a
/// table (see <see cref="FloorElement.KindOrTable"/>).</summary>
public static class FloorElementKind
{
    /// <summary>
    /// These strings are the wire values, matched exactly and case-sensitively by the Known and
    /// Bindable sets, so a kind spelled "Table" or "TABLE" is not recognised and reads as a table
    /// through KindOrTable.
    /// </summary>
    public const string Table = "table";
    /// <summary>
    /// A room is bindable like a table, so IsBindable is true for it. Adding a new bindable kind
    /// means adding it to both Bindable and Known, because KindOrTable turns any kind missing from
    /// Known into a table before Bindable is checked.
    /// </summary>
    public const string Room = "room";
    /// <summary>
    /// A bed is bindable and is the only kind that carries a RoomTypeId. That field is kept on
    /// other kinds too, but nothing here reads it for them.
    /// </summary>
    public const string Bed = "bed";
    /// <summary>
    /// Wall through Text are decoration only: they are in Known but not in Bindable, so IsBindable
    /// is false for them and they keep their own kind.
    /// </summary>
    public const string Wall = "wall";
    public const string Door = "door";
    public const string Window = "window";
    public const string Bar = "bar";
    public const string Wc = "wc";
    public const string Kitchen = "kitchen";
    public const string Entrance = "entrance";
    public const string Stairs = "stairs";
    public const string Elevator = "elevator";
    public const string Plant = "plant";
    /// <summary>
    /// A kind removed from this list is no longer in Known, so stored elements of that kind will be
    /// read back as tables and become bindable.
    /// </summary>
    public const string Text = "text";

    /// <summary>Kinds that are bindable (table / room / bed).</summary>
    public static readonly IReadOnlySet<string> Bindable =
        new HashSet<string> { Table, Room, Bed };

    /// <summary>Every kind the floor plan knows.</summary>
    public static readonly IReadOnlySet<string> Known =
        new HashSet<string>
        {
            Table, Room, Bed, Wall, Door, Window, Bar, Wc, Kitchen,
            Entrance, Stairs, Elevator, Plant, Text
        };
}

/// <summary>One placed element: a table/room/bed to bind, or static decoration. Units are
/// metres in the hall's plan space (origin top-left).</summary>
public sealed record FloorElement : WireModel
{
    /// <summary>The element's identifier within the hall's plan.</summary>
    public string Id { get; set; } = "";

    /// <summary>The element's kind (see <see cref="FloorElementKind"/>).</summary>
    public string? Kind { get; set; }

    /// <summary>Left edge of the element's footprint, in plan metres (before rotation).</summary>
    public double X { get; set; }

    /// <summary>Top edge of the element's footprint, in plan metres (before rotation).</summary>
    public double Y { get; set; }

    /// <summary>Footprint width in metres (before rotation). Defaults to a 2 m square.</summary>
    public double W { get; set; } = 2;

    /// <summary>Footprint height in metres (before rotation). Defaults to a 2 m square.</summary>
    public double H { get; set; } = 2;

    /// <summary>Rotation in degrees clockwise (0 = unrotated). Null reads as 0.</summary>
    public double? Rotation { get; set; }

    /// <summary>Table chrome shape, e.g. "round", "rect" or "square".</summary>
    public string? Shape { get; set; }

    /// <summary>Seat capacity.</summary>
    public int? Seats { get; set; }

    /// <summary>Short display number/label, e.g. "1".</summary>
    public string? Label { get; set; }

    /// <summary>Identifier of the matching POS code (e.g. a table code like T1, or a room code
    /// like R1).</summary>
    public string? CodeId { get; set; }

    /// <summary>The room-type id a bed element belongs to.</summary>
    public string? RoomTypeId { get; set; }

    /// <summary>Optional photo URLs.</summary>
    public List<string>? Photos { get; set; }

    /// <summary>The element's kind, where an absent or unknown kind reads as a table.</summary>
    public string KindOrTable => Kind is { } k && FloorElementKind.Known.Contains(k) ? k : FloorElementKind.Table;

    /// <summary>True for bindable kinds (table / bed / room).</summary>
    public bool IsBindable => FloorElementKind.Bindable.Contains(KindOrTable);
}

/// <summary>A floor plan for a single hall: its footprint size and the elements placed on it.</summary>
public sealed record HallPlan : WireModel
{
    /// <summary>The hall id.</summary>
    public string Id { get; set; } = "";

    /// <summary>Display name, e.g. "Zaal" or "Terras".</summary>
    public string Name { get; set; } = "";

    /// <summary>Plan-space width of the hall, in metres. Defaults to a 24 m × 14 m footprint.</summary>
    public double Width { get; set; } = 24;

    /// <summary>Plan-space height of the hall, in metres. Defaults to a 24 m × 14 m footprint.</summary>
    public double Height { get; set; } = 14;

    /// <summary>The elements placed on this hall's floor plan. Defaults to empty.</summary>
    public List<FloorElement> Elements { get; set; } = new();
}

/// <summary>One location's floor plan: its halls.</summary>
public sealed record LocationFloorPlan : WireModel
{
    /// <summary>The location's halls, each with its floor plan. Defaults to empty.</summary>
    public List<HallPlan> Halls { get; set; } = new();
}

/// <summary>The top-level floor-plan file: a version and one <see cref="LocationFloorPlan"/> per
/// location id.</summary>
public sealed record FloorPlanFile : WireModel
{
    /// <summary>The schema version, currently 1.</summary>
    public int Version { get; set; } = 1;

    /// <summary>When this floor-plan file was last updated. Null when never set.</summary>
    public string? UpdatedAt { get; set; }

    /// <summary>One floor plan per location id. Defaults to empty.</summary>
    public Dictionary<string, LocationFloorPlan> Locations { get; set; } = new();
}
