using Garvora.Core.Models;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Taking;

/// <summary>Partial-batch "send what you have" сценарии на экране заказа.</summary>
public static class DraftSend
{
    /// <summary>К отправке: позиции с положительным количеством в исходном порядке (как есть).</summary>
    public static IReadOnlyList<TicketLine> Plan(IEnumerable<TicketLine> lines)
    {
        var list = new List<TicketLine>();
        list.AddRange(lines.Where(l => l.Quantity > 0));
        return list;
    }

    /// <summary>Шлёт позиции по одной до первого фейла; возвращает отправленное,
    /// остаток и первую ошибку.</summary>
    public static async Task<DraftSendOutcome> SendAsync(
        IEnumerable<TicketLine> lines,
        Func<TicketLine, CancellationToken, Task<SignalResult>> sendOne,
        CancellationToken ct = default)
    {
        var plan = Plan(lines);
        var sent = new List<TicketLine>();
        String? firstError = null;
        foreach (var line in plan)
        {
            SignalResult r;
            // A cancellation caused by ct is rethrown so the whole send stops; any other
            // exception, including a cancellation not requested through ct, becomes a failed
            // result for this line and ends the loop.
            try { r = await sendOne(line, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { r = new SignalResult(false, "failed", null, String.IsNullOrEmpty(ex.Message) ? ex.ToString() : ex.Message, null); }
            if (r.Success) { sent.Add(line); continue; }
            // Sending stops at the first failure; later lines are never attempted and show up as
            // remaining.
            firstError = r.Error ?? "failed";
            break;
        }
        // Remaining is computed from the plan, so zero- and negative-quantity lines are in neither
        // sent nor remaining.
        return new DraftSendOutcome(sent, Remaining(plan, sent), firstError);
    }

    /// <summary>Остаток из <paramref name="lines"/> после отправки
    /// <paramref name="sent"/> — по LineId, в исходном порядке.</summary>
    public static IReadOnlyList<TicketLine> Remaining(IEnumerable<TicketLine> lines, IEnumerable<TicketLine> sent)
    {
        // Matching is by LineId, so a later line sharing a sent LineId is also treated as sent.
        var done = sent.Select(l => l.LineId).ToHashSet();
        var rest = new List<TicketLine>();
        rest.AddRange(lines.Where(l => !done.Contains(l.LineId)));
        return rest;
    }

    /// <summary>Объединение отправленного: существующее сначала, затем новое по LineId.</summary>
    public static IReadOnlyList<TicketLine> MergeSent(IReadOnlyList<TicketLine> sentLines, IEnumerable<TicketLine> justSent)
    {
        var known = sentLines.Select(l => l.LineId).ToHashSet();
        var merged = new List<TicketLine>();
        merged.AddRange(sentLines);
        // Existing entries win: a just-sent line whose LineId is already known is dropped, not
        // replaced.
        merged.AddRange(justSent.Where(l => !known.Contains(l.LineId)));
        return merged;
    }

    /// <summary>Счётчик партии для сигнала: вес = 1, штучные — кол-во, вверх.</summary>
    public static Int32 NewCount(IEnumerable<TicketLine> lines)
        => (Int32)Math.Ceiling(lines.Sum(l => l.SoldByWeight ? 1d : l.Quantity));
}

/// <summary>Счёт одного гостя. Сумма = сумма строк.</summary>
public sealed record GuestBillView(Int32 GuestNo, IReadOnlyList<TicketLine> Lines, Double Total);

public static class GuestBill
{
    /// <summary>Счёт гостя <paramref name="guestNo"/> по готовке+отправленному, сумма = сумма строк.
    /// Без дублей (один LineId глобален). Чужие/не назначенные — не сюда.</summary>
    public static GuestBillView Of(
        IReadOnlyList<TicketLine> lines, IReadOnlyList<TicketLine> sentLines, Int32 guestNo)
    {
        var all = lines.Concat(sentLines);
        // Guest numbers of zero or less give an empty bill; lines with no guest read as 0 and so
        // never match.
        var sel = guestNo <= 0 ? new List<TicketLine>() : all
            .Where(l => l.GuestNo.GetValueOrDefault() == guestNo)
            .DistinctBy(l => l.LineId).ToList();
        return new GuestBillView(guestNo, sel, sel.Sum(l => l.LineTotal));
    }
}
