using System.Collections.Generic;
using System.Linq;

namespace Garvora.Pos.Taking;

public sealed partial record PosSaleTexts
{
    /// <summary>Discount sheet: title, reason picker and action labels.</summary>
    public string Discount { get; init; } = "Discount";
    /// <summary>
    /// These initializers are the English text. En sets nothing over them, and a locale entry that
    /// omits a property keeps the default, so editing a default here also changes every locale that
    /// leaves that property out.
    /// </summary>
    public string DiscountTitle { get; init; } = "Apply discount";
    public string DiscountReason { get; init; } = "Reason";
    public string ApplyLabel { get; init; } = "Apply";
    /// <summary>
    /// ReasonLabel maps each reason code to one of these five. A code with no case there is shown
    /// as the raw code string in every locale.
    /// </summary>
    public string ReasonGuestUnhappy { get; init; } = "Guest unhappy";
    public string ReasonComplimentary { get; init; } = "Venue comp";
    public string ReasonStaffDiscount { get; init; } = "Staff discount";
    public string ReasonPromo { get; init; } = "Promo";
    public string ReasonCashierError { get; init; } = "Cashier error";
    public string Cancel { get; init; } = "Cancel";

    // ---- Per-item quantity + check discount ------------------
    /// <summary>Icon chip while armed (×N) + its accessible description.</summary>
    public string Qty { get; init; } = "Quantity ×N";
    /// <summary>
    /// Translations keep the {n} token exactly as written; nothing in this type replaces it.
    /// </summary>
    public string QtyArmed { get; init; } = "×{n} for the next item";
    public string QtyArmedHint { get; init; } = "Tap again to cancel";
    public string QtyTitle { get; init; } = "Quantity for the next item";
    public string QtyBody { get; init; } =
        "The next tile, search result or favourite is added in this quantity. Scanned items stay one per scan.";
    public string QtyCustom { get; init; } = "Other quantity (2–99)";
    /// <summary>
    /// The 2–99 range here and in QtyCustom is only text; nothing in this type enforces it, so both
    /// strings must be kept in step with the check that uses them.
    /// </summary>
    public string QtyInvalid { get; init; } = "Enter a whole number from 2 to 99";
    public string QtyApply { get; init; } = "Set";

    /// <summary>Header chip / panel while a check discount is applied.</summary>
    public string RemoveDiscount { get; init; } = "Remove discount";

    /// <summary>{value} is the formatted saving, e.g. "15 %".</summary>
    public string DiscountLine { get; init; } = "Discount {value}";
    /// <summary>
    /// Takes the same {value} token as DiscountLine, so translations must keep it.
    /// </summary>
    public string DiscountOrderLine { get; init; } = "Order discount {value}";
    /// <summary>{max} is the applier's role limit, e.g. "3".</summary>
    public string DiscountOverLimit { get; init; } =
        "Above your role limit ({max}%) — a manager PIN will be asked";

    /// <summary>Kind toggle labels — the staged value keeps its kind.</summary>
    public string DiscountPercent { get; init; } = "Percent";
    public string DiscountAmount { get; init; } = "Amount";

    /// <summary>Per-line qty sheet: {name} is the item's name.</summary>
    public string LineQtyTitle { get; init; } = "Quantity: {name}";
    /// <summary>
    /// The range here is 1–999, not the 2–99 of the next-item prompt. The two messages are
    /// separate, and each locale states its own range.
    /// </summary>
    public string LineQtyInvalid { get; init; } = "Enter a whole number from 1 to 999";

    /// <summary>Shared "Done" label (clamp dialogs, line-qty sheet).</summary>
    public string Done { get; init; } = "Done";

    public string DiscountNoLines { get; init; } = "Add items to the ticket first";

    /// <summary>Human label for a reason code (codes from PosCheckDiscount.ReasonCodes).
    /// Unknown codes fall back to the code itself.</summary>
    public string ReasonLabel(string key) => key switch
    {
        "reasonGuestUnhappy"  => ReasonGuestUnhappy,
        "reasonComplimentary" => ReasonComplimentary,
        "reasonStaffDiscount" => ReasonStaffDiscount,
        "reasonPromo"         => ReasonPromo,
        "reasonCashierError"  => ReasonCashierError,
        _                     => key,
    };

    /// <summary>The localized reason dictionary the VM receives: each reason code
    /// mapped to its readable label.</summary>
    public IReadOnlyDictionary<string, string> ReasonLabels =>
        PosCheckDiscount.ReasonCodes.ToDictionary(kv => kv.Key, kv => ReasonLabel(kv.Key));
}
