/*
 * Applies live edits to an order that has already been sent, then loads that order's details into
 * the taking state. The edits append new lines, remove sent lines, change sent quantities or run a
 * caller-supplied action. Append and generic actions first check writer trust, and every edit goes
 * through `_orders.Actions`. Each line edit passes its `SignalResult` and a function that rewrites
 * the local line list to `OnLiveEditResult`. Loading rebuilds order type, lines, notes, guests and
 * tab from the fetched file, and can auto-release a preorder.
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
    /// Nothing is sent if writer trust fails or any remote RuSale line exists. Otherwise lines are
    /// appended one at a time, in list order, and each result is reported separately.
    /// </summary>
    private async Task SendNewLinesLiveAsync(LocationInfo loc, OrderSummary target, IReadOnlyList<TicketLine> lines,
                                             IReadOnlyList<RuSaleLine> remote, CancellationToken ct)
    {
        if (!await _orders.EnsureWriterTrustAsync())
        {
            SetTaking(x => x with { Submitting = false, Error = _orders.NoStaffAccessText });
            return;
        }

        if (remote.Count > 0)
        {
            SetTaking(x => x with { Submitting = false, Error = RuSaleGate.RefusalText(Texts.AlcoholRemoteRefused, remote) });
            return;
        }

        // One round-trip ("O") timestamp is shared by the whole batch. Lines that already carry an
        // `AddedAt` keep their own.
        string sentStamp = DateTimeOffset.UtcNow.ToString("O");
        foreach (TicketLine line in lines)
        {
            SignalResult res = await append(line, ct);
            OnLiveEditResult(target.OrderId, line.Name, res,
                             current => [.. current.Select(l => l.AddedAt != null ? l : l with { AddedAt = sentStamp })]);
        }

        // The `appendItem` sync delta is emitted only after the server reports success, so a
        // failed append sends no delta.
        async Task<SignalResult> append(TicketLine line, CancellationToken c)
        {
            JsonObject itemJson = line.ToOrderItemJson();
            SignalResult res = await _orders.Actions.AppendItemJsonAsync(loc.S3Prefix, target.OrderId, itemJson, c);
            if (res.Success)
            {
                _s.TicketSync?.Send(new TicketSyncDelta(target.LocationId, target.OrderId, "appendItem", itemJson));
            }

            return res;
        }
    }

    /// <summary>
    /// A successful action leaves Taking untouched here. On failure, the error is
    /// `FlashActionFailed`, plus ": reason" when `SyncErrorText` returns non-null.
    /// </summary>
    private async Task SubmitLiveAsync(Func<CancellationToken, Task<SignalResult>> action, CancellationToken ct)
    {
        if (!await _orders.EnsureWriterTrustAsync())
        {
            SetTaking(x => x with { Submitting = false, Error = _orders.NoStaffAccessText });
            return;
        }

        SignalResult res = await action(ct);
        if (!res.Success)
        {
            SetTaking(x =>
            {
                string? reason = SyncErrorText(res.Error);
                return x with { Submitting = false, Error = reason != null ? string.Concat(Texts.FlashActionFailed, ": ", reason) : Texts.FlashActionFailed };
            });
        }
    }

    /// <summary>
    /// A void is recorded only on success with both `meta` and `removed` known, using a new
    /// quantity of 0. The line function reinserts `removed` only when it is known and its id is
    /// absent from the list. The index is clamped to the list size, so index 5 with 3 lines inserts
    /// at the end.
    /// </summary>
    private async Task RemoveSentLineLiveAsync(TakingUi t, LocationInfo loc, OrderSummary target, string lineId,
                                               TicketLine? removed, int index, VoidMeta? meta, CancellationToken ct)
    {
        SignalResult res = await _orders.Actions.RemoveItemAsync(loc.S3Prefix, target.OrderId, lineId,
                                                                 VoidAfterSend.PosVoids(lineId, meta), ct);
        if (res.Success && meta is not null && removed is not null)
        {
            RecordSentVoid(t, removed, removed.Quantity, 0d, meta);
        }

        OnLiveEditResult(target.OrderId, removed?.Name, res, lines =>
        {
            if (removed is null || lines.Any(l => l.LineId == lineId))
            {
                return lines;
            }

            List<TicketLine> restored = [.. lines];
            restored.Insert(Math.Clamp(index, 0, restored.Count), removed);
            return restored;
        });
    }

    /// <summary>
    /// A void is recorded as the drop from `before.Quantity` to `newQty`. The line function resets
    /// a still-present line to `before.Quantity`, or reinserts `before` at the clamped index when
    /// the line is gone.
    /// </summary>
    private async Task ChangeSentLineQuantityLiveAsync(TakingUi t, LocationInfo loc, OrderSummary target, string lineId,
                                                       TicketLine? before, int index, double newQty, VoidMeta? meta,
                                                       CancellationToken ct)
    {
        SignalResult res = await _orders.Actions.ChangeItemQuantityAsync(loc.S3Prefix, target.OrderId, lineId, newQty,
                                                                         VoidAfterSend.PosVoids(lineId, meta), ct);
        if (res.Success && meta is not null && before is not null)
        {
            RecordSentVoid(t, before, before.Quantity, newQty, meta);
        }

        OnLiveEditResult(target.OrderId, before?.Name, res, lines =>
        {
            if (before is null)
            {
                return lines;
            }

            if (lines.Any(l => l.LineId == lineId))
            {
                return [.. lines.Select(l => l.LineId != lineId ? l : l with { Quantity = before.Quantity })];
            }

            List<TicketLine> restored = [.. lines];
            restored.Insert(Math.Clamp(index, 0, restored.Count), before);
            return restored;
        });
    }

    /// <summary>
    /// Ticket sync starts before the fetch. Any fetch failure other than cancellation is treated
    /// like a missing file, and the method returns quietly.
    /// </summary>
    private async Task LoadOrderDetailsAsync(OrderSummary o, LocationInfo loc, bool draft, CancellationToken ct)
    {
        _s.TicketSync?.Start(o.LocationId, o.OrderId);

        OrderFile? file;
        try
        {
            file = await _orders.FetchOrderDetailsAsync(_orders.OrderFolder(o.LocationId), o.OrderId, ct);
        }
        catch (Exception x) when (x is not OperationCanceledException)
        {
            file = null;
        }

        if (file is null)
        {
            return;
        }

        // The loaded file is discarded if taking ended or moved to another order during the await.
        TakingUi current = T;
        if (!current.Active || current.TargetOrder?.OrderId != o.OrderId)
        {
            return;
        }

        string orderType = PosOrderTypes.BaseOf(file.OrderType ?? o.OrderType);
        PosCustomOrderType? customType = PosOrderTypes.LoadedOrderType(file.OrderType, file.OrderTypeId, file.OrderTypeName, loc.OrderTypes);
        // If the user already changed the order type locally, only the sent type fields take the
        // loaded values.
        TakingUi typed = current.OrderTypeChanged
            ? current with { SentOrderType = orderType, SentCustomOrderType = customType }
            : current with
            {
                OrderType = orderType,
                CustomOrderType = customType,
                SentOrderType = orderType,
                SentCustomOrderType = customType
            };
        // Guest counts that are null, zero or negative become null.
        int? guests = file.Guests is > 0 ? file.Guests : null;

        // For a draft, loaded lines go to `SentLines`, and local notes, guests and tab name win
        // over the file's. Otherwise `Lines` and `Guests` are replaced outright.
        Taking.Value = draft
            ? typed with
            {
                SentLines = Ticket.FromOrder(file),
                SentNotes = file.Notes,
                OrderNotes = typed.OrderNotes ?? file.Notes,
                SentGuests = guests,
                Guests = typed.Guests ?? guests,
                SentTabName = file.TabName,
                TabName = typed.TabName ?? file.TabName,
                Handoff = OrderHandoff.Of(file)
            }
            : typed with
            {
                Lines = Ticket.FromOrder(file),
                Guests = guests,
                SentTabName = file.TabName,
                TabName = typed.TabName ?? file.TabName,
                Handoff = OrderHandoff.Of(file)
            };
        // A blank or whitespace scheduled time is stored as null.
        Taking.Value = T with { ScheduledFor = string.IsNullOrWhiteSpace(file.DineIn?.ScheduledFor) ? null : file.DineIn!.ScheduledFor };

        // T is reread so the auto-release check sees the order type and lines just loaded.
        TakingUi loaded = T;
        PreorderContext? pre = loaded.Preorder;
        if (pre is not null && ReservationPreorder.ShouldAutoRelease(pre.Reservation, loaded.OrderType, loaded.SavedLines))
        {
            ReleasePreorder(true);
        }
    }

    /// <summary>
    /// Only the taking location whose id matches and that has PointRules changes. A null `active`
    /// is stored as null.
    /// </summary>
    private void ApplyMenuPeriodOverride(string locationId, MenuPeriodOverride? active)
    {
        SetTaking(x => x.Location is { } location ? x with { Location = withOverride(location) } : x);

        LocationInfo withOverride(LocationInfo l) =>
            l.Id == locationId && l.PointRules is { } rules
                ? l with { PointRules = rules with { MenuPeriodOverride = active } }
                : l;
    }

    /// <summary>
    /// Records the open time as Unix milliseconds from `_time` and clears
    /// `ScheduledDiscountDismissed`.
    /// </summary>
    private void StampOpenedNow() =>
        SetTaking(x => x with { OpenedAtMs = _time.GetUtcNow().ToUnixTimeMilliseconds(), ScheduledDiscountDismissed = false });
}
