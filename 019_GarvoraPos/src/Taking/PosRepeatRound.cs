using System.Globalization;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>
/// Re-send the last send round of a bill as a new round, so the same setup can
/// go up again without picking each dish from the menu again.
///
/// Pure: no I/O. This type only reads a list of sent lines and hands back a
/// <see cref="RoundState"/> and, from <see cref="Copy"/>, fresh lines.
/// </summary>
public static class PosRepeatRound
{
    /// <summary>
    /// A line whose <c>WorkflowStatus</c> is <c>cancelled</c> or
    /// <c>rejected</c> takes no part in the repeat.
    /// </summary>
    private static bool IsCancelled(TicketLine l) =>
        l.WorkflowStatus is "cancelled" or "rejected";

    /// <summary>
    /// Round separation: lines stamped within this many milliseconds of the
    /// newest stamp belong to the last round.
    /// </summary>
    private const long SameRoundMs = 1000;

    /// <summary>
    /// Epoch-ms of a line's stamp, or <c>null</c> when the value is missing or
    /// does not parse. Stamps without an offset are read as UTC.
    /// </summary>
    public static long? StampMs(string? addedAt) =>
        string.IsNullOrWhiteSpace(addedAt)
            || !DateTimeOffset.TryParse(addedAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
            ? null
            : at.ToUnixTimeMilliseconds();

    /// <summary>Why a line does not take part in the repeat.</summary>
    public enum SkipReason { Weight, Mark, Variant, Unavailable }

    /// <summary>
    /// One skipped line of a plan: still on the ticket, just not repeated.
    /// </summary>
    public sealed record Skipped(TicketLine Line, SkipReason Reason);

    /// <summary>The repeat planned: the lines that become a new round, and the
    /// lines that do not take part in it.</summary>
    public sealed record Plan(IReadOnlyList<TicketLine> Copy, IReadOnlyList<Skipped> Skipped);

    /// <summary>
    /// What the repeat reads as for a bill: a round that can be copied, nothing
    /// sent yet, or a last round none of whose lines can be copied.
    /// </summary>
    public enum StateKind { Round, NothingSent, NothingToCopy }

    /// <summary>
    /// The state of the repeat on a bill and, when there is a last round, the
    /// plan behind it.
    /// </summary>
    public sealed record RoundState(StateKind Kind, Plan? Plan = null);

    /// <summary>
    /// The last send round of a bill: the non-cancelled lines with a positive
    /// quantity stamped within <see cref="SameRoundMs"/> of the newest stamp.
    /// <para>
    /// When no line has a stamp that parses, the whole set of such lines is
    /// returned.
    /// </para>
    /// </summary>
    public static IReadOnlyList<Garvora.Orders.Taking.TicketLine> LastRoundLines(
        IEnumerable<Garvora.Orders.Taking.TicketLine> sent)
    {
        // Cancelled or rejected lines, zero or negative quantities and companion lines drop out
        // before any stamp is read. This means they can never set the newest stamp of the round.
        var lines = sent
            // Companion lines are never repeated.
            .Where(l => !IsCancelled(l) && l.Quantity > 0 && !l.IsCompanion)
            .ToList();
        // An empty result here is what State reads as NothingSent.
        if (lines.Count == 0) return Array.Empty<Garvora.Orders.Taking.TicketLine>();

        // Stamps that are missing or do not parse are left out of the maximum. Once any stamp
        // parses, the filter below also drops those lines.
        var stamps = lines.Select(l => StampMs(l.AddedAt)).OfType<long>().ToList();
        if (stamps.Count == 0) return lines;

        // The window is measured from the newest stamp only, not chained line to line. With the
        // newest at 12:00:05.000, a line at 12:00:04.200 is 800 ms back and stays in. A line at
        // 12:00:03.900 is 1100 ms back and is left out.
        var last = stamps.Max();
        return [.. lines.Where(l => StampMs(l.AddedAt) is { } ms && last - ms <= SameRoundMs)];
    }

    /// <summary>
    /// The state of the repeat on a bill, from the lines already loaded.
    ///
    /// <paramref name="unavailable"/> marks lines that are skipped as
    /// <see cref="SkipReason.Unavailable"/> when no other reason applies; a last
    /// round whose lines are all skipped reads as
    /// <see cref="StateKind.NothingToCopy"/>. Null means every line is
    /// available.
    /// </summary>
    public static RoundState State(
        IEnumerable<Garvora.Orders.Taking.TicketLine> sent,
        Func<Garvora.Orders.Taking.TicketLine, bool>? unavailable = null)
    {
        // LastRoundLines has already removed cancelled, non-positive and companion lines, so an
        // empty result means nothing repeatable was sent.
        var last = LastRoundLines(sent);
        if (last.Count == 0)
            return new RoundState(StateKind.NothingSent);

        var copy = new List<Garvora.Orders.Taking.TicketLine>();
        var skipped = new List<Skipped>();
        foreach (var l in last)
        {
            // A reason taken from the line itself wins. The unavailable callback runs only when
            // there is no such reason, so each skipped line carries exactly one reason.
            var why = SkipReasonOf(l);
            if (why is null && unavailable?.Invoke(l) == true)
                why = SkipReason.Unavailable;
            if (why is { } reason)
                skipped.Add(new Skipped(l, reason));
            else
                copy.Add(l);
        }
        // The plan is built in both outcomes, so a NothingToCopy state still lists every skipped
        // line with its reason.
        var plan = new Plan(copy, skipped);

        // Round requires at least one copyable line. If every line of the last round is skipped,
        // the state is NothingToCopy, not NothingSent.
        return new RoundState(copy.Count == 0 ? StateKind.NothingToCopy : StateKind.Round, plan);
    }

    /// <summary>The reason, or <c>null</c> when the line can be copied, judged
    /// from the line itself.</summary>
    private static SkipReason? SkipReasonOf(Garvora.Orders.Taking.TicketLine l)
    {
        // The checks run in a fixed order and the first match wins. A weighed line that also has a
        // marking code or variant is reported as Weight.
        if (l.SoldByWeight) return SkipReason.Weight;
        if (l.MarkingCode is not null) return SkipReason.Mark;
        if (l.VariantId is not null) return SkipReason.Variant;
        return null;
    }

    /// <summary>
    /// The new-round copy of a sent line, with a new line id and, when given,
    /// a new item price; variants, add-ons, modifiers and their prices carry
    /// over.
    /// </summary>
    public static Garvora.Orders.Taking.TicketLine Copy(
        Garvora.Orders.Taking.TicketLine line, string lineId, double? itemPrice = null) =>
        new()
        {
            LineId = lineId,
            ItemId = line.ItemId,
            Name = line.Name,
            Quantity = line.Quantity,
            ItemPrice = itemPrice ?? line.ItemPrice,
            Variants = line.Variants,
            VariantPrices = line.VariantPrices,
            Addons = line.Addons,
            AddonPrices = line.AddonPrices,
            Modifiers = line.Modifiers,
            ModifierPrices = line.ModifierPrices,
            ModifierPrefixes = line.ModifierPrefixes,
            OptionNames = line.OptionNames,
            ComboSelections = line.ComboSelections,
            Note = line.Note,
            Course = line.Course,
            Held = TicketService.HeldFor(line.Course, "dine-in"),
            GuestNo = line.GuestNo,
        };

    /// <summary>"1 × Fries": the quantity, as a weight or a count through
    /// <see cref="QtyFormat"/>, then the line's name.</summary>
    public static string Summary(Garvora.Orders.Taking.TicketLine line) =>
        (line.SoldByWeight ? QtyFormat.FormatWeightQty(line.Quantity) : QtyFormat.FormatQty(line.Quantity))
        + " × " + line.Name;
}
