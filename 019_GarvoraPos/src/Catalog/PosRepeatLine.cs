/*
 * Decides whether a ticket line can be repeated and builds the repeated copy. State picks a
 * candidate among live lines, meaning lines that are not cancelled, rejected or companions. It
 * returns either that line or a block reason. BlockText turns the reason into text, and Clone
 * produces the new line from the candidate. Mergeable tests whether a line carries no
 * customizations at all.
 */
using Garvora.Orders.Taking;

namespace Garvora.Pos.Catalog;

/// Повтор позиции из кассы: строка для повтора либо причина блокировки.
public sealed record PosRepeatState(
    TicketLine? Line,
    PosRepeatBlock? Blocked)
{
    public static PosRepeatState Repeat(TicketLine l) => new(l, null);
    public static PosRepeatState Block(PosRepeatBlock b) => new(null, b);
}

public static class PosRepeatLine
{
    static readonly HashSet<string> Dead = new(["cancelled", "rejected"], StringComparer.Ordinal);

    /// <summary>
    /// Statuses are compared ordinally, so a differently cased "Cancelled" counts as live.
    /// </summary>
    static bool Live(TicketLine l) => !Dead.Contains(l.WorkflowStatus) && !l.IsCompanion;

    /// Кандидат повторения: если [preferLineId] жив (выбранная позиция) — он, иначе
    /// последняя живая.
    public static PosRepeatState State(IReadOnlyList<TicketLine> lines, string? preferLineId = null)
    {
        // A preferred id that is missing, dead or a companion falls back to the last live line
        // rather than blocking.
        var l = (preferLineId == null ? null : lines.FirstOrDefault(it => it.LineId == preferLineId && Live(it)))
            ?? lines.LastOrDefault(Live);
        // Checks run in this order, so a weighed line that also has a marking code reports Weight,
        // not Mark.
        if (l is null) return PosRepeatState.Block(PosRepeatBlock.Empty);
        if (l.SoldByWeight) return PosRepeatState.Block(PosRepeatBlock.Weight);
        if (!string.IsNullOrWhiteSpace(l.MarkingCode)) return PosRepeatState.Block(PosRepeatBlock.Mark);
        if (!string.IsNullOrWhiteSpace(l.VariantId)) return PosRepeatState.Block(PosRepeatBlock.Variant);
        return PosRepeatState.Repeat(l);
    }

    /// Новая позиция по образцу: копия с новым id, количеством 1 и сброшенным
    /// кухонным статусом.
    public static TicketLine Clone(TicketLine line, string newLineId, bool held)
        => line with
        {
            LineId = newLineId,
            Quantity = 1,
            WorkflowStatus = "new",
            KitchenLocked = false,
            FiredAt = null,
            AddedAt = null,
            Held = held,
        };

    /// Строка без вариантов, добавок, модификаторов, комбо, заметки и вводимых значений.
    public static bool Mergeable(TicketLine l)
        => l.Variants.Count == 0
            && l.Addons.Count == 0
            && l.Modifiers.Count == 0
            && l.ComboSelections.Count == 0
            && string.IsNullOrWhiteSpace(l.Note)
            && l.InputValues.Count == 0;

    /// <summary>
    /// Any reason other than the four listed values maps to the not-found text.
    /// </summary>
    public static string BlockText(PosTemplateCommandTexts st, PosRepeatBlock reason) => reason switch
    {
        PosRepeatBlock.Empty => st.RepeatEmpty,
        PosRepeatBlock.Weight => st.RepeatWeight,
        PosRepeatBlock.Mark => st.RepeatMark,
        PosRepeatBlock.Variant => st.RepeatVariant,
        _ => st.RepeatNotFound,
    };
}
