namespace Garvora.Pos.Taking;

/// <summary>
/// Данные диалога «снять позицию из чека». Текст диалога — не в коде: через <paramref name="text"/> его отдаёт
/// модуль полного языка.
/// </summary>
public sealed record VoidTexts(
    string Title, string ReasonLabel,
    string WasteOption, string WasteHint,
    string ReturnOption, string ReturnHint, string Confirm)
{
    /// <summary>
    /// Builds the void-dialog texts; each key comes from the supplied text source, with the English
    /// string as the fallback when that source has no entry.
    /// </summary>
    public static VoidTexts From(PosText? text = null)
    {
        // With no text source given, the built-in English texts are used.
        PosText t = text ?? PosText.En;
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
