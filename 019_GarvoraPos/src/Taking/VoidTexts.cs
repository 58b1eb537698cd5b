/*
 * Builds the labels of the dialog for voiding a line already sent to the kitchen from a PosText
 * table, in one static call.
 */
namespace Garvora.Pos.Taking;

/// <summary>Étiquettes de la boîte d'annulation, traduites en amont depuis <see cref="PosText"/>.</summary>
public sealed record VoidTexts(
    string Title,
    string ReasonLabel,
    string WasteOption,
    string WasteHint,
    string ReturnOption,
    string ReturnHint,
    string Confirm) {
    public static VoidTexts From(PosText text = null) {
        // A null argument falls back to the English table PosText.En.
        PosText t = text ?? PosText.En;
        // Each label is read by its key, with an English text passed alongside it.
        return new VoidTexts(
            t["VoidTitle", "Void an item already sent to the kitchen"],
            t["VoidReasonLabel", "Reason"],
            t["VoidWasteOption", "Write off as waste"],
            t["VoidWasteHint", "The dish was cooked: its products are deducted from stock as waste."],
            t["VoidReturnOption", "Do not write off"],
            t["VoidReturnHint", "Nothing was cooked yet, or the dish went to another guest."],
            t["VoidConfirm", "Confirm"]);
    }
}
