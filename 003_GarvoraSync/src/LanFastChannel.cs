namespace Garvora.Sync;

/// <summary>
/// Whole-LAN request/decision capsule for what an admin-LAN device does while
/// it believes it is on the LAN (master desktop). Pure functions, no I/O.
///
/// Decisions, from the spec:
///
/// 1. Order overlay — a LAN-pending entry shown as a card overlay stays while
///    the authoritative cloud order status does not contradict it. If the
///    cloud canon (NEWER orderRevision than the entry's base revision) shows
///    an admin transition to a DIFFERENT status (rejected, assigned, or any
///    status the device did not request), the overlay yields to cloud AND the
///    caller MUST log the divergence so it is diagnosable.
///
/// 2. Claim race — two drivers claim while on LAN. The local pick is cleared
///    once a cloud accept event for the same order arrives; a different canon
///    winner is flagged as divergence.
///
/// 3. Chat — one logical message has two ids (LAN ev-N, cloud evt-*); both
///    clients de-dup by client_msg_id at display time only. Raw ids remain
///    visible to diagnostics.
///
/// 4. Ephemeral clock — when cloud is reachable for an order, prefer CLOUD
///    canon (time + revision, NEVER desktop wall clock). LAN ephemeral is the
///    fallback when cloud is unreachable or before the cloud revision is newer.
///
/// Grace handling: any LAN-pending or LAN-applied entry waits for cloud canon
/// up to reconcileGraceMs of time while cloud is reachable.
/// When cloud is unreachable the device keeps showing LAN state (offline path).
/// </summary>
public static class LanFastChannel
{
    /// <summary>Grace period before unconfirmed LAN state is reconciled against the cloud canon.</summary>
    public const long ReconcileGraceMs = 15_000;

    /// <summary>One LAN overlay (pending or applied) vs cloud canon.</summary>
    public sealed record OrderEntryInput(
        string Op,
        LanEntryState State,
        long BaseRev,
        string TargetStatus,
        long ArrivedAtMs);

    public sealed record OrderCanonInput(
        long OrderRevision,
        string Status,
        IReadOnlyCollection<string> AppliedOperationIds);

    public sealed record OrderOverlayDecision(
        bool ApplyOverlay,
        bool Diverged,
        string Reason);

    /// <summary>Whether a LAN-pending overlay yields to the authoritative order canon.</summary>
    public static OrderOverlayDecision EvaluateOrderOverlay(
        bool cloudOnline,
        long nowMs,
        OrderEntryInput entry,
        OrderCanonInput canon,
        long reconcileGraceMs = ReconcileGraceMs)
    {
        // A rejected entry never keeps its overlay and always counts as divergence, whatever the
        // canon says.
        if (entry.State == LanEntryState.Rejected)
            return new OrderOverlayDecision(ApplyOverlay: false, Diverged: true, Reason: "rejected");

        // Checked before any revision test, so a confirmed operation drops its overlay without
        // ever being reported as diverged.
        if (canon.AppliedOperationIds.Contains(entry.Op))
            return new OrderOverlayDecision(ApplyOverlay: false, Diverged: false, Reason: "operation_id");

        // A newer canon that already shows the requested status means the cloud agrees. An empty
        // target status never matches, so such entries can only leave through the grace timeout.
        if (canon.OrderRevision > entry.BaseRev &&
            !string.IsNullOrEmpty(entry.TargetStatus) &&
            string.Equals(canon.Status, entry.TargetStatus, StringComparison.OrdinalIgnoreCase))
        {
            return new OrderOverlayDecision(ApplyOverlay: false, Diverged: false, Reason: "canon_revision");
        }

        // A newer canon with a different status keeps the overlay until grace runs out. For
        // example, arrived at 1000 with now at 16000 gives 15000 ≥ 15000, so it times out. While
        // offline it never times out.
        if (cloudOnline && canon.OrderRevision > entry.BaseRev && nowMs - entry.ArrivedAtMs >= reconcileGraceMs)
            return new OrderOverlayDecision(ApplyOverlay: false, Diverged: true, Reason: "reconcile_timeout");

        return new OrderOverlayDecision(
            ApplyOverlay: true,
            Diverged: false,
            Reason: cloudOnline ? "pending_cloud_confirm" : "offline_overlay");
    }

    /// <summary>A LAN-applied row may linger only until cloud canon names the operation.</summary>
    public static bool ShouldKeepAppliedUntilCanon(
        LanEntry entry,
        long arrivedAtMs,
        long nowMs,
        OrderCanonInput? canon,
        bool cloudOnline,
        long reconcileGraceMs = ReconcileGraceMs)
    {
        // Only applied rows linger. Pending and rejected rows return false here.
        if (entry.State != LanEntryState.Applied)
            return false;

        // A null canon skips this check, so only the grace window decides.
        if (canon is not null && canon.AppliedOperationIds.Contains(entry.OperationId))
            return false;

        // An offline device keeps the row with no time limit. Online, it is kept only while under
        // grace: arrived at 1000 and now at 15999 keeps it, 16000 drops it.
        return !cloudOnline || nowMs - arrivedAtMs < reconcileGraceMs;
    }

