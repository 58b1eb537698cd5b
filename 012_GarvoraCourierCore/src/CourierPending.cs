using System;
using System.Collections.Generic;
using Garvora.Auth.Canon;
using Garvora.Delivery.Models;

namespace Garvora.Courier.Core;

public static class CourierPending
{
    public enum Kind { Take, Pickup, Return, Paid, Deliver }

    /// <summary>The command id plus exactly the lifecycle context the owner submitted.
    /// Send start does not retire it; only the owning send can settle or retire it.</summary>
    public sealed record CommandContext(
        string? CourierSub,
        string? TakenAt,
        string? ExpectedPaidMethod,
        string? CommandId)
    {
        /// <summary>
        /// Each call mints a fresh GUID command id, so two contexts built from identical courier
        /// and taken_at values still differ under record equality and never count as the same
        /// command.
        /// </summary>
        public CommandContext(string? courierSub, string? takenAt, string? expectedPaidMethod = null)
            : this(courierSub, takenAt, expectedPaidMethod, Guid.NewGuid().ToString())
        {
        }
    }

    /// <summary>One pending courier action: the order snapshot, what was fired, and on what
    /// context. <c>Sending</c> marks an open request window; confirmation and settlement
    /// wait until SendFinished.</summary>
    public sealed record Entry(
        CourierOrder Order,
        Kind Kind,
        CommandContext Context,
        bool PaymentUnchecked = false,
        bool PaymentRejected = false,
        bool Sending = false);

    /// <summary>The only interpretation of delivery-context identity. A missing taken_at on
    /// either side is treated as the same assignment.</summary>
    public static bool SameContext(CommandContext a, CommandContext b)
    {
        if (a.CourierSub != b.CourierSub) return false;
        // A blank taken_at on either side, for example a snapshot fetched before the assignment
        // time was known, counts as a match, so only a courier mismatch or two differing non-blank
        // values separate contexts.
        if (string.IsNullOrWhiteSpace(a.TakenAt) || string.IsNullOrWhiteSpace(b.TakenAt)) return true;
        return a.TakenAt == b.TakenAt;
    }

    /// <summary>Only a pending entry retained by the same delivery context blocks.
    /// Wall-clock time is never used as authorization.</summary>
    public static bool Blocks(Entry? pending, CommandContext now)
        => pending is not null && SameContext(pending.Context, now);

    /// <summary>
    /// Take is judged on claimability of both snapshots and an unassigned or self-assigned live
    /// order; every other kind requires the courier to own both snapshots and the live assignment
    /// time to match.
    /// </summary>
    public static bool CanAct(
        CourierOrder order,
        CourierOrder live,
        CommandContext context,
        Kind kind)
    {
        var courier = context.CourierSub;
        if (string.IsNullOrWhiteSpace(courier)) return false;
        if (order.OrderId != live.OrderId || order.Domain != live.Domain) return false;
        if (kind == Kind.Take)
            return CourierFeed.Claimable(order.Status)
                && CourierFeed.Claimable(live.Status)
                && (string.IsNullOrWhiteSpace(live.CourierSub) || live.CourierSub == courier);
        if (order.CourierSub != courier || live.CourierSub != courier) return false;
        // Compares the context against itself carrying the live courier and taken_at, so a
        // reassignment after the order was read makes the action invalid.
        if (!SameContext(context, context with { CourierSub = live.CourierSub, TakenAt = live.TakenAt })) return false;
        // Only ready statuses and "delivering" allow post-take actions; anything else rejects
        // them.
        if (!CourierFeed.ReadyStatuses.Contains(live.Status) && live.Status != "delivering") return false;
        // Return is refused once the live order records a pickup time.
        if (kind == Kind.Return && !string.IsNullOrWhiteSpace(live.PickedUpAt)) return false;
        // Money-bearing actions require the COD plan, currency and payment method to be unchanged
        // since the snapshot; payment method compares trimmed and case-insensitive, with null
        // equal to empty.
        if ((kind is Kind.Paid or Kind.Deliver) && (
            live.CodCollectionPlan() != order.CodCollectionPlan()
            || live.Currency != order.Currency
            || (live.PaymentMethod?.Trim().ToLowerInvariant() ?? "")
                != (order.PaymentMethod?.Trim().ToLowerInvariant() ?? "")))
            return false;
        // A declared paid method must be a courier-handled money method and the live order must
        // still plan collection.
        if ((kind is Kind.Paid or Kind.Deliver) && context.ExpectedPaidMethod is not null
            && (!CourierMoneyMethods.Contains(context.ExpectedPaidMethod)
                || live.CodCollectionPlan() is not CodCollection.Collect))
            return false;
        // Paid is valid only with a declared paid method; other kinds pass once the checks above
        // hold.
        return kind != Kind.Paid || context.ExpectedPaidMethod is not null;
    }

    /// <summary>The canon verdict for a non-delivery action, or null if the kind or actor
    /// cannot be verified.</summary>
    public static System.Func<OrderFile, CanonVerdict>? SimpleVerdict(Kind kind, CommandContext context)
        => kind switch
        {
            Kind.Take when context.CourierSub is { } sub => det => CourierCanon.TakeVerdict(det, sub),
            Kind.Pickup when context.CourierSub is { } sub => det => CourierCanon.PickedUpVerdict(det, sub),
            Kind.Return when context.CourierSub is { } sub => det => CourierCanon.ReturnedVerdict(det, sub),
            Kind.Paid => det => CourierCanon.CodPaidVerdict(det, context.ExpectedPaidMethod),
            _ => null,
        };

    /// <summary>
    /// Case-sensitive set, so an expected method must already be in this exact lower-case form.
    /// </summary>
    private static readonly HashSet<string> CourierMoneyMethods =
        new() { "cash", "card-on-delivery" };
}
