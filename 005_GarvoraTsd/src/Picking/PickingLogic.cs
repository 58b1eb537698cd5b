namespace Garvora.Tsd.Picking;

public interface IPickingBackend
{
    Task<TsdApiResult<System.Text.Json.Nodes.JsonObject>> ListAsync(System.Text.Json.Nodes.JsonObject body);
    Task<TsdApiResult<System.Text.Json.Nodes.JsonObject>> GetAsync(System.Text.Json.Nodes.JsonObject body);
    /// <summary>
    /// Only CommandAsync carries an operation id; list and get calls take plain JSON bodies.
    /// </summary>
    Task<TsdApiResult<System.Text.Json.Nodes.JsonObject>> CommandAsync(string action, System.Text.Json.Nodes.JsonObject body, string operationId);
}

public enum PickMode
{
    Route,
    Check,
}

public enum PickEventKind
{
    Pick,
    Unpick,
    Short,
    Substitute,
    Check,
    Resolve,
}

/// <summary>
/// Enum values follow declaration order, with Cancelled last after HandedOver.
/// </summary>
public enum PickStatus
{
    New,
    Picking,
    Picked,
    Checking,
    Checked,
    HandedOver,
    Cancelled,
}

public enum PickDecision
{
    AcceptShort,
    AcceptSubstitute,
    RejectSubstitute,
    CancelLine,
}

/// <summary>
/// The local, deterministic reading of a pick list: line states folded from its events, the
/// list status, places, the line a scan lands on, and the check of an event before it is queued.
/// </summary>
public static class PickingLogic
{
    private const double Eps = 1e-9;

    /// <summary>Counts over the line states, for the progress header.</summary>
    public sealed record SummaryInfo(int Lines, int Done, int Pending, int CheckedLines, int ToCheckLines);

    /// <summary>Floor(x+0.5) at six decimals.</summary>
    public static double Round6(double v) => Math.Floor(v * 1_000_000 + 0.5) / 1_000_000;

    /// <summary>The server's events, then the local ones the server does not hold yet.</summary>
    public static IReadOnlyList<PickEvent> Merged(IReadOnlyList<PickEvent> server, IReadOnlyList<PickEvent> mine)
    {
        var known = server.Select(e => e.EventOpId).ToHashSet(StringComparer.Ordinal);
        return [.. server, .. mine.Where(e => !known.Contains(e.EventOpId))];
    }

