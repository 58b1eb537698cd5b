/*
 * Holds one parsed voice command as an immutable record whose Action string decides how the rest
 * is read, with most other properties nullable and left null when they don't apply. Three static
 * string sets group action names, and IsNonDestructive tests Action against the first of them.
 * NeedsCandidatePick and NeedsLocationPick report whether a non-empty choice list came back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Garvora.Voice;

/// <summary>
/// Normalized structured output from the voice command parser.
/// </summary>
public sealed record VoiceCommand
{
    /// <summary>
    /// The ordinal comparer makes lookups case-sensitive and culture-independent, so "Open_Item"
    /// would not match "open_item" here.
    /// </summary>
    public static readonly IReadOnlySet<string> NonDestructiveActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "open_item","open_item_options","open_item_tags","open_orders","open_order",
        "open_location_settings","open_page","request_support",
        "find_duplicates","fix_grouping","suggest_grouping","suggest_data_improvements",
        "cash_register_status","shift_report","fiscal_x_report","open_drawer","order_add_item",
    };

    /// <summary>
    /// No entry here also appears in NonDestructiveActions, so IsNonDestructive returns false for
    /// each of these actions.
    /// </summary>
    public static readonly IReadOnlySet<string> InfoActions = new HashSet<string>(StringComparer.Ordinal)
    {
        "explain","unknown","feature_not_available","error","clarify","empty_input",
    };

    /// <summary>
    /// None of these three names is in NonDestructiveActions either, so IsNonDestructive is false
    /// for them, as for any Action outside that set.
    /// </summary>
    public static readonly IReadOnlySet<string> DestructiveIntents = new HashSet<string>(StringComparer.Ordinal)
    {
        "remove_item","mark_paid","delivered",
    };

    /// <summary>
    /// Required, so an object initializer must set it; every classification in this record compares
    /// this exact string against a set entry.
    /// </summary>
    public required string Action { get; init; }
    public string? Confirmation { get; init; }
    public string? Error { get; init; }
    public string? Answer { get; init; }
    public string? FeatureName { get; init; }

    // MenuItem fields
    public string? ItemId { get; init; }
    public string? ItemName { get; init; }
    public string? CategoryName { get; init; }
    public string? CategoryId { get; init; }
    /// <summary>
    /// Nullable, so null means no price was given, which stays distinct from a price of 0.
    /// </summary>
    public double? NewPrice { get; init; }
    public string? NewStatus { get; init; }
    public string? Description { get; init; }
    public string? Tab { get; init; }
    public string? NewItemName { get; init; }
    public string? NewCategoryName { get; init; }
    public string? TargetCategoryId { get; init; }
    public string? TargetCategoryName { get; init; }
    public string? OrderNumber { get; init; }
    public OrderStatusUpdate? OrderStatusUpdate { get; init; }
    public int? Quantity { get; init; }
    /// <summary>
    /// A null list and an empty list both give false from NeedsCandidatePick.
    /// </summary>
    public List<CandidateItem>? Candidates { get; init; }

    // Location
    public List<LocationCandidate>? LocationCandidates { get; init; }
    public string? LocationId { get; init; }
    public string? LocationName { get; init; }
    public double? ServiceFeeValue { get; init; }
    public string? ServiceFeeType { get; init; }
    public bool? ServiceFeeEnabled { get; init; }
    public string? SettingsTab { get; init; }

    // LocationSettings
    public Dictionary<string, WorkingHoursDay>? WorkingHours { get; init; }
    public string? Phone { get; init; }
    public string? Email { get; init; }
    public string? Address { get; init; }
    public SocialMediaUpdate? SocialMedia { get; init; }
    public LocationGeneralUpdate? LocationGeneral { get; init; }
    public TrackingCodeUpdate? TrackingCode { get; init; }
    public List<string>? Languages { get; init; }
    public string? TargetLanguage { get; init; }

    // feature_not_available
    public string? Page { get; init; }
    public string? Intent { get; init; }
    public string? Target { get; init; }

    // Privacy policy
    public string? Value { get; init; }
    public bool? Confirm { get; init; }

    // Reservation exception add / remove
    public string? ExceptionAction { get; init; }
    public string? ExceptionDate { get; init; }
    public bool? ExceptionIsClosed { get; init; }
    public string? ExceptionTimeFrom { get; init; }
    public string? ExceptionTimeTo { get; init; }

    // Restaurant custom device codes
    public string? DeviceCodeName { get; init; }
    public string? DeviceCodeTargetPage { get; init; }

    // ── preview + receipt ──
    public VoiceFieldPreview? Preview { get; init; }
    public VoiceMutationReceipt? MutationReceipt { get; init; }
    /// <summary>The server's multi-change plan or its result; null when the turn made none.</summary>
    public MultiChangeView? MultiChange { get; init; }

    // ── account lifecycle ──
    public string? AccountStatus { get; init; }

    // ── input forms: what the model asks the page to ask of the user ──
    public JsonElement? InputRequest { get; init; }
    /// <summary>
    /// These keep raw JSON values whose shape isn't fixed by this record; a null value means
    /// nothing was set.
    /// </summary>
    public JsonElement? InputIssues { get; init; }
    public JsonElement? InputKeep { get; init; }

    /// <summary>
    /// Whether this action is non-destructive — safe to auto-run without
    /// a user confirmation tap.
    /// </summary>
    public bool IsNonDestructive => NonDestructiveActions.Contains(Action);

    /// <summary>
    /// The property pattern is false for null and for an empty list, so no separate null check is
    /// needed; one candidate gives true.
    /// </summary>
    public bool NeedsCandidatePick => Candidates is { Count: > 0 };

    /// <summary>
    /// This checks its own list, so it can be true at the same time as NeedsCandidatePick.
    /// </summary>
    public bool NeedsLocationPick => LocationCandidates is { Count: > 0 };
}
