/*
 * Tests the pure picking rules and the drain scheduler without a backend. Every event targets one
 * line that asks for 5 pcs from cell A-01 for user sub-1. Line states are recomputed from the
 * event list each time, so each case differs only in its list. The last case checks that
 * PickingSync runs a second drain for work scheduled while a drain is running.
 */
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Picking;

namespace Garvora.Tests.Tsd;

public sealed class PickingLogicTests
{
    private static readonly PickLine Line = new("l-1", "o-1", "p-1", 5, "pcs", "A-01", 1, "Milk", null);
    private static readonly PickList List = new("pl-1", "main", PickStatus.Picking, [], [Line], ["sub-1"], []);

    private static PickEvent Ev(string id, PickEventKind kind, double qty, PickDecision? decision = null, string? cell = null)
        => new(id, kind, "l-1", qty, null, null, decision, null, cell, "sub-1");

    [Fact]
    public void A_short_pick_waits_for_a_decision_and_once_accepted_the_line_is_done()
    {
        // 3 picked plus 2 reported short cover all 5, so nothing remains to pick. The short still
        // needs a decision before the line counts as done.
        IReadOnlyList<PickEvent> events = [Ev("e1", PickEventKind.Pick, 3), Ev("e2", PickEventKind.Short, 2)];
        var open = PickingLogic.LineStates([Line], events)["l-1"];
        Assert.True(open.PendingDecision);
        Assert.False(open.Done);
        Assert.Equal(0, open.Remaining);
        // A line that awaits a decision is not offered as the current line.
        Assert.Null(PickingLogic.CurrentLine([Line], PickingLogic.LineStates([Line], events), new PickCursor()));

        var accepted = PickingLogic.LineStates([Line], [.. events, Ev("e3", PickEventKind.Resolve, 0, PickDecision.AcceptShort)])["l-1"];
        // Accepting the short lowers the requirement to the 3 actually picked, so coverage meets
        // it.
        Assert.Equal((3, 3, true), (accepted.Required, accepted.Covered, accepted.Done));
        Assert.Equal(PickStatus.Picked, PickingLogic.Status(PickStatus.Picking, [accepted], events, ["sub-1"]));
    }

    [Fact]
    public void Validation_refuses_an_over_pick_and_a_missing_cell_and_warns_on_another_cell()
    {
        IReadOnlyList<PickEvent> events = [Ev("e1", PickEventKind.Pick, 4, cell: "A-01")];
        var states = PickingLogic.LineStates([Line], events);

        Assert.Equal(new PickVerdict.Reject(TsdErrorCodes.PlanExceeded, TsdScanEventClass.OverPlan),
            PickingLogic.Validate(List, events, states, Ev("e2", PickEventKind.Pick, 2, cell: "A-01"), false, false, "sub-1"));
        Assert.Equal(new PickVerdict.Reject(TsdErrorCodes.CellRequired, TsdScanEventClass.CellRequired),
            PickingLogic.Validate(List, events, states, Ev("e2", PickEventKind.Pick, 1), true, false, "sub-1"));
        Assert.Equal(new PickVerdict.Accept(TsdScanEventClass.CellWrong),
            PickingLogic.Validate(List, events, states, Ev("e2", PickEventKind.Pick, 1, cell: "B-02"), true, false, "sub-1"));
    }

    [Fact]
    public void Undo_takes_back_the_users_last_pick_not_yet_taken_back()
    {
        IReadOnlyList<PickEvent> events = [Ev("e1", PickEventKind.Pick, 1), Ev("e2", PickEventKind.Pick, 2), Ev("e3", PickEventKind.Unpick, 2)];
        // e3 took back e2's 2, so the last pick not yet taken back is e1, and the undo unpicks its
        // 1.
        var undo = PickingLogic.UndoLast(events, "sub-1", () => "e4", "2030-01-01T00:00:00Z")!;
        Assert.Equal((PickEventKind.Unpick, 1d), (undo.Kind, undo.QtyDelta));
        // Once e1 is undone too, nothing of this user's is left to take back.
        Assert.Null(PickingLogic.UndoLast([.. events, undo], "sub-1", () => "e5", "2030-01-01T00:00:00Z"));
    }

    [Fact]
    public async Task An_item_scheduled_while_a_drain_runs_is_drained_once_that_drain_succeeds()
    {
        var first = new TaskCompletionSource<bool>();
        var drains = 0;
        var second = new TaskCompletionSource();
        using var sync = new PickingSync(new Online(), () =>
        {
            if (++drains == 1) return first.Task;
            second.TrySetResult();
            return Task.FromResult(true);
        });

        var running = sync.RunAsync();
        // Scheduled while the first drain is blocked on its completion source.
        sync.Schedule();
        first.SetResult(true);
        Assert.True(await running);

        await second.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, drains);
    }

    private sealed class Online : INetworkSignals
    {
        public bool IsAvailable => true;
        public event Action? Changed { add { } remove { } }
    }
}
