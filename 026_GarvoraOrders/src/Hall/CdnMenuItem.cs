/*
 * Describes one menu item as a wire model, with schedules, price changes, options and combo
 * structure nested as lists of further records. Core values such as Id, Name, Price, SortOrder and
 * the two flags are non-nullable with defaults, while optional details are nullable.
 */
using System.Collections.Generic;

namespace Garvora.Orders.Hall;

public sealed record CdnMenuItem: global::Garvora.Core.Json.WireModel {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// Price and SortOrder are plain doubles, so a missing value reads as 0 rather than null.
    /// </summary>
    public double Price { get; set; }
    public string? Status { get; set; }
    public bool Stoplist { get; set; }
    public bool HasImage { get; set; }
    public double SortOrder { get; set; }
    /// <summary>
    /// Nested list: each inner list is one schedule of days, and an item may carry several
    /// schedules.
    /// </summary>
    public List<List<global::Garvora.Core.Models.ScheduleDay>>? AvailabilitySchedules { get; set; } = new List<List<global::Garvora.Core.Models.ScheduleDay>>();
    /// <summary>
    /// This and the later collections start empty but are typed nullable, so an explicit null can
    /// still replace them and readers must check for it.
    /// </summary>
    public List<global::Garvora.Core.Models.PriceChange>? PriceChanges { get; set; } = new List<global::Garvora.Core.Models.PriceChange>();
    public List<global::Garvora.Orders.Hall.CdnVariantGroup>? VariantGroups { get; set; } = new List<global::Garvora.Orders.Hall.CdnVariantGroup>();
    public List<global::Garvora.Orders.Hall.CdnAddon>? Addons { get; set; } = new List<global::Garvora.Orders.Hall.CdnAddon>();
    public List<global::Garvora.Orders.Hall.CdnModifierGroup>? Modifiers { get; set; } = new List<global::Garvora.Orders.Hall.CdnModifierGroup>();
    public List<string>? Allergens { get; set; } = new List<string>();
    public bool? SoldByWeight { get; set; }
    public string? ItemType { get; set; }
    public string? PosCode { get; set; }
    public double? Calories { get; set; }
    public double? Proteins { get; set; }
    public double? Fats { get; set; }
    public double? Carbs { get; set; }
    public double? CookingTime { get; set; }
    public List<global::Garvora.Orders.Hall.CdnSpec>? Specs { get; set; } = new List<global::Garvora.Orders.Hall.CdnSpec>();
    public List<global::Garvora.Orders.Hall.CdnComboInclude>? ComboIncludes { get; set; } = new List<global::Garvora.Orders.Hall.CdnComboInclude>();
    public List<global::Garvora.Orders.Hall.CdnComboSlot>? ComboSlots { get; set; } = new List<global::Garvora.Orders.Hall.CdnComboSlot>();
    public string? CompanionItemId { get; set; }
}
