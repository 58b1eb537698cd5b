using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>Puts a serial on a ticket line (<see cref="PosSerial.Apply"/>: a line of more than one unit gives its
    /// serial to one unit, the rest stays on a new line); an empty serial clears it. Locally on a new or draft ticket,
    /// through the live ticket rewrite otherwise, as <see cref="ChangeLineSkuAsync"/> edits a line.</summary>
    public async Task<LineEditResult> SetLineSerialAsync(string lineId, string? serial, CancellationToken ct = default)
    {
        var t = T;
        if (SerialTicketLocked(t) || t.Location == null) return new LineEditResult(LineEditOutcome.Nothing, null, null);
        var line = t.Lines.FirstOrDefault(l => l.LineId == lineId);
        if (line is null || !PosSerial.IsActive(line)) return new LineEditResult(LineEditOutcome.Gone, null, null);
        var restId = NewLineId();
        var split = !string.IsNullOrEmpty(serial) && line.Quantity > 1;
        if (t.TargetOrder is null || t.DraftMode)
        {
            SetTaking(x => x with { Lines = PosSerial.Apply(x.Lines, lineId, serial, () => restId) });
            if (split) _sessionLineIds[restId] = 0;
            ScheduleDraftSave();
            return new LineEditResult(LineEditOutcome.Done, null, split ? restId : null);
        }
        var r = await RewriteLiveLineAsync(t, canon => PosSerial.RewriteCanon(canon, lineId, serial, restId),
            x => PosSerial.Apply(x, lineId, serial, () => restId), ct);
        return r.Outcome is LineEditOutcome.Done or LineEditOutcome.Queued && split ? r with { RestLineId = restId } : r;
    }
}
