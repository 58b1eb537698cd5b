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
}
