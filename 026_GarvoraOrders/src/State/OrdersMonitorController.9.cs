using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Garvora.Core.Models;

namespace Garvora.Orders.State;

/// <summary>
/// Host-neutral policy for one host's live Garvora orders monitor. The host owns the
/// organisation, the consumer role and the slot, and hands them in through the section
/// this controller is given; the flags say what reality about the host stays
/// conditional.
/// </summary>
public sealed record OrdersMonitorOptions(
    bool ShowsOrdersAwaitingAcceptance = false,
    bool PollWhenNoLiveFeed = true,
    bool ConfirmWithCanon = true,
    bool CheckWriterTrust = true,
    // Whether a rejected action is recorded rather than only flashed. A host must
    // earn this rather than inherit the conservative failure flag, because a host
    // whose failure result is merely uncertain would otherwise record an event the
    // tracker had closed - and record it as a rejection.
    bool PersistRejectedActions = false);

/// <summary>
/// One live monitor of the orders for one host: polling cadence, the failure
/// model, what may show while no writer can be vouched, staff-access learning,
/// the phone-over barrier, and the actions that write into an order.
///
/// The safety here is the same reasoning every host shares and each cost real
/// incidents to learn: a feed is trusted only while a connection is vouched
/// live or a read was clean; a rejection reverts rather than recording; a
/// writer without sign-in is nothing; and "wants the listing gone" turns on a
/// presentation signal, never on "the snapshot retains a closed order".
///
/// What a host supplies: nothing about one order's memory of another, and
/// nothing of another host's rejection workflow.
/// </summary>
public sealed partial class OrdersMonitorController : IAsyncDisposable
{
    public async Task FireCourseAsync(OrderSummary o, IReadOnlyList<string> lineIds)
    {
        // Duplicate ids collapse; an empty selection returns before anything is marked or sent.
        var ids = lineIds.Distinct().ToList();
        if (ids.Count == 0) return;

        var set = ids.ToHashSet();
        var open = Detail.Order is { } held
            && string.Equals(held.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)
            ? held : null;
        // Captured before the held mark is applied, keyed by line id with the first item kept on
        // duplicates; empty when another order is open, leaving the revert nothing to restore
        // from.
        var before = open?.Items.Where(i => set.Contains(i.LineId))
            .GroupBy(i => i.LineId).ToDictionary(g => g.Key, g => g.First())
            ?? new Dictionary<string, OrderItem>();
        // The held mark carries an expiry of now plus the override TTL, so a request that never
        // settles cannot leave lines held indefinitely.
        var held0 = new ItemHeldOverride(false, NowMs + ItemOverrideTtlMs);
        SetDetail(c => c with { Held = c.Held with { Items = c.Held.Items with { Items = c.Held.Items.SetMany(set, held0) } } });

        SignalResult res;
        if (!await EnsureWriterTrustAsync())
        {
            // Without staff sign-in the request is never sent; the callback strips the held marks
            // and a failed result carries the warning.
            NoteNoStaffAccess(o, () => SetDetail(c => c with { Held = c.Held with { Items = c.Held.Items with { Items = c.Held.Items.RemoveMany(set) } } }));
            res = new SignalResult(false, "failed", null, Strings["StaffAccessWarning"], null);
        }
        else
        {
            res = await Actions.FireCourseAsync(OrderFolder(o.LocationId), o.OrderId, ids);
        }

        var flash = HandleResult(res, Strings["FlashCourseFired"]);
        // On success the expiring mark is swapped for one built without the TTL argument.
        if (res.Success) SetDetail(c => UntilLifted(c with { Held = c.Held with { Items = c.Held.Items with { Items = c.Held.Items.SetMany(set, static () => new ItemHeldOverride(false)) } } }, o, false));
        else RevertItems(ids, before, flash);
    }
}