    /// <summary>LAN-local winner pick before cloud accept event arrives.</summary>
    public sealed record LocalClaimInput(
        string OrderId,
        string WinnerSub,
        string WinnerName);

    /// <summary>Canon accept event from cloud.</summary>
    public sealed record CloudAcceptConflictInput(
        string Type,
        string OrderId,
        string AcceptedBySub,
        string AcceptedByName);

    public sealed record ClaimConflictDecision(
        bool ClearClaim,
        bool Diverged,
        string? CanonWinnerSub);

    /// <summary>
    /// Clear a local LAN claim when a canon accept arrives for the same order;
    /// flag divergence when the canon winner differs from the local pick.
    /// </summary>
    public static ClaimConflictDecision EvaluateClaimConflict(
        LocalClaimInput localClaim,
        CloudAcceptConflictInput cloudEvent)
    {
        // Order ids compare case-insensitively, but winner subs compare ordinally, so case matters
        // there.
        var sameOrder = string.Equals(cloudEvent.OrderId, localClaim.OrderId, StringComparison.OrdinalIgnoreCase);
        var otherWinner = sameOrder && !string.Equals(cloudEvent.AcceptedBySub, localClaim.WinnerSub, StringComparison.Ordinal);
        return new ClaimConflictDecision(
            ClearClaim: sameOrder,
            Diverged: otherWinner,
            CanonWinnerSub: cloudEvent.AcceptedBySub);
    }

    public sealed record ChatEventInput(
        string Source, // lan | cloud
        string ClientMsgId,
        string Id,
        string Ts,
        string Text);

    public sealed record MergedChatBubble(
        string ClientMsgId,
        string Id,
        string DeliveredVia,
        string Ts,
        string Text);

    /// <summary>De-dup display bubbles by client_msg_id; a cloud copy replaces the earlier one.</summary>
    public static IReadOnlyList<MergedChatBubble> MergeChatBubbles(
        IEnumerable<ChatEventInput> events)
    {
        // Holds first-seen positions, so a later cloud replacement never moves a bubble.
        var order = new List<string>();
        var byId = new Dictionary<string, MergedChatBubble>(StringComparer.Ordinal);

        foreach (var ev in events)
        {
            // The first copy seen starts the bubble whatever its source. ClientMsgId must not be
            // null because it is a dictionary key.
            if (!byId.TryGetValue(ev.ClientMsgId, out var existing))
            {
                order.Add(ev.ClientMsgId);
                byId[ev.ClientMsgId] = new MergedChatBubble(
                    ev.ClientMsgId,
                    ev.Id,
                    ev.Source,
                    ev.Ts,
                    ev.Text);
                continue;
            }

            // A LAN copy arriving after the first is ignored. Each further cloud copy overwrites
            // the bubble, so the last cloud copy wins.
            if (ev.Source == "cloud")
            {
                byId[ev.ClientMsgId] = existing with
                {
                    Id = ev.Id,
                    DeliveredVia = "cloud",
                    Ts = ev.Ts,
                    Text = ev.Text
                };
            }
        }

        return order.Select(id => byId[id]).ToList();
    }

    public sealed record EphemeralStamp(
        long Rev,
        long At,
        long ArrivedAtMs = 0);

    public sealed record EphemeralReconcileDecision(
        string UseSource, // lan | cloud
        bool Diverged);

    /// <summary>
    /// Cloud wins by monotonic revision/time.
    /// LAN ephemeral only while the cloud stamp is not newer and cloud is
    /// unreachable or the grace period has not run out.
    /// Never uses desktop wall clock as canon.
    /// </summary>
    public static EphemeralReconcileDecision ReconcileEphemeral(
        bool cloudOnline,
        long nowMs,
        EphemeralStamp lan,
        EphemeralStamp cloud,
        long reconcileGraceMs = ReconcileGraceMs)
    {
        // On equal revisions cloud wins ties on At. With lan (5, 100) and cloud (5, 100), cloud is
        // used.
        var cloudNewer = cloud.Rev > lan.Rev || (cloud.Rev == lan.Rev && cloud.At >= lan.At);
        if (cloudNewer)
            return new EphemeralReconcileDecision(UseSource: "cloud", Diverged: false);

        // If ArrivedAtMs is left at its default 0, grace counts as expired at once while online.
        if (cloudOnline && nowMs - lan.ArrivedAtMs >= reconcileGraceMs)
            return new EphemeralReconcileDecision(UseSource: "cloud", Diverged: true);

        return new EphemeralReconcileDecision(UseSource: "lan", Diverged: false);
    }
}
