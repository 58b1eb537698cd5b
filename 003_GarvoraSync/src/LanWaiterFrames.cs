#nullable enable
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Sync;

/// <summary>
/// LAN waiter mesh v1 — cloud-shaped JSON frames (<c>lan-waiter-wire.json</c>), ported from
/// <c>lan-waiter-frames.ts</c> / <c>lan-waiter-pii.ts</c>.
/// </summary>
public static class LanWaiterFrames
{
    // --- frame types ---
    public const string TypeOrderAcceptClaim = "order.accept.claim";
    public const string TypeHallPatch = "hall.patch";
    public const string TypeStoplistPatch = "stoplist.patch";
    public const string TypeWaiterPresence = "waiter.presence";
    public const string TypeChatMsg = "chat.msg";
    public const string TypeReservationSnap = "reservation.snap";
    public const string TypeTicketDelta = "ticket.delta";
    public const string TypePiiShare = "pii.share";
    /// <summary>
    /// Not listed in IsWaiterEphemeralType or MaxBytesFor, so WithinSizeLimit always rejects a
    /// frame of this type.
    /// </summary>
    public const string TypeReservationStatusSet = "reservation.status.set";

    /// <summary>Reject frames whose <c>@at</c> is this far ahead of the local clock (ms).</summary>
    public const long MaxFutureSkewMs = 120_000L;
    /// <summary>Claim and LWW freshness window (ms).</summary>
    public const long ClaimTtlMs = 60_000L;

    /// <summary>Presence TTL bounds (seconds), clamped on ingest.</summary>
    public const int PresenceMinTtlSec = 10;
    public const int PresenceMaxTtlSec = 300;
    public const int PresenceDefaultTtlSec = 120;

    /// <summary>Chat drain window for <c>clientCreatedAt</c> clamping.</summary>
    public const long ChatOfflineWindowSec = 604_800; // 7 days
    /// <summary>Reject chat with <c>clientCreatedAt</c> more than this far ahead (seconds).</summary>
    public const long ChatFutureSkewSec = 120;

    /// <summary>
    /// Counted in Unicode runes, not UTF-16 chars, so an emoji built from a surrogate pair counts
    /// once.
    /// </summary>
    public const int ChatMaxTextRunes = 4000;
    public const int ChatMaxMentions = 20;

    /// <summary>Global stoplist item cap.</summary>
    public const int MaxStoplistItems = 500;
    /// <summary>Reservation-snap per-frame cap.</summary>
    public const int MaxReservationSnapItems = 300;
    /// <summary>Per-origin dedup window width.</summary>
    public const int TicketDeltaWindowPerOrigin = 256;

    // Per-location chat ring caps (design §9).
    public const int ChatLocRingMax = 200;
    public const int ChatDmPairRingMax = 50;
    public const long ChatRingTtlMs = 86_400_000L; // 24h

    // Per-frame byte caps (reject before side effects). Codec belt exists separately.
    public const int MaxClaimBytes = 4 * 1024;
    public const int MaxHallPatchBytes = 64 * 1024;
    public const int MaxStoplistPatchBytes = 32 * 1024;
    public const int MaxPresenceBytes = 2 * 1024;
    public const int MaxChatMsgBytes = 16 * 1024;
    public const int MaxReservationSnapBytes = 128 * 1024;
    public const int MaxTicketDeltaBytes = 16 * 1024;
    public const int MaxPiiShareBytes = 32 * 1024;

    /// <summary>
    /// Exactly the eight types that have a byte cap in MaxBytesFor.
    /// </summary>
    public static bool IsWaiterEphemeralType(string? t) => t switch
    {
        TypeOrderAcceptClaim or TypeHallPatch or TypeStoplistPatch or TypeWaiterPresence or
            TypeChatMsg or TypeReservationSnap or TypeTicketDelta or TypePiiShare => true,
        _ => false,
    };

    public static int MaxBytesFor(string? t) => t switch
    {
        TypeOrderAcceptClaim => MaxClaimBytes,
        TypeHallPatch => MaxHallPatchBytes,
        TypeStoplistPatch => MaxStoplistPatchBytes,
        TypeWaiterPresence => MaxPresenceBytes,
        TypeChatMsg => MaxChatMsgBytes,
        TypeReservationSnap => MaxReservationSnapBytes,
        TypeTicketDelta => MaxTicketDeltaBytes,
        TypePiiShare => MaxPiiShareBytes,
        _ => 0,
    };

    public static bool WithinSizeLimit(string? t, JsonObject msg)
    {
        var max = MaxBytesFor(t);
        // Unknown types get a cap of 0 and always fail. The count is the UTF-8 size of the frame
        // as re-serialized here, not the bytes as received.
        return max > 0 && System.Text.Encoding.UTF8.GetByteCount(LanJson.Write(msg)) <= max;
    }

