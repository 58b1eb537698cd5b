namespace Garvora.Pos.Design.Look;

using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

/// <summary>Per-choice pinned buttons (at most two) with the rest behind «⋮», plus the
///  optional automatic switch to the table choice on the first table line.</summary>
public static partial class PosChoiceButtons
{
    public const int PinnedMax = 2;

    /// <summary>Allowed id grammar for pinned entries.</summary>
    [GeneratedRegex(@"^[A-Za-z0-9:_-]{1,40}$")]
    private static partial Regex PinnedId();

    /// <summary>Reads a pinned list leniently: non-strings, invalid ids and duplicates are
    ///  dropped, at most two are kept; null when nothing remains.</summary>
    public static IReadOnlyList<string>? SanitizePinned(JsonNode? raw)
    {
        if (raw is not JsonArray arr)
        {
            return null;
        }

        var keep = new List<string>();
        foreach (var n in arr)
        {
            if (n is not JsonValue v
                || v.GetValueKind() != System.Text.Json.JsonValueKind.String)
            {
                continue;
            }

            var s = v.GetValue<string>();
            if (PinnedId().IsMatch(s) && !keep.Contains(s))
            {
                keep.Add(s);
                // Stop once two ids are kept; later entries are ignored even if valid, e.g.
                // ["a","a","b","c"] gives ["a","b"].
                if (keep.Count >= PinnedMax)
                {
                    break;
                }
            }
        }

        return keep.Count > 0 ? keep : null;
    }