    /// <summary>
    /// Folds the events into one state a line. A short waits for a decision until resolved; an
    /// accepted short lowers what is required, a cancelled line requires nothing; a substitute
    /// covers the line only once accepted; whatever is held beyond the requirement, and every
    /// rejected substitute, goes back.
    /// </summary>
    public static IReadOnlyDictionary<string, PickLineState> LineStates(IReadOnlyList<PickLine> lines, IReadOnlyList<PickEvent> events)
    {
        var result = new Dictionary<string, PickLineState>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            double picked = 0, shortOpen = 0, shortAccepted = 0, check = 0, rejected = 0;
            var subPending = new Dictionary<string, double>(StringComparer.Ordinal);
            var subAccepted = new Dictionary<string, double>(StringComparer.Ordinal);
            var cancelled = false;
            foreach (var e in events.Where(e => e.LineId == line.LineId))
            {
                switch (e.Kind)
                {
                    case PickEventKind.Pick: picked += e.QtyDelta; break;
                    case PickEventKind.Unpick: picked -= Math.Abs(e.QtyDelta); break;
                    case PickEventKind.Short: shortOpen += e.QtyDelta; break;
                    case PickEventKind.Check: check += e.QtyDelta; break;
                    case PickEventKind.Substitute when e.SubstituteProductId is { } sp:
                        subPending[sp] = subPending.GetValueOrDefault(sp) + e.QtyDelta;
                        break;
                    case PickEventKind.Resolve:
                        switch (e.Decision)
                        {
                            case PickDecision.AcceptShort:
                                shortAccepted += shortOpen; shortOpen = 0; break;
                            case PickDecision.AcceptSubstitute:
                                foreach (var (p, q) in subPending) subAccepted[p] = subAccepted.GetValueOrDefault(p) + q;
                                subPending.Clear(); break;
                            case PickDecision.RejectSubstitute:
                                rejected += subPending.Values.Sum(); subPending.Clear(); break;
                            case PickDecision.CancelLine:
                                cancelled = true; shortOpen = 0;
                                rejected += subPending.Values.Sum(); subPending.Clear(); break;
                        }
                        break;
                }
            }
            foreach (var k in subPending.Where(kv => kv.Value <= Eps).Select(kv => kv.Key).ToList()) subPending.Remove(k);
            picked = Round6(Math.Max(0, picked));
            shortOpen = Round6(Math.Max(0, shortOpen));
            var required = cancelled ? 0 : Round6(Math.Max(0, line.Qty - shortAccepted));
            var covered = Round6(picked + subAccepted.Values.Sum());
            var pending = shortOpen > Eps || subPending.Count > 0;
            var remaining = Math.Max(0, required - covered - shortOpen - subPending.Values.Sum());
            check = Round6(Math.Max(0, check));
            result[line.LineId] = new PickLineState(line.LineId, line.Qty, required, picked, shortOpen, Round6(shortAccepted),
                subPending, subAccepted, check, cancelled, covered, pending,
                cancelled || (remaining <= Eps && !pending),
                covered > Eps && check >= covered - Eps,
                Round6(rejected + Math.Max(0, covered - required)));
        }
        return result;
    }

    /// <summary>
    /// A handed-over or cancelled list keeps its status. Otherwise the events decide: nothing
    /// taken yet is new, lines still open is picking, all lines done is picked, then checking
    /// and checked as the checks come in.
    /// </summary>
    public static PickStatus Status(PickStatus server, IEnumerable<PickLineState> states, IReadOnlyList<PickEvent> events,
        IReadOnlyList<string> pickers)
    {
        if (server.IsFinal()) return server;
        var all = states.ToList();
        if (all.Count == 0) return server;
        if (events.Count == 0 && pickers.Count == 0) return PickStatus.New;
        if (!all.All(s => s.Done)) return PickStatus.Picking;
        var toCheck = all.Where(s => s.Covered > Eps && !s.Cancelled).ToList();
        if (toCheck.Count > 0 && toCheck.All(s => s.CheckedOk)) return PickStatus.Checked;
        return events.Any(e => e.Kind == PickEventKind.Check) ? PickStatus.Checking : PickStatus.Picked;
    }

    public static SummaryInfo Summary(IEnumerable<PickLineState> states)
    {
        var all = states.ToList();
        return new SummaryInfo(all.Count, all.Count(s => s.Done), all.Count(s => s.PendingDecision),
            all.Count(s => s.CheckedOk && !s.Cancelled), all.Count(s => s.Covered > Eps && !s.Cancelled));
    }

    /// <summary>The list's places, with the lines picked into each place by the events added.</summary>
    public static IReadOnlyList<PickPlace> Places(PickList list, IReadOnlyList<PickEvent> events)
    {
        var places = list.PlaceList.ToDictionary(p => p.PlaceNo);
        foreach (var e in events.Where(e => e.Kind == PickEventKind.Pick && e.PlaceNo is not null))
        {
            var no = e.PlaceNo!.Value;
            var p = places.GetValueOrDefault(no) ?? new PickPlace(no, null, null, []);
            if (!p.LineIds.Contains(e.LineId)) p = p with { LineIds = [.. p.LineIds, e.LineId] };
            places[no] = p;
        }
        return places.Values.OrderBy(p => p.PlaceNo).ToList();
    }

    public static int NextPlaceNo(IReadOnlyList<PickPlace> places, IReadOnlyList<PickEvent> events)
        => places.Select(p => p.PlaceNo).Concat(events.Select(e => e.PlaceNo ?? 0)).DefaultIfEmpty(0).Max() + 1;

    /// <summary>
    /// The focused line, else the first line in route order with something left to pick that was
    /// not skipped, else the first skipped one; null when nothing is left.
    /// </summary>
    public static PickLine? CurrentLine(IReadOnlyList<PickLine> lines, IReadOnlyDictionary<string, PickLineState> states, PickCursor cursor)
    {
        if (cursor.Focus is { } f && lines.FirstOrDefault(l => l.LineId == f) is { } focused) return focused;
        var open = lines.Where(l => states.GetValueOrDefault(l.LineId) is { Remaining: > Eps }).ToList();
        return open.FirstOrDefault(l => !cursor.SkippedSet.Contains(l.LineId)) ?? open.FirstOrDefault();
    }

    /// <summary>
    /// The line a product scan picks into: the current line when it is that product, else the one
    /// at the cell the picker stands at, else the first in route order; only lines with something left.
    /// </summary>
    public static PickLine? LineForPick(IReadOnlyList<PickLine> lines, IReadOnlyDictionary<string, PickLineState> states,
        string productId, PickLine? current, string? cell)
    {
        var open = lines.Where(l => l.ProductId == productId
            && states.GetValueOrDefault(l.LineId) is { Remaining: > Eps, Cancelled: false }).ToList();
        return open.FirstOrDefault(l => l.LineId == current?.LineId)
            ?? open.FirstOrDefault(l => cell is not null && l.Cell == cell)
            ?? open.FirstOrDefault();
    }

    /// <summary>
    /// The line a check scan counts against: the product or an accepted substitute of it, with
    /// something left to check. With <paramref name="notPickedBy"/> a line that user picked is skipped.
    /// </summary>
    public static PickLine? LineForCheck(IReadOnlyList<PickLine> lines, IReadOnlyDictionary<string, PickLineState> states,
        IReadOnlyList<PickEvent> events, string productId, string? notPickedBy)
        => lines.FirstOrDefault(l =>
            states.GetValueOrDefault(l.LineId) is { Cancelled: false } st
            && (l.ProductId == productId || st.SubstituteAccepted.ContainsKey(productId))
            && st.ToCheck > Eps
            && (notPickedBy is null || !PickedBy(events, l.LineId, notPickedBy)));

    private static bool PickedBy(IReadOnlyList<PickEvent> events, string lineId, string sub)
        => events.Any(e => e.LineId == lineId && e.Kind is PickEventKind.Pick or PickEventKind.Substitute && e.BySub == sub);

    /// <summary>
    /// The event that takes back this user's last pick, short, substitute or check not yet taken
    /// back: an unpick, or the same kind with the quantity negated. Null when there is none.
    /// </summary>
    public static PickEvent? UndoLast(IReadOnlyList<PickEvent> events, string sub, Func<string> newId, string nowIso)
    {
        var live = new List<PickEvent>();
        foreach (var e in events.Where(e => e.BySub == sub))
        {
            var isUndo = e.Kind == PickEventKind.Unpick || (e.Kind is not PickEventKind.Resolve && e.QtyDelta < 0);
            if (!isUndo)
            {
                if (e.Kind != PickEventKind.Resolve) live.Add(e);
                continue;
            }
            var undone = e.Kind == PickEventKind.Unpick ? PickEventKind.Pick : e.Kind;
            var i = live.FindLastIndex(x => x.Kind == undone && x.LineId == e.LineId);
            if (i >= 0) live.RemoveAt(i);
        }
        if (live.Count == 0) return null;
        var last = live[^1];
        return last.Kind == PickEventKind.Pick
            ? last with { EventOpId = newId(), Kind = PickEventKind.Unpick, At = nowIso }
            : last with { EventOpId = newId(), QtyDelta = -last.QtyDelta, At = nowIso };
    }

    /// <summary>
    /// The local check of an event before it is queued: the line must exist and be open, a pick
    /// needs the cell scanned first where the settings ask for it, a marking code goes in once,
    /// and neither a pick, a short nor a check may go beyond what the line has left.
    /// A pick at another cell than planned is taken, with the cell warning.
    /// </summary>
    public static PickVerdict Validate(PickList list, IReadOnlyList<PickEvent> events, IReadOnlyDictionary<string, PickLineState> states,
        PickEvent ev, bool requireCellScan, bool checkByOther, string sub)
    {
        if (list.Lines.FirstOrDefault(l => l.LineId == ev.LineId) is not { } line
            || states.GetValueOrDefault(ev.LineId) is not { } st)
            return new PickVerdict.Reject(TsdErrorCodes.PickLineUnknown, TsdScanEventClass.NotFound);
        // Take-backs only undo what was recorded, so they pass.
        if (ev.Kind == PickEventKind.Unpick || ev.QtyDelta < 0) return new PickVerdict.Accept(TsdScanEventClass.Ok);
        if (st.Cancelled) return new PickVerdict.Reject(TsdErrorCodes.InvalidTransition, TsdScanEventClass.Blocked);
        switch (ev.Kind)
        {
            case PickEventKind.Pick:
                if (requireCellScan && line.Cell is not null && ev.Cell is null)
                    return new PickVerdict.Reject(TsdErrorCodes.CellRequired, TsdScanEventClass.CellRequired);
                if (ev.CodeList.Count > 0 && ev.CodeList.Any(c => HeldCode(events, c)))
                    return new PickVerdict.Reject("duplicate", TsdScanEventClass.Duplicate);
                if (ev.QtyDelta > st.Remaining + Eps)
                    return new PickVerdict.Reject(TsdErrorCodes.PlanExceeded, TsdScanEventClass.OverPlan);
                return new PickVerdict.Accept(line.Cell is not null && ev.Cell is not null && ev.Cell != line.Cell
                    ? TsdScanEventClass.CellWrong
                    : TsdScanEventClass.Ok);
            case PickEventKind.Short:
            case PickEventKind.Substitute:
                return ev.QtyDelta > st.Remaining + Eps
                    ? new PickVerdict.Reject(TsdErrorCodes.PlanExceeded, TsdScanEventClass.OverPlan)
                    : new PickVerdict.Accept(TsdScanEventClass.Ok);
            case PickEventKind.Check:
                if (checkByOther && PickedBy(events, ev.LineId, sub))
                    return new PickVerdict.Reject(TsdErrorCodes.CheckByOther, TsdScanEventClass.Blocked);
                return ev.QtyDelta <= Eps || ev.QtyDelta > st.ToCheck + Eps
                    ? new PickVerdict.Reject(TsdErrorCodes.PlanExceeded, TsdScanEventClass.OverPlan)
                    : new PickVerdict.Accept(TsdScanEventClass.Ok);
            default:
                return new PickVerdict.Accept(TsdScanEventClass.Ok);
        }
    }

    /// <summary>A marking code picked more times than taken back.</summary>
    private static bool HeldCode(IReadOnlyList<PickEvent> events, string code)
        => events.Where(e => e.CodeList.Contains(code))
            .Sum(e => e.Kind == PickEventKind.Pick ? 1 : e.Kind == PickEventKind.Unpick ? -1 : 0) > 0;
}