    /// <summary>True when the peer's last hello advertised waiter-mesh support.</summary>
    public static bool CanSendWaiterFrame(IReadOnlyCollection<string>? peerCaps)
        => peerCaps is not null && peerCaps.Contains("waiter-mesh-v1");

    // ------------------------------------------------------------------ freshness

    /// <summary>
    /// Decide whether a mesh frame may be applied. Mirrors cloud <c>isMeshCollectionFrameFresh</c>:
    /// wrong location → forward only; future <c>@at</c> beyond skew → blocked; otherwise LWW by stamp.
    /// </summary>
    public static FreshnessDecision CheckFreshness(
        string expectedLoc,
        string? incomingLoc,
        LanWaiterStamp? current,
        LanWaiterStamp incoming,
        long nowMs,
        long maxFutureSkewMs = MaxFutureSkewMs)
    {
        // Ordinal and case-sensitive; a null incoming location never matches. Location is tested
        // first, so a frame that is both foreign and too far ahead reports wrong_location.
        if (!string.Equals(incomingLoc, expectedLoc, StringComparison.Ordinal))
            return new FreshnessDecision(false, "wrong_location");
        // The boundary is inclusive. With now 1_000_000 and skew 120_000, At 1_120_000 is allowed
        // and 1_120_001 is blocked.
        if (incoming.At > nowMs + maxFutureSkewMs)
            return new FreshnessDecision(false, "future_skew");
        if (current is null)
            return new FreshnessDecision(true);
        // An equal stamp counts as stale, so a redelivered frame is not applied twice.
        return incoming > current.Value ? new FreshnessDecision(true) : new FreshnessDecision(false, "stale");
    }

    /// <summary>
    /// Reason is null whenever Apply is true.
    /// </summary>
    public sealed record FreshnessDecision(bool Apply, string? Reason = null);

    // ------------------------------------------------------------------ authority

    /// <summary>Whether a section set grants order.accept authority (cloud waiter algebra).</summary>
    public static bool HasOrderRight(IReadOnlyCollection<string>? sections)
        => sections is not null && sections.Any(s => s is "orders" or "pos" or "*");

    /// <summary>Local accept/reject claim intent while the order is still <c>placed</c>.</summary>
    public sealed record OrderAcceptClaim(
        string Loc,
        string OrderId,
        string Domain,
        string Action,
        string BySub,
        string ByName,
        string ByApp,
        long OrderRev,
        long At,
        string Origin,
        long Seq)
    {
        /// <summary>
        /// Claims carry no revision, so Rev is pinned to 0 and only At, Origin and Seq vary between
        /// claims.
        /// </summary>
        public LanWaiterStamp Stamp => new(Rev: 0, At, Origin, Seq);

        public JsonObject ToJson() => new()
        {
            ["t"] = TypeOrderAcceptClaim,
            ["loc"] = Loc,
            ["orderId"] = OrderId,
            ["domain"] = Domain,
            ["action"] = Action,
            ["by"] = new JsonObject { ["sub"] = BySub, ["name"] = ByName, ["app"] = ByApp },
            ["orderRev"] = OrderRev,
            ["at"] = At,
            ["origin"] = Origin,
            ["seq"] = Seq,
        };

        public static OrderAcceptClaim? FromJson(JsonObject o)
        {
            // A missing "t" is accepted; only a present, different type is refused. Every FromJson
            // below follows the same rule.
            if (JsonText.Str(o, "t") is { } t && t != TypeOrderAcceptClaim)
                return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (JsonText.Str(o, "orderId") is not { Length: > 0 } oid) return null;
            // An absent action means accept. Any other value rejects the whole frame.
            var action = JsonText.Str(o, "action") ?? "accept";
            if (action is not ("accept" or "reject")) return null;
            if (o["by"] is not JsonObject by) return null;
            if (JsonText.Str(by, "sub") is not { Length: > 0 } sub) return null;
            if (LanJson.LanLong(o, "at") is not { } at) return null;
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            return new OrderAcceptClaim(
                loc,
                oid,
                JsonText.Str(o, "domain") ?? "",
                action,
                sub,
                JsonText.Str(by, "name") ?? "",
                JsonText.Str(by, "app") ?? "",
                LanJson.LanLong(o, "orderRev") ?? 0,
                at,
                origin,
                seq);
        }
    }

    /// <summary>
    /// Pairing for one order in an inbound claim window. <paramref name="SenderSub"/> comes from the
    /// relay envelope (not trusted in body); <paramref name="SenderSections"/> are the last scopes the
    /// sender advertised to this host on the pairing link.
    /// </summary>
    public sealed record ClaimCandidate(
        string SenderSub,
        IReadOnlyCollection<string> SenderSections,
        OrderAcceptClaim Frame);

