/*
 * Releases a reservation's preordered course onto the live ticket of its target order, and adds an
 * over-quota line to that order. Both change the ticket first through SetTaking, then write to the
 * stored order in a task that is not awaited. So each returns true once the local change is made.
 * A failed release write rolls the lines and schedule back, and the added line's write result goes
 * to OnLiveEditResult.
 */
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Orders.RuSale;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController
{
    /// <summary>
    /// Returns false with no change when there is no preorder or target order, no location, or no
    /// course to release. The arrival flag only picks the success text.
    /// </summary>
    public bool ReleasePreorder(bool arrival)
    {
        PreorderContext? pre = T.Preorder;
        OrderSummary? target = T.TargetOrder;
        if (pre is null || target is null)
        {
            return false;
        }

        LocationInfo? loc = LocationOf(pre.Target);
        if (loc is null)
        {
            return false;
        }

        // A ticket drafting a new order uses its own order type, otherwise the location's default.
        // DefaultOrderType(loc) is the fallback when either is null.
        string type = (DraftForNew ? T.OrderType : loc.DefaultOrderType) ?? DefaultOrderType(loc);

        if (!ReservationPreorder.TryRelease(pre, type, out TicketLine? course, out IReadOnlyList<string>? ids))
        {
            ShowFlashFor(PerOrderFlashKey, Texts.PreorderReleaseNoMatch);
            return false;
        }

        long sid = s.NextPosLineId();
        TicketLine line = Template.MaterializeLine(course!, sid.ToString(), _s.Menu, Tz, null, loc.Id, SessionCtx.Users.Login);
        LineSigner?.SignAuto(line);

        // The ticket before the change, kept so a failed write can restore it.
        TakingUi before = T;
        var clear = new JsonObject { ["ids"] = new JsonArray([.. ids!.Select(id => (JsonNode?)id)]) };
        List<TicketLine> next = [.. before.Lines.Select(l => ids.Contains(l.LineId) ? l with { Preordered = false } : l), line];

        // Applied only while the ticket still targets the same order. SentLines gets the released
        // lines without the new course line.
        SetTaking(t => !(t.TargetOrder?.OrderId == target.OrderId) ? t
                       : t with
                       {
                           Lines = next,
                           SentLines = [.. before.Lines.Select(l => ids.Contains(l.LineId) ? l with { Preordered = false } : l)],
                           ScheduledFor = null,
                           AllowanceApplied = false
                       });
        // Not awaited: the caller gets true before the server answers.
        _ = release(CancellationToken.None);
        return true;

        async Task release(CancellationToken ct)
        {
            bool ok;
            try
            {
                // Missing writer trust, an unsuccessful update, or any thrown error except
                // cancellation all count as failure.
                ok = await _orders.EnsureWriterTrustAsync() &&
                     (await _orders.Actions.UpdateOrderFieldsAsync(loc.S3Prefix, target.OrderId,
                                                                   ReservationPreorder.ReleasePayload(ids, clear), ct)).Success;
            }
            catch (Exception x) when (x is not OperationCanceledException)
            {
                ok = false;
            }

            if (!ok)
            {
                // Restores lines, sent lines and schedule, but only if the ticket still shows this
                // order.
                SetTaking(cur => !(cur.TargetOrder?.OrderId == target.OrderId) ? cur
                                 : cur with
                                 {
                                     Lines = before.Lines,
                                     SentLines = before.SentLines,
                                     ScheduledFor = before.ScheduledFor
                                 });
                _orders.ShowFlash(Texts.PreorderReleaseFailed);
                return;
            }

            // On arrival, {name} takes the reservation name, or a dash when it is blank. Otherwise
            // {n} takes the released course number.
            _orders.ShowFlash(arrival
                ? Texts.PreorderReleasedOnArrival.Replace("{name}", string.IsNullOrWhiteSpace(pre.Reservation.Name) ? "—" : pre.Reservation.Name)
                : Texts.PreorderReleased.Replace("{n}", course!.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public bool AddPreorderLine(int course, string? name)
    {
        PreorderContext? pre = T.Preorder;
        OrderSummary? target = T.TargetOrder;
        if (pre is null || target is null)
        {
            return false;
        }

        TicketLine? line = ReservationPreorder.AddOverQuota(pre, name);
        if (line is null)
        {
            return false;
        }

        LocationInfo? loc = LocationOf(pre.Target);
        if (loc is null)
        {
            return false;
        }

        LineSigner?.SignAuto(line);
        // Round-trip timestamp. It only fills AddedAt on the line with this id when that line has
        // none.
        string stamp = DateTimeOffset.UtcNow.ToString("O");
        JsonObject itemJson = line.ToOrderItemJson();
        SetTaking(t => t with
        {
            Lines = [.. t.Lines.Select(l => l.LineId != line.LineId || l.AddedAt != null ? l : l with { AddedAt = stamp })]
        });
        _ = append(CancellationToken.None);
        _orders.ShowFlash(Texts.PreorderOverQuota);
        return true;

        async Task append(CancellationToken ct)
        {
            SignalResult res = await _orders.Actions.AppendItemJsonAsync(loc.S3Prefix, target.OrderId, itemJson, ct);
            // Passes a function that drops this line by id from a list of lines.
            OnLiveEditResult(target.OrderId, line.Name, res, lines => [.. lines.Where(l => l.LineId != line.LineId)]);
        }
    }
}
