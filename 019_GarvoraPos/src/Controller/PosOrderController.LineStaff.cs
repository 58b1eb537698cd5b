using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking.LineStaff;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Signs the ticket's <paramref name="lineIds"/> with a provider or seller (<see cref="PosLineStaff"/>: the
    /// line's role decides which); a blank sub takes the signature off. Locally on a new or draft ticket, through the
    /// live ticket rewrite otherwise; a stored order with a partial payment is left as it is.</summary>
    public async Task<LineStaffApplyResult> AssignLineStaffAsync(IReadOnlySet<string> lineIds, string? sub, CancellationToken ct = default)
    {
        var t = T;
        if (t.Submitting || lineIds.Count == 0) return LineStaffApplyResult.Nothing;
        string? TypeOf(string itemId) => MenuItem(itemId)?.ItemType;
        LineStaffRole RoleOf(TicketLine l) => PosLineStaff.Role(l, TypeOf(l.ItemId) ?? "");
        if (t.TargetOrder is null || t.DraftMode)
        {
            if (PosLineStaff.Assign(t.Lines, lineIds, sub, RoleOf).SequenceEqual(t.Lines)) return LineStaffApplyResult.Nothing;
            SetTaking(x => x with { Lines = PosLineStaff.Assign(x.Lines, lineIds, sub, RoleOf) });
            ScheduleDraftSave();
            return LineStaffApplyResult.Done;
        }
        var partlyPaid = false;
        var r = await RewriteLiveLineAsync(t, canon =>
        {
            partlyPaid = PosLineStaff.PartlyPaid(canon);
            return partlyPaid ? null : PosLineStaff.CanonSignal(canon, lineIds, sub, TypeOf, NowIso())?["items"]?.DeepClone() as JsonArray;
        }, x => PosLineStaff.Assign(x, lineIds, sub, RoleOf), ct);
        if (partlyPaid) return LineStaffApplyResult.PartlyPaid;
        return r.Outcome switch
        {
            LineEditOutcome.Done or LineEditOutcome.Queued => LineStaffApplyResult.Done,
            LineEditOutcome.Gone => LineStaffApplyResult.Nothing,
            _ => LineStaffApplyResult.Failed,
        };
    }
}