    /// <summary>
    /// Resolve the in-flight claim for one order. Only <c>placed</c> orders may be claimed; the
    /// lexicographically lowest stamp wins among fresh claims with order.accept authority.
    /// </summary>
    public static ClaimResolution ResolveClaims(
        string locationId,
        string? orderStatus,
        long nowMs,
        IEnumerable<ClaimCandidate> claims,
        long claimTtlMs = ClaimTtlMs,
        long maxFutureSkewMs = MaxFutureSkewMs)
    {
        // Case-insensitive, and a null status never matches. No winner means SilenceRing is false.
        if (!string.Equals(orderStatus, "placed", StringComparison.OrdinalIgnoreCase))
            return new ClaimResolution(null, false);

        OrderAcceptClaim? winner = null;
        foreach (var (senderSub, sections, c) in claims)
        {
            // Authority comes from the sections paired with the sender, never from the claim body.
            if (!HasOrderRight(sections)) continue;
            if (c.Loc != locationId) continue;
            // A claim counts only when its body sub equals the envelope sender.
            if (c.BySub != senderSub) continue;
            if (c.At > nowMs + maxFutureSkewMs) continue;
            // Age at or beyond the TTL drops the claim. With now 100_000 and TTL 60_000, At 40_000
            // is dropped and At 40_001 counts. Claims slightly in the future pass with a negative
            // age.
            if (nowMs - c.At >= claimTtlMs) continue;
            // The comparison is strict, so among equal stamps the first one enumerated wins.
            // Otherwise input order does not matter.
            if (winner is null || c.Stamp < winner.Stamp)
                winner = c;
        }
        // SilenceRing is true exactly when some claim won.
        return new ClaimResolution(winner?.BySub, winner is not null, winner);
    }

    /// <summary>Result of LWW claim resolution for one order.</summary>
    public sealed record ClaimResolution(string? WinnerSub, bool SilenceRing, OrderAcceptClaim? Winner = null);

    // ------------------------------------------------------------------ hall / stoplist / presence

