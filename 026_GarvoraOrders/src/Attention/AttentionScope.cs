using Garvora.Core.Models;

namespace Garvora.Orders.Attention;

/// <summary>The single source of truth for "is this waiter's". Combines BO's per-order
/// <c>waiter_sub</c> with the waiter's own tables and the set of tables assigned to anyone.
/// Mutes are deliberately NOT part of it. Pure (Garvora rule #2).</summary>
public static class AttentionScope
{
    /// <summary>Whose a row is. <c>Mine</c> when BO's per-order <c>waiter_sub</c> is this waiter,
    /// or the table is one of their tables. <c>Unassigned</c> when the order has no assignee and
    /// its table is missing or not assigned to anyone. Everything else is <c>Others</c>.
    /// Unscoped always resolves <c>Mine</c>.</summary>
    public static Ownership Resolve(ScopeContext ctx, string? waiterSub, string? qrCode)
    {
        // Unscoped viewers (monitor mode, non-waiters, or no known sub) see every row as their
        // own, so nothing is ever hidden from them.
        if (!ctx.Scoped) return Ownership.Mine;

        // Blank or whitespace ids count as absent, so an empty waiter_sub cannot match an empty
        // MySub and a blank QR code never hits a table set.
        var sub = string.IsNullOrWhiteSpace(waiterSub) ? null : waiterSub;
        var qr  = string.IsNullOrWhiteSpace(qrCode)    ? null : qrCode;

        // BO's per-order assignment, or one of my own tables.
        if (sub != null && sub == ctx.MySub) return Ownership.Mine;
        // Null table sets mean "no tables", never a match; the table path claims an order even
        // when BO assigned it to someone else.
        if (qr  != null && ctx.MyTables?.Contains(qr) == true) return Ownership.Mine;

        // No assignee, and no table that anyone is assigned to: nobody answers for it.
        if (sub == null && (qr == null || ctx.AssignedTables?.Contains(qr) != true))
            return Ownership.Unassigned;

        // Reached when another waiter is assigned, or when the table belongs to someone else's
        // set.
        return Ownership.Others;
    }

    /// <summary>Whether a row of this kind, resolved owner, may surface. <c>OtherUpdate</c> never
    /// alerts. A row owned by someone else alerts only when the waiter asked for
    /// <c>NotifyAll</c>; Mine / Unassigned always do. Pure (Garvora rule #2).</summary>
    public static bool ShouldAlert(ScopeContext ctx, AttentionKind kind, Ownership ownership) =>
        kind != AttentionKind.OtherUpdate && (ownership != Ownership.Others || ctx.NotifyAll);

    /// <summary>Convenience: resolve then alert in one call.</summary>
    public static bool ShouldAlert(ScopeContext ctx, AttentionKind kind, string? waiterSub, string? qrCode) =>
        ShouldAlert(ctx, kind, Resolve(ctx, waiterSub, qrCode));
}