    /// <summary>Strict check for writing: one or two distinct strings that match the id grammar.</summary>
    public static bool PinnedArgValid(JsonNode? raw)
    {
        // Unlike SanitizePinned, one bad or repeated entry rejects the whole list instead of being
        // dropped.
        if (raw is not JsonArray arr || arr.Count is < 1 or > PinnedMax)
        {
            return false;
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in arr)
        {
            if (n is not JsonValue v
                || v.GetValueKind() != System.Text.Json.JsonValueKind.String
                || !PinnedId().IsMatch(v.GetValue<string>())
                || !seen.Add(v.GetValue<string>()))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The sanitized <c>choicePinned</c> entry of a look object.</summary>
    public static IReadOnlyList<string>? PinnedOf(JsonNode? look)
        => look is JsonObject o
            ? SanitizePinned(o["choicePinned"])
            : null;

    /// <summary>Pinned = requested entries that are options (at most two), else the first two
    ///  options; rest keeps the original order; moreCurrent is the current choice when it is
    ///  in the rest, else null.</summary>
    public static PosChoicePinnedView PinnedView(IReadOnlyList<string> options,
        IReadOnlyList<string> pinned, string? current)
    {
        var opts = options.Distinct(StringComparer.Ordinal).ToList();
        // Requested ids that are not options are dropped before the limit, so they never take a
        // pinned slot.
        var pin = (pinned ?? [])
            .Where(opts.Contains)
            .Distinct(StringComparer.Ordinal)
            .Take(PinnedMax)
            .ToList();
        // With no usable request, the first two options in their order are pinned.
        if (pin.Count == 0)
        {
            pin = [.. opts.Take(PinnedMax)];
        }

        var rest = opts.Where(v => !pin.Contains(v)).ToList();
        // Null when the current choice is pinned or not among the options at all.
        var moreCurrent = current is not null && !pin.Contains(current)
            && rest.Contains(current) ? current : null;
        return new PosChoicePinnedView(pin, rest, moreCurrent);
    }

    /// <summary>Fit check in mm: every label and the «⋮» slot get at least the touch floor;
    ///  the set fits only if their sum is within the width.</summary>
    public static bool PinnedFits(double widthMm, double heightMm,
        IReadOnlyList<double> pinnedLabelsMm, double moreLabelMm,
        bool hasMore, bool touch)
    {
        // Any NaN, infinite or negative measure makes the set not fit.
        if (!new[] { widthMm, heightMm, moreLabelMm }.Concat(pinnedLabelsMm)
            .All(x => double.IsFinite(x) && x >= 0))
        {
            return false;
        }

        // Touch layouts give each label and «⋮» at least 9 mm, e.g. labels 7 and 12 with «⋮» 4
        // need 9+12+9 = 30 mm.
        var floor = touch ? 9d : 0d;
        if (touch && heightMm < 9d)
        {
            return false;
        }

        var required = pinnedLabelsMm.Sum(l => Math.Max(floor, l))
            + (hasMore ? Math.Max(floor, moreLabelMm) : 0d);
        return widthMm >= required;
    }

    /// <summary>Fit check in DIP using the input's floor.</summary>
    public static bool PinnedFits(double widthDip, double heightDip,
        IReadOnlyList<double> pinnedLabelsDip, double moreLabelDip,
        bool hasMore, PosLookInput input)
    {
        if (!new[] { widthDip, heightDip, moreLabelDip }.Concat(pinnedLabelsDip)
            .All(x => double.IsFinite(x) && x >= 0))
        {
            return false;
        }

        // The same floor is the minimum height on touch and each slot's minimum width.
        var floor = input.Floor(false);
        if (input.Touch && heightDip < floor)
        {
            return false;
        }

        var required = pinnedLabelsDip.Sum(l => Math.Max(floor, l))
            + (hasMore ? Math.Max(floor, moreLabelDip) : 0d);
        return widthDip >= required;
    }

    /// <summary>The catalog's table target for the id when the look sets
    ///  <c>choiceAutoTable=true</c>; null otherwise.</summary>
    public static string? AutoTableTarget(string id, JsonNode? look)
    {
        var target = PosDesignCatalog.Choice(id)?.AutoTable;
        return target is not null
            && look is JsonObject lo
            && lo["choiceAutoTable"] is JsonValue v
            && v.GetValueKind() == System.Text.Json.JsonValueKind.True
                ? target
                : null;
    }

    /// <summary>Applies an event to the state and returns the new state and the action
    ///  the caller has to carry out.</summary>
    public static (PosChoiceAutoTableState State, PosChoiceAutoTableAction Action) AutoTableStep(
        PosChoiceAutoTableState st, string ev, string? arg, PosChoiceAutoTableOpts opts)
    {
        switch (ev)
        {
            case "newTicket":
                return (PosChoiceAutoTableState.New(arg ?? ""), PosChoiceAutoTableAction.None);
            case "openBill":
                // An opened bill is not fresh, so the table event can never switch it.
                return (new PosChoiceAutoTableState(arg ?? "",
                    Fresh: false, Empty: false, Touched: false, MarkFrom: null),
                    PosChoiceAutoTableAction.None);
            case "select":
                // A real change counts as a manual choice and drops any undo mark, so neither undo
                // nor a later switch acts; reselecting the current value changes nothing.
                return arg is null || arg == st.Value
                    ? (st, PosChoiceAutoTableAction.None)
                    : (st with { Value = arg, Touched = true, MarkFrom = null },
                        PosChoiceAutoTableAction.None);
            case "line":
                // The table guard requires Empty, so the table event for the first line has to
                // arrive before its line event.
                return (st.Empty ? st with { Empty = false } : st, PosChoiceAutoTableAction.None);
            case "undo":
                // Undo restores the value from before the switch and sets Touched, so the switch
                // cannot fire again.
                return st.MarkFrom is { } back
                    ? (st with { Value = back, Touched = true, MarkFrom = null },
                        PosChoiceAutoTableAction.Undo)
                    : (st, PosChoiceAutoTableAction.None);
            case "table":
                // The switch fires at most once per ticket: only while fresh, empty, untouched,
                // unlocked and with no pending mark.
                if (opts.Target is not { } target || string.IsNullOrEmpty(arg)
                    || !st.Fresh || !st.Empty || st.Touched || st.MarkFrom is not null
                    || opts.Locked
                    || (opts.Valid is { } valid && !valid.Contains(target)))
                {
                    return (st, PosChoiceAutoTableAction.None);
                }

                // A value without a base entry is its own base; one whose base is the target
                // counts as already there.
                var bases = opts.Bases?.GetValueOrDefault(st.Value) ?? st.Value;
                return st.Value == target || bases == target
                    ? (st, PosChoiceAutoTableAction.None)
                    : (st with { Value = target, MarkFrom = st.Value },
                        PosChoiceAutoTableAction.Apply);
            default:
                return (st, PosChoiceAutoTableAction.None);
        }
    }
}