    public sealed record HallPatch(
        string Loc,
        long Rev,
        long At,
        string Origin,
        long Seq,
        JsonObject? Assignments,
        JsonObject? Hall)
    {
        public LanWaiterStamp Stamp => new(Rev, At, Origin, Seq);

        public JsonObject ToJson()
        {
            var o = new JsonObject
            {
                ["t"] = TypeHallPatch,
                ["loc"] = Loc,
                ["rev"] = Rev,
                ["at"] = At,
                ["origin"] = Origin,
                ["seq"] = Seq,
            };
            // Cloned because a System.Text.Json node can have only one parent. Attaching the
            // record's own node would throw, or would tie the frame to the record.
            if (Assignments is not null) o["assignments"] = Assignments.DeepClone();
            if (Hall is not null) o["hall"] = Hall.DeepClone();
            return o;
        }

        public static HallPatch? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypeHallPatch) return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (LanJson.LanLong(o, "at") is not { } at) return null;
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            // A missing rev means 0. A negative rev rejects the frame.
            var rev = LanJson.LanLong(o, "rev") ?? 0L;
            if (rev < 0) return null;
            // A non-object assignments or hall value is quietly treated as absent rather than
            // rejecting the frame.
            var asn = o["assignments"] as JsonObject;
            var hall = o["hall"] as JsonObject;
            return new HallPatch(loc, rev, at, origin, seq,
                asn?.DeepClone() as JsonObject, hall?.DeepClone() as JsonObject);
        }
    }

    public sealed record StoplistItem(string ItemId, bool Stopped, string? Until, string Scope);

    public sealed record StoplistPatch(
        string Loc,
        long Rev,
        long At,
        string Origin,
        long Seq,
        IReadOnlyList<StoplistItem> Items)
    {
        public LanWaiterStamp Stamp => new(Rev, At, Origin, Seq);

        public JsonObject ToJson()
        {
            var items = new JsonArray();
            foreach (var it in Items)
            {
                var row = new JsonObject
                {
                    ["itemId"] = it.ItemId,
                    ["stopped"] = it.Stopped,
                    ["scope"] = it.Scope,
                };
                if (it.Until is not null) row["until"] = it.Until;
                items.Add(row);
            }
            return new JsonObject
            {
                ["t"] = TypeStoplistPatch,
                ["loc"] = Loc,
                ["rev"] = Rev,
                ["at"] = At,
                ["origin"] = Origin,
                ["seq"] = Seq,
                ["items"] = items,
            };
        }

        public static StoplistPatch? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypeStoplistPatch) return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (LanJson.LanLong(o, "at") is not { } at) return null;
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            if (o["items"] is not JsonArray arr) return null;
            var rev = LanJson.LanLong(o, "rev") ?? 0L;
            if (rev < 0) return null;
            // The cap is checked on the raw array, so malformed rows still count toward the 500.
            if (arr.Count > MaxStoplistItems) return null;
            var list = new List<StoplistItem>(arr.Count);
            foreach (var node in arr)
            {
                // Bad rows are skipped one by one; they do not reject the frame.
                if (node is not JsonObject io) continue;
                if (JsonText.Str(io, "itemId") is not { Length: > 0 } itemId) continue;
                var scope = JsonText.Str(io, "scope") ?? "location";
                if (scope is not ("location" or "global")) continue;
                // A row without "stopped" reads as not stopped, which re-opens the item.
                list.Add(new StoplistItem(itemId, LanJson.LanBool(io, "stopped") ?? false,
                    JsonText.Str(io, "until"), scope));
            }
            return new StoplistPatch(loc, rev, at, origin, seq, list);
        }
    }

    /// <summary>Per-entity LWW row inside <see cref="EffectiveStoplist"/>.</summary>
    public sealed record StoplistEntryState(LanWaiterStamp Stamp, StoplistItem Item);

    /// <summary>
    /// Merge stoplist patches at <paramref name="locationId"/> into an effective stopped flag per item.
    /// Per-entity LWW by stamp (design §8.2 Gap 1) — not whole-replace.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> EffectiveStoplist(
        string locationId,
        long nowMs,
        IEnumerable<StoplistPatch> frames,
        long maxFutureSkewMs = MaxFutureSkewMs)
    {
        var items = new Dictionary<string, StoplistEntryState>(StringComparer.Ordinal);
        foreach (var f in frames)
        {
            // No TTL applies here. Any non-future frame at this location takes part, however old.
            if (f.Loc != locationId) continue;
            if (f.At > nowMs + maxFutureSkewMs) continue;
            var stamp = f.Stamp;
            foreach (var it in f.Items)
            {
                // Every row in a frame shares the frame's stamp. An item is replaced only by a
                // strictly newer stamp, so ties keep the frame seen first.
                if (!items.TryGetValue(it.ItemId, out var cur) || stamp > cur.Stamp)
                    items[it.ItemId] = new StoplistEntryState(stamp, it);
            }
        }
        // Sorted ordinally so every node yields the same key order.
        var result = new SortedDictionary<string, bool>(StringComparer.Ordinal);
        foreach (var (itemId, state) in items)
            result[itemId] = IsEffectivelyStopped(state.Item, nowMs);
        return result;
    }

    /// <summary>Single-item effective flag at <paramref name="nowMs"/> (future <c>until</c> re-opens).</summary>
    public static bool IsEffectivelyStopped(StoplistItem item, long nowMs)
    {
        if (!item.Stopped) return false;
        if (string.IsNullOrEmpty(item.Until)) return true;
        // An item stays stopped while now is before until and re-opens from that instant on. An
        // unparseable until is treated as no expiry.
        return TryParseIsoMs(item.Until, out var untilMs) ? nowMs < untilMs : true;
    }

    internal static bool TryParseIsoMs(string iso, out long ms)
    {
        // A timestamp without an offset is read as UTC. The result is always normalized to UTC.
        if (DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
        {
            ms = parsed.ToUnixTimeMilliseconds();
            return true;
        }
        ms = 0L;
        return false;
    }

    public sealed record WaiterPresence(
        string Loc,
        string Sub,
        string Name,
        string TableId,
        string TableLabel,
        string State,
        long At,
        string Origin,
        long Seq,
        int TtlSec)
    {
        public LanWaiterStamp Stamp => new(Rev: 0, At, Origin, Seq);

        /// <summary>
        /// ToJson writes this clamped value. FromJson keeps the raw value, and clamping happens
        /// again in ResolvePresence.
        /// </summary>
        public int ClampedTtlSec => ClampPresenceTtl(TtlSec);

        public JsonObject ToJson() => new()
        {
            ["t"] = TypeWaiterPresence,
            ["loc"] = Loc,
            ["sub"] = Sub,
            ["name"] = Name,
            ["tableId"] = TableId,
            ["tableLabel"] = TableLabel,
            ["state"] = State,
            ["at"] = At,
            ["origin"] = Origin,
            ["seq"] = Seq,
            ["ttlSec"] = ClampedTtlSec,
        };

        public static WaiterPresence? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypeWaiterPresence) return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (JsonText.Str(o, "sub") is not { Length: > 0 } sub) return null;
            if (LanJson.LanLong(o, "at") is not { } at) return null;
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            // A missing state means at_table. An unknown state rejects the frame.
            var state = JsonText.Str(o, "state") ?? "at_table";
            if (state is not ("at_table" or "busy" or "free")) return null;
            // A missing or non-integer ttlSec falls back to 120 seconds before any clamping.
            var ttlSec = LanJson.LanInt(o, "ttlSec") ?? PresenceDefaultTtlSec;
            return new WaiterPresence(
                loc,
                sub,
                JsonText.Str(o, "name") ?? "",
                JsonText.Str(o, "tableId") ?? "",
                JsonText.Str(o, "tableLabel") ?? "",
                state,
                at,
                origin,
                seq,
                ttlSec);
        }
    }

    /// <summary>
    /// Presence row paired with the socket-authenticated mesh sender. The <paramref name="Frame"/>
    /// <c>sub</c> must match <paramref name="SenderSub"/> (spoof-proof) — mirrors the claim pairing
    /// pattern.
    /// </summary>
    public sealed record PresenceEvent(string SenderSub, WaiterPresence Frame);

    /// <summary>
    /// Presence currently live at <paramref name="nowMs"/>: for each peer <c>sub</c>, pick the row
    /// with the freshest stamp whose <c>at + clampedTtl</c> has not lapsed (design §8.3). Best-state
    /// policy already lives on the sender (the UI badge logic); the host just relays + expires.
    /// </summary>
    public static IReadOnlyDictionary<string, ActivePresence> ResolvePresence(
        string locationId,
        long nowMs,
        IEnumerable<PresenceEvent> events,
        int minTtlSec = PresenceMinTtlSec,
        int maxTtlSec = PresenceMaxTtlSec,
        long maxFutureSkewMs = MaxFutureSkewMs)
    {
        var best = new SortedDictionary<string, ActivePresence>(StringComparer.Ordinal);
        foreach (var ev in events)
        {
            var f = ev.Frame;
            if (f.Loc != locationId) continue;
            // The body sub must equal the socket-authenticated sender, or the row is ignored.
            if (f.Sub != ev.SenderSub) continue;
            if (f.At > nowMs + maxFutureSkewMs) continue;
            // With the defaults, 5 becomes 10 and 1000 becomes 300.
            var ttlSec = ClampPresenceTtl(f.TtlSec, minTtlSec, maxTtlSec);
            // Expiry is exclusive. With At 50_000 and TTL 10, the row is live through 59_999 and
            // gone at 60_000. The long literal keeps the multiplication in 64 bits.
            if (nowMs >= f.At + ttlSec * 1000L) continue;
            if (!best.TryGetValue(f.Sub, out var cur) || f.Stamp > cur.Frame.Stamp)
                best[f.Sub] = new ActivePresence(f.TableId, ttlSec, f with { TtlSec = ttlSec });
        }
        return best;
    }

    /// <summary>A peer's live presence: the winning row + its clamped TTL.</summary>
    public sealed record ActivePresence(string TableId, int ClampedTtlSec, WaiterPresence Frame);

    /// <summary>
    /// Math.Clamp throws ArgumentException if min is greater than max.
    /// </summary>
    public static int ClampPresenceTtl(int ttlSec, int min = PresenceMinTtlSec, int max = PresenceMaxTtlSec)
        => Math.Clamp(ttlSec, min, max);

    // ------------------------------------------------------------------ chat (design §9.4)

    /// <summary>
    /// <c>work-chat</c> scope gate for mesh fan-out / authoring (cloud <c>hasWorkChatScope</c>).
    /// </summary>
    public static bool HasChatRight(IReadOnlyCollection<string>? sections)
        => sections is not null && sections.Any(s => s is "work-chat" or "*");

    /// <summary>
    /// The peer surface chat routing needs: node, identity, access level, scopes and advertised caps.
    /// </summary>
    public sealed record ChatPeer(
        string NodeId,
        string Sub,
        string Level,
        IReadOnlyCollection<string> Sections,
        IReadOnlyCollection<string>? Caps = null);

    /// <summary>Result of chat routing admission: who to fan out to, or why the frame bounces.</summary>
    public sealed record ChatRouteDecision(bool Admitted, string? Code, IReadOnlyList<string> DeliverTo);

    /// <summary>
    /// Decide chat fan-out for a frame arriving from <paramref name="sender"/>. Gates mirror cloud
    /// <c>canPostChatChannel</c>: the sender must be full-level with <c>work-chat</c> scope, the frame's
    /// <c>loc</c> must be this location, the author's claimed <c>author.sub</c> must equal the socket
    /// identity (spoof-proof), and the channel must be <c>loc:&lt;this location&gt;</c>, <c>general</c>,
    /// or a <c>dm:</c> channel containing the author; any other channel is cloud-only. Delivered to every
    /// other full-level peer with <c>work-chat</c> scope and waiter-mesh support.
    /// </summary>
    public static ChatRouteDecision RouteChat(
        string locationId,
        ChatPeer sender,
        string frameLoc,
        string channelId,
        string authorSub,
        IEnumerable<ChatPeer> peers)
    {
        // Gates run in this order, so the reported code names the first one that fails.
        if (sender.Level != "full" || !HasChatRight(sender.Sections))
            return new ChatRouteDecision(false, "no_right", Array.Empty<string>());
        if (frameLoc != locationId)
            return new ChatRouteDecision(false, "wrong_location", Array.Empty<string>());
        if (authorSub != sender.Sub)
            return new ChatRouteDecision(false, "spoofed_author", Array.Empty<string>());

        HashSet<string>? dmMembers = null;
        if (channelId == "loc:" + locationId || channelId == "general")
        {
            // A location- or host-scoped channel: the post reaches every eligible peer.
        }
        else if (channelId.StartsWith("dm:", StringComparison.Ordinal))
        {
            // Empty segments are dropped, so "dm:x~~y" counts as a pair while "dm:x~y~z" is
            // refused. "dm:x~x" passes and limits delivery to peers whose sub is x.
            var pair = channelId["dm:".Length..].Split('~', StringSplitOptions.RemoveEmptyEntries);
            if (pair.Length != 2 || !pair.Contains(sender.Sub, StringComparer.Ordinal))
                return new ChatRouteDecision(false, "dm_forbidden", Array.Empty<string>());
            dmMembers = new HashSet<string>(pair, StringComparer.Ordinal);
        }
        else
            return new ChatRouteDecision(false, "cloud_only_channel", Array.Empty<string>());

        // The sender is excluded by node, not by sub, so the author's other devices still receive
        // the post. That includes a DM's own author.
        var deliverTo = peers
            .Where(p => p.NodeId != sender.NodeId
                        && p.Level == "full"
                        && HasChatRight(p.Sections)
                        && CanSendWaiterFrame(p.Caps)
                        && (dmMembers is null || dmMembers.Contains(p.Sub)))
            .Select(p => p.NodeId)
            .ToList();
        return new ChatRouteDecision(true, null, deliverTo);
    }

    /// <summary>Clamp <c>clientCreatedAt</c> into the 7-day offline window (design §9.4; §14 Q1).</summary>
    public static long ClampChatCloudTimestamp(
        long? clientCreatedAtSec,
        long serverNowSec,
        long offlineWindowSec = ChatOfflineWindowSec,
        long futureSkewSec = ChatFutureSkewSec)
    {
        // A missing timestamp, or one outside the window, is replaced by server time, not pulled
        // to the window edge. With now 1_000_000, t 395_199 and 1_000_121 are replaced, while
        // 395_200 and 1_000_120 are kept.
        if (clientCreatedAtSec is not { } t)
            return serverNowSec;
        if (t < serverNowSec - offlineWindowSec || t > serverNowSec + futureSkewSec)
            return serverNowSec;
        return t;
    }

    public sealed record ChatMsg(
        string Loc,
        string ClientMsgId,
        string ChannelId,
        string Text,
        string? ReplyToId,
        IReadOnlyList<string> Mentions,
        string AuthorSub,
        string AuthorName,
        string AuthorRole,
        string CreatedAt,
        long At,
        string Origin,
        long Seq)
    {
        public JsonObject ToJson()
        {
            var o = new JsonObject
            {
                ["t"] = TypeChatMsg,
                ["loc"] = Loc,
                ["clientMsgId"] = ClientMsgId,
                ["channelId"] = ChannelId,
                ["text"] = Text,
                ["author"] = new JsonObject
                {
                    ["sub"] = AuthorSub,
                    ["name"] = AuthorName,
                    ["role"] = AuthorRole,
                },
                ["createdAt"] = CreatedAt,
                ["at"] = At,
                ["origin"] = Origin,
                ["seq"] = Seq,
            };
            if (!string.IsNullOrEmpty(ReplyToId)) o["replyToId"] = ReplyToId;
            if (Mentions.Count > 0)
            {
                var ms = new JsonArray();
                // Sending truncates to 20 mentions, while FromJson rejects more than 20.
                foreach (var m in Mentions.Take(ChatMaxMentions))
                    ms.Add(m);
                o["mentions"] = ms;
            }
            return o;
        }

        public static ChatMsg? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypeChatMsg) return null;
            // Any attachment or guest-reference key rejects the frame before any other check.
            if (o.ContainsKey("attachment") || o.ContainsKey("attachments") || o.ContainsKey("guestRef"))
                return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (JsonText.Str(o, "clientMsgId") is not { Length: > 0 } cid) return null;
            if (JsonText.Str(o, "channelId") is not { Length: > 0 } ch) return null;
            // Empty text is allowed, but the field must be present as a string.
            if (JsonText.Str(o, "text") is not { } text) return null;
            var textRunes = text.EnumerateRunes().Count();
            if (textRunes > ChatMaxTextRunes) return null;
            var author = o["author"] as JsonObject;
            // author.sub wins. A top-level authorSub is only a fallback.
            var authorSub = (author is null ? null : JsonText.Str(author, "sub")) ?? JsonText.Str(o, "authorSub");
            if (string.IsNullOrEmpty(authorSub)) return null;
            var mentions = new List<string>();
            if (o["mentions"] is JsonArray ma)
            {
                if (ma.Count > ChatMaxMentions) return null;
                foreach (var m in ma)
                {
                    // Non-string entries are dropped but still count toward the 20-mention cap
                    // checked above.
                    if (m is JsonValue jv && jv.GetValueKind() == JsonValueKind.String)
                        mentions.Add(jv.GetValue<string>()); // design-locked: verbatim, no trim
                }
            }
            // Unlike the other frames, chat does not require at, origin or seq; they default to 0,
            // "" and 0.
            var at = LanJson.LanLong(o, "at") ?? 0L;
            var origin = JsonText.Str(o, "origin") ?? "";
            var seq = LanJson.LanLong(o, "seq") ?? 0L;
            return new ChatMsg(
                loc,
                cid,
                ch,
                text,
                JsonText.Str(o, "replyToId"),
                mentions,
                authorSub,
                (author is null ? null : JsonText.Str(author, "name")) ?? "",
                (author is null ? null : JsonText.Str(author, "role")) ?? "",
                JsonText.Str(o, "createdAt") ?? "",
                at,
                origin,
                seq);
        }
    }

    // ------------------------------------------------------------------ reservation snap (design §6.2)

    /// <summary>
    /// <c>cloud-reservations.unified</c> status rank (cloud <c>statusRank</c>); <c>-1</c> = unknown.
    /// Unknown never wins a merge.
    /// </summary>
    public static int ReservationRank(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "pending" => 0,
        "confirmed" => 1,
        "no-show" => 2,
        "cancelled" => 3,
        "seated" => 4,
        "completed" => 5,
        _ => -1,
    };

    /// <summary>
    /// Merged best-intent state for one reservation (cloud rule D, design §6.2): monotone rank max,
    /// <c>arrivedAt</c> min.
    /// </summary>
    public sealed record ReservationState(string Status, string? ArrivedAt);

    /// <summary>A single status-set intent for a reservation (<c>op</c> = status-set op id).</summary>
    public sealed record ReservationStatusOp(string Op, string Status, string? ArrivedAt = null);

    /// <summary>
    /// Fold status-set intents over the initial state: max rank wins, min <c>arrivedAt</c> wins — the
    /// SAME function on every node (design C.4, §6.1: never host-arrival order).
    /// Duplicate <c>op</c> ids collapse (first occurrence).
    /// </summary>
    public static ReservationState MergeReservation(
        ReservationState initial,
        IEnumerable<ReservationStatusOp> ops)
    {
        // An unknown initial status ranks -1, so the first known op status replaces it. An unknown
        // op status never wins. Rank only rises: once seated (4), a later confirmed (1) is
        // ignored.
        var status = initial.Status;
        // An empty arrivedAt counts as none.
        var arrivedAt = string.IsNullOrEmpty(initial.ArrivedAt) ? null : initial.ArrivedAt;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var op in ops)
        {
            // Duplicate op ids are skipped even when their status differs. This is the only place
            // input order changes the result.
            if (!seen.Add(op.Op)) continue;
            if (ReservationRank(op.Status) > ReservationRank(status))
                status = op.Status;
            if (!string.IsNullOrEmpty(op.ArrivedAt))
            {
                // Ordinal string order gives the earliest time only when every arrivedAt uses the
                // same fixed-width UTC format.
                if (arrivedAt is null || string.CompareOrdinal(op.ArrivedAt, arrivedAt) < 0)
                    arrivedAt = op.ArrivedAt;
            }
        }
        return new ReservationState(status, arrivedAt);
    }

    /// <summary>
    /// A location's reservation-book snapshot (late-joiner seed, design §6.2): <c>items</c> = the
    /// full sanitized PII row (<see cref="LanPii.ProjectReservationSnapItem"/> projection on ingest),
    /// LWW per <b>whole row</b> by <c>(rev, at, origin, seq)</c> — newer <c>rev</c> replaces the
    /// location's set; older-or-equal frames are skipped. Send discipline (cloud
    /// <c>sendReservationSnapPiece</c>): at most <see cref="MaxReservationSnapItems"/> rows per frame;
    /// the producer pages a larger book across pieces.
    /// </summary>
    public sealed record ReservationSnap(
        string Loc,
        long Rev,
        long At,
        string Origin,
        long Seq,
        IReadOnlyList<JsonObject> Items)
    {
        public LanWaiterStamp Stamp => new(Rev, At, Origin, Seq);

        public JsonObject ToJson()
        {
            var items = new JsonArray();
            // Rows beyond 300 are silently dropped on send, while FromJson rejects an array over
            // 300. Each row is re-projected on the way out as well as on ingest.
            foreach (var it in Items.Take(MaxReservationSnapItems))
                items.Add(LanPii.ProjectReservationSnapItem(it));
            return new JsonObject
            {
                ["t"] = TypeReservationSnap,
                ["loc"] = Loc,
                ["rev"] = Rev,
                ["at"] = At,
                ["origin"] = Origin,
                ["seq"] = Seq,
                ["items"] = items,
            };
        }

        public static ReservationSnap? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypeReservationSnap) return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (LanJson.LanLong(o, "at") is not { } at) return null;
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            if (o["items"] is not JsonArray arr) return null;
            var rev = LanJson.LanLong(o, "rev") ?? 0L;
            if (rev < 0) return null;
            // Counted before projection; non-object entries count toward the cap, then are
            // skipped.
            if (arr.Count > MaxReservationSnapItems) return null;
            var items = new List<JsonObject>(arr.Count);
            foreach (var node in arr)
            {
                if (node is not JsonObject io) continue;
                items.Add(LanPii.ProjectReservationSnapItem(io));
            }
            return new ReservationSnap(loc, rev, at, origin, seq, items);
        }
    }

    // ------------------------------------------------------------------ ticket delta (design §9.4)

    /// <summary>
    /// One ticket-level transport activity (called-away / no-show-noted / en-route / arrived /
    /// seated) — NOT an order-status machine (design §7 B4: the cloud <c>order-status-ready</c>
    /// entry doubles as "last called", so a distinct transport delta type is the clean encoding).
    /// Frames are additive and dedup on <c>(origin, seq)</c>; <c>loc</c> is the plain waiter
    /// location label the cloud log keys on.
    /// </summary>
    public sealed record TicketDelta(
        string Loc,
        string OrderId,
        string DeltaType,
        JsonObject? Payload,
        string FromPeerId,
        long At,
        string Origin,
        long Seq)
    {
        /// <summary>Per-origin dedup key (cloud <c>dedupKey</c>, origin-keyed — not a global seq).</summary>
        public string DedupKey => $"{Origin}:{Seq}";

        public JsonObject ToJson()
        {
            var o = new JsonObject
            {
                ["t"] = TypeTicketDelta,
                ["loc"] = Loc,
                ["orderId"] = OrderId,
                ["deltaType"] = DeltaType,
                ["fromPeerId"] = FromPeerId,
                ["at"] = At,
                ["origin"] = Origin,
                ["seq"] = Seq,
            };
            if (Payload is not null) o["payload"] = Payload.DeepClone();
            return o;
        }

        public static TicketDelta? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypeTicketDelta) return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            if (JsonText.Str(o, "orderId") is not { Length: > 0 } orderId) return null;
            if (JsonText.Str(o, "deltaType") is not { Length: > 0 } deltaType) return null;
            // origin and seq are required because they form DedupKey. at is optional and defaults
            // to 0.
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            var payload = o["payload"] as JsonObject;
            return new TicketDelta(
                loc,
                orderId,
                deltaType,
                payload is null ? null : (JsonObject)payload.DeepClone(),
                // No fromPeerId: attribute to the frame's origin.
                JsonText.Str(o, "fromPeerId") ?? origin,
                LanJson.LanLong(o, "at") ?? 0L,
                origin,
                seq);
        }
    }

    // ------------------------------------------------------------------ pii.share (waiter-local)

    /// <summary>
    /// One PII share/recall between waiter devices at the same location (design §9.5). Kind
    /// <c>orders</c> reuses the cloud desired-intent shape verbatim ({op: put|recall, to, order});
    /// kind <c>reservations</c> re-keys the cloud per-user recall queue (op: set|recall) to whole-row
    /// LWW. Never crosses LAN mesh to the cloud (design §16 security). <c>to</c> is the filter target
    /// ("any" broadcast).
    /// </summary>
    public sealed record PiiShare(
        string Loc,
        string Kind,
        string EntityId,
        string Op,
        string To,
        long At,
        string Origin,
        long Seq,
        JsonObject Data)
    {
        /// <summary>Post-strip envelope-shape stamp (cloud <c>pii-share-stamp.ts</c> strip convention).</summary>
        public LanWaiterStamp Stamp => new(Rev: 0, At, Origin, Seq);

        public JsonObject ToJson()
        {
            var o = new JsonObject
            {
                ["t"] = TypePiiShare,
                ["loc"] = Loc,
                ["kind"] = Kind,
                ["entityId"] = EntityId,
                ["at"] = At,
                ["origin"] = Origin,
                ["seq"] = Seq,
                ["data"] = Data.DeepClone(),
            };
            // Empty op or to is left out of the frame rather than written as "".
            if (!string.IsNullOrEmpty(Op)) o["op"] = Op;
            if (!string.IsNullOrEmpty(To)) o["to"] = To;
            return o;
        }

        public static PiiShare? FromJson(JsonObject o)
        {
            if (JsonText.Str(o, "t") is { } t && t != TypePiiShare) return null;
            if (JsonText.Str(o, "loc") is not { Length: > 0 } loc) return null;
            // Only the orders and reservations kinds are accepted.
            if (JsonText.Str(o, "kind") is not ("orders" or "reservations")) return null;
            if (JsonText.Str(o, "entityId") is not { Length: > 0 } entityId) return null;
            if (LanJson.LanLong(o, "at") is not { } at) return null;
            if (JsonText.Str(o, "origin") is not { Length: > 0 } origin) return null;
            if (LanJson.LanLong(o, "seq") is not { } seq) return null;
            if (o["data"] is not JsonObject data) return null;
            // Reading kind again is non-null because it was validated just above.
            return new PiiShare(loc, JsonText.Str(o, "kind")!, entityId,
                JsonText.Str(o, "op"), JsonText.Str(o, "to"), at, origin, seq,
                (JsonObject)data.DeepClone());
        }
    }
}
