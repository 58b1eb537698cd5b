using System.Collections.Generic;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// A single kitchen dish line: canonical Garvora order data plus the identity
/// the API uses to update or affect the line.
/// </summary>
public sealed record KitchenCanonItem
{
    /// <summary>Immutable database id (<c>line.id</c>); empty when the
    /// order came from a save snapshot, whose identity is an array index.</summary>
    public string? LineId { get; init; }

    /// <summary>Display name of the dish.</summary>
    public string ItemName { get; init; } = "";

    /// <summary>Quantity of this line (0 when cancelled).</summary>
    public double Quantity { get; init; }

    /// <summary>Workflow status (ordered, preparing, ready, served, cancelled, ...).</summary>
    public string? WorkflowStatus { get; init; }

    /// <summary>Held from the kitchen — appears on the ticket, does not print.</summary>
    public bool Held { get; init; }

    /// <summary>Prep-ahead line.</summary>
    public bool PrepAhead { get; init; }

    /// <summary>Chosen modifier (sub-option) names, in display order.</summary>
    public IReadOnlyList<string>? OptionNames { get; init; }

    /// <summary>Chosen combo / menu-choice slot contents, in display order.</summary>
    public IReadOnlyList<string>? ComboSelections { get; init; }

    /// <summary>Inline metered-option inputs.</summary>
    public IReadOnlyList<KitchenInput>? InputValues { get; init; }

    /// <summary>Measured grams from an actual scale.</summary>
    public double? WeightGramsActual { get; init; }

    /// <summary>Diet / allergen flags.</summary>
    public IReadOnlyList<string>? Tags { get; init; }

    /// <summary>Per-item allergen codes.</summary>
    public IReadOnlyList<string>? AllergenCodes { get; init; }

    /// <summary>Note for the line.</summary>
    public string? Note { get; init; }

    /// <summary>Guest / seat group label.</summary>
    public int? GuestNo { get; init; }

    /// <summary>Course marker.</summary>
    public int? Course { get; init; }

    /// <summary>Menu category id.</summary>
    public string? CategoryId { get; init; }

    /// <summary>
    /// Parent line id. Sub-options and combo slots arrive as their own lines
    /// carrying this id: it marks the line as an attachment rather than a dish,
    /// and points at the dish it belongs to.
    /// </summary>
    public string? ParentLineId { get; init; }

    /// <summary>True when the line is cancelled / rejected.</summary>
    public bool IsCancelled =>
        WorkflowStatus is "cancelled" or "rejected";
}
