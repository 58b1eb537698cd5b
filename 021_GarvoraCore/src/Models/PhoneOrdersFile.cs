/*
 * Defines the JSON shapes for a per-phone order summary and for a single order line item, with
 * every wire name fixed by JsonPropertyName attributes so that renaming a C# property leaves the
 * JSON unchanged. PhoneOrdersFile nests one PhoneOrdersSummary, while OrderItem stands on its own.
 * All timestamps are plain strings and are not parsed here. Optional data uses nullable types, so
 * a value missing from the input stays null instead of turning into a default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Garvora.Core.Json;
namespace Garvora.Core.Models;

// Per-phone record: the phone number, when it was last updated and the computed
// order summary.
public sealed record PhoneOrdersFile : WireModel
{
    [JsonPropertyName("phone")]
    public string Phone { get; set; }

    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; }

    [JsonPropertyName("summary")]
    public PhoneOrdersSummary Summary { get; set; } = new();
}

public sealed record PhoneOrdersSummary : WireModel
{
    [JsonPropertyName("totalOrders")]
    public int TotalOrders { get; set; }

    [JsonPropertyName("completedCount")]
    public int CompletedCount { get; set; }

    [JsonPropertyName("cancelledCount")]
    public int CancelledCount { get; set; }

    [JsonPropertyName("totalSpent")]
    public double TotalSpent { get; set; }

    [JsonPropertyName("lifetimeSpent")]
    public double LifetimeSpent { get; set; }

    /// <summary>
    /// Unlike the counters, which default to 0, these timestamps are nullable and stay null when
    /// absent.
    /// </summary>
    [JsonPropertyName("firstOrderAt")]
    public string? FirstOrderAt { get; set; }

    [JsonPropertyName("lastOrderAt")]
    public string? LastOrderAt { get; set; }
}

// One line item of an order.
public sealed record OrderItem : WireModel
{
    [JsonPropertyName("lineId")]
    public required string LineId { get; set; }

    [JsonPropertyName("itemId")]
    public required string ItemId { get; set; }

    [JsonPropertyName("itemName")]
    public string? ItemName { get; set; }

    /// <summary>
    /// An absent quantity means one unit. The double type also admits fractional amounts such as
    /// 0.25.
    /// </summary>
    [JsonPropertyName("quantity")]
    public double Quantity { get; set; } = 1.0;

    /// <summary>
    /// Nullable flags like this one, Locked, Completed, Held and PrepAhead keep "not given" (null)
    /// distinct from an explicit false.
    /// </summary>
    [JsonPropertyName("soldByWeight")]
    public bool? SoldByWeight { get; set; }

    [JsonPropertyName("variantId")]
    public string? VariantId { get; set; }

    [JsonPropertyName("variants")]
    public Dictionary<string, string>? Variants { get; set; }

    [JsonPropertyName("addons")]
    public List<string>? Addons { get; set; }

    [JsonPropertyName("modifiers")]
    public Dictionary<string, List<string>>? Modifiers { get; set; }

    [JsonPropertyName("itemPrice")]
    public double ItemPrice { get; set; }

    [JsonPropertyName("variantPrices")]
    public Dictionary<string, double>? VariantPrices { get; set; }

    [JsonPropertyName("addonPrices")]
    public Dictionary<string, double>? AddonPrices { get; set; }

    [JsonPropertyName("modifierPrices")]
    public Dictionary<string, double>? ModifierPrices { get; set; }

    [JsonPropertyName("modifierPrefixes")]
    public Dictionary<string, string>? ModifierPrefixes { get; set; }

    /// <summary>
    /// This value is stored as given. Nothing in this record derives it from ItemPrice, Quantity or
    /// the price maps.
    /// </summary>
    [JsonPropertyName("totalPrice")]
    public double TotalPrice { get; set; }

    [JsonPropertyName("workflowStatus")]
    public string? WorkflowStatus { get; set; }

    [JsonPropertyName("locked")]
    public bool? Locked { get; set; }

    [JsonPropertyName("completed")]
    public bool? Completed { get; set; }

    [JsonPropertyName("inputValues")]
    public List<OrderInputValue>? InputValues { get; set; }

    [JsonPropertyName("comboSelections")]
    public List<OrderComboSelection>? ComboSelections { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    /// <summary>The service provider (master, trainer …) a service line is booked with.</summary>
    [JsonPropertyName("providerSub")]
    public string? ProviderSub { get; set; }

    [JsonPropertyName("readyAt")]
    public string? ReadyAt { get; set; }

    /// <summary>
    /// Course and GuestNo stay null when absent rather than becoming 0.
    /// </summary>
    [JsonPropertyName("course")]
    public int? Course { get; set; }

    [JsonPropertyName("held")]
    public bool? Held { get; set; }

    [JsonPropertyName("firedAt")]
    public string? FiredAt { get; set; }

    [JsonPropertyName("heldAt")]
    public string? HeldAt { get; set; }

    [JsonPropertyName("prepAhead")]
    public bool? PrepAhead { get; set; }

    [JsonPropertyName("addedAt")]
    public string? AddedAt { get; set; }

    [JsonPropertyName("guestNo")]
    public int? GuestNo { get; set; }

    [JsonPropertyName("parentLineId")]
    public string? ParentLineId { get; set; }
}
