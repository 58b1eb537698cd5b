namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One order line as the kitchen renders it.
///
/// Distinct from the receipt's order line: the kitchen prints NO prices, and
/// carries fields the customer receipt doesn't (Prep, WeightGrams,
/// ComboSelections, Inputs, Change, Cancelled, NoPrint, UnstableId).
/// </summary>
public sealed record KitchenTicketLine
{
    /// <summary>Stable per-run line id — seeds the QR/barcode sequence number.</summary>
    public required string LineId { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Fractional quantities fit, and a line built without Qty counts as one.
    /// </summary>
    public double Qty { get; init; } = 1.0;
    /// <summary>
    /// Record equality compares these lists by reference, so two lines with equal contents in
    /// different list instances are not equal, while unset lists share one array and compare equal.
    /// </summary>
    public IReadOnlyList<string> Variants { get; init; } = EmptyStrings;
    public IReadOnlyList<string> Addons { get; init; } = EmptyStrings;
    /// <summary>Combo sub-item selections — first line of the combo group only.</summary>
    public IReadOnlyList<string> ComboSelections { get; init; } = EmptyStrings;
    public IReadOnlyList<KitchenInput> Inputs { get; init; } = EmptyInputs;
    /// <summary>Weighed item → "500 g" append.</summary>
    public double? WeightGrams { get; init; }
    public IReadOnlyList<string> Allergens { get; init; } = EmptyStrings;
    public IReadOnlyList<string> Diets { get; init; } = EmptyStrings;
    public IReadOnlyList<string> Options { get; init; } = EmptyStrings;
    public string? Note { get; init; }
    public int? GuestNo { get; init; }
    public int? Course { get; init; }
    public bool Cancelled { get; init; }
    public bool NoPrint { get; init; }
    /// <summary>Imported line: id must NOT enter the QR/barcode seq.</summary>
    public bool UnstableId { get; init; }
    /// <summary>Kitchen printed before + item changed after → "CHANGE: …".</summary>
    public string? Change { get; init; }
    public bool Prep { get; init; }
    /// <summary>Menu-level allergen codes (e.g. ["pn","gl"]) → guest-allergen render.</summary>
    public IReadOnlyList<string> AllergenCodes { get; init; } = EmptyStrings;
    /// <summary>Menu category id — for printer routing.</summary>
    public string? CategoryId { get; init; }

    /// <summary>
    /// Shared empty arrays keep every list non-null when the initializer omits it, without
    /// allocating per line.
    /// </summary>
    private static readonly string[] EmptyStrings = [];
    private static readonly KitchenInput[] EmptyInputs = [];
}
