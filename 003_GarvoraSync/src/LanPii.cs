/*
 * Separates personal data from order and reservation JSON bodies before LAN sync, and decides
 * which entries and peers may carry it. Split deep-clones a body, then moves either listed paths
 * (through the recursive ExtractPath) or every non-allowlisted key of a nested object (through
 * ExtractByAllowlist) into a separate PII object, leaving a public copy. DomainFor, KindForDomain
 * and EntityIdOf map type and route strings to a domain, a PII kind and an entity id. The
 * PeerAccess predicates and EvaluateShare combine level, surface, PII kinds and caps to pick
 * upstream sending and recipients. Other helpers mark redacted envelopes, gate relaying and
 * pushing, and choose an erase action from terminal statuses.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Sync.Autonomy;

namespace Garvora.Sync;

public static class LanPii
{
    public const string DomainOrder = "order";
    public const string DomainReservation = "reservation";

    public const string KindOrders = "orders";
    public const string KindReservations = "reservations";

    /// <summary>
    /// Dot-separated paths; a segment ending in "[]" applies the rest of the path to each object in
    /// that array, so "courierDeclines[].name" removes name from every element.
    /// </summary>
    public static readonly IReadOnlyList<string> OrderStripPaths = new[]
    {
        "customer", "companyDetails", "buyerTax", "clientInfo", "tgInitData", "noAlcohol",
        "pickup.curbside", "tabName", "courierName", "courierPhone", "courierDeclines[].name",
        "corporate.employeeName", "attribution.clickIds", "attribution.metaIds",
        "customerName", "customerPhone", "customerEmail", "deliveryAddress",
        "guestName", "guestPhone", "guestEmail",
    };

    /// <summary>
    /// Allowlist, not a strip list: any key of "delivery" not named here is moved to PII, so
    /// unknown fields end up private.
    /// </summary>
    public static readonly IReadOnlySet<string> DeliveryAllowKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "fee", "feeMinor", "distanceKm", "etaMinutes", "outsideZone", "zoneId", "zoneName",
        "dispatch", "feeBreakdown", "cargo", "provider", "providerJobId", "scheduledFor",
        "tracking", "status", "quoteId", "service", "method",
    };

    /// <summary>
    /// Same allowlist rule for the "courier" object.
    /// </summary>
    public static readonly IReadOnlySet<string> CourierAllowKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "sub", "kind", "takenAt", "pickedUpAt", "deliveredAt", "auto", "etaMin", "assignedAt", "source",
        "provider", "returnedAt", "arrivedAt",
    };

    /// <summary>
    /// Removed only at the top level of a reservation body; nested objects are not searched.
    /// </summary>
    public static readonly IReadOnlyList<string> ReservationStripKeys = new[]
    {
        "name", "phone", "email", "comment", "notes", "forWhom",
        "guestName", "guestPhone", "guestEmail", "customer", "customerId",
    };

    /// <summary>
    /// Keys outside this set are dropped by ProjectReservationSnapItem, not moved to PII.
    /// </summary>
    public static readonly IReadOnlySet<string> ReservationSnapAllowKeys = new HashSet<string>(StringComparer.Ordinal)
    {
        "id", "locationId", "start", "durationMinutes", "partySize", "status", "tableId", "codeId",
        "tableLabel", "hallId", "resourceId", "serviceItemId", "arrivedAt", "noShowAt", "updatedAt",
    };

    /// <summary>
    /// Matched case-insensitively, and both spellings of cancel are accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> OrderTerminalStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "canceled", "cancelled", "closed", "completed", "delivered", "paid", "refunded", "rejected", "superseded",
    };

    public static readonly IReadOnlySet<string> ReservationTerminalStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "cancelled", "completed", "no-show",
    };

    /// <summary>
    /// PiiData is null exactly when Redacted is false.
    /// </summary>
    public sealed record SplitResult(bool Redacted, JsonObject PublicBody, JsonObject? PiiData);

    public sealed record PeerAccess(
        string NodeId,
        string Level,
        string Surface,
        IReadOnlyCollection<string>? Pii,
        IReadOnlyCollection<string>? Caps)
    {
        public bool HasCap(string cap) => Caps is not null && Caps.Contains(cap);

        public bool HasPii(string kind) => Pii is not null && Pii.Contains(kind);
    }

    public sealed record ShareDecision(bool SendUpstream, IReadOnlyList<string> DeliverTo, bool BridgePersistDisk);

    public static SplitResult Split(string domain, JsonObject body)
    {
        // Removals happen on the clone, so the caller's body is never changed.
        var pub = (JsonObject)body.DeepClone();
        var pii = new JsonObject();
        var any = false;
        if (domain == DomainOrder)
        {
            foreach (var path in OrderStripPaths)
            {
                // Paths are applied in list order; a missing path just returns false and does not
                // stop the loop.
                if (ExtractPath(pub, pii, path.Split('.')))
                    any = true;
            }

            if (ExtractByAllowlist(pub, pii, "delivery", DeliveryAllowKeys)) any = true;
            if (ExtractByAllowlist(pub, pii, "courier", CourierAllowKeys)) any = true;
        }
        else if (domain == DomainReservation)
        {
            foreach (var key in ReservationStripKeys)
            {
                if (pub.TryGetPropertyValue(key, out var val))
                {
                    pub.Remove(key);
                    // A key present with a JSON null value still counts: it is removed and
                    // recorded as null in PII.
                    pii[key] = val?.DeepClone();
                    any = true;
                }
            }
        }

        // Returning null rather than an empty object tells callers nothing was moved.
        return new SplitResult(any, pub, any ? pii : null);
    }

    public static SplitResult SplitOrder(JsonObject body) => Split(DomainOrder, body);

    public static SplitResult SplitReservation(JsonObject body) => Split(DomainReservation, body);

    /// <summary>
    /// The type prefix and route prefix are alternatives; order is tested first, so it wins if both
    /// match. Any other prefix yields null.
    /// </summary>
    public static string? DomainFor(string type, string route)
    {
        if (type.StartsWith("order.", StringComparison.Ordinal) || route.StartsWith("order-signal:", StringComparison.Ordinal))
            return DomainOrder;
        if (type.StartsWith("reservation.", StringComparison.Ordinal) || route.StartsWith("rsv-signal:", StringComparison.Ordinal))
            return DomainReservation;
        return null;
    }

    public static string? KindForDomain(string domain) => domain switch
    {
        DomainOrder => KindOrders,
        DomainReservation => KindReservations,
        _ => null,
    };

    /// <summary>
    /// Order ids are upper-cased and tried from route, then body orderId, then an "order:" entity;
    /// reservation ids keep their case and come from reservationId, then id, then an "rsv:" entity.
    /// Empty strings are skipped.
    /// </summary>
    public static string? EntityIdOf(string domain, string? entity, string route, JsonObject? body)
    {
        if (domain == DomainOrder)
        {
            if (SignalRoutes.Parse(route) is SignalRoutes.Route.Order o)
                return o.OrderId.ToUpperInvariant();
            var fromBody = JsonText.Str(body, "orderId");
            if (fromBody is not null and not "") return fromBody.ToUpperInvariant();
            // Strips the six-character "order:" prefix, so "order:ab12" gives "AB12".
            if (entity?.StartsWith("order:", StringComparison.Ordinal) == true)
                return entity[6..].ToUpperInvariant();
        }
        else if (domain == DomainReservation)
        {
            var id = JsonText.Str(body, "reservationId");
            if (id is not null and not "") return id;
            var id2 = JsonText.Str(body, "id");
            if (id2 is not null and not "") return id2;
            // Strips the four-character "rsv:" prefix without changing case.
            if (entity?.StartsWith("rsv:", StringComparison.Ordinal) == true)
                return entity[4..];
        }

        return null;
    }

    /// <summary>
    /// Builds a new object with deep-cloned allowlisted values; the input item is left as it was.
    /// </summary>
    public static JsonObject ProjectReservationSnapItem(JsonObject item)
    {
        var outp = new JsonObject();
        foreach (var (key, val) in item)
        {
            if (ReservationSnapAllowKeys.Contains(key))
                outp[key] = val?.DeepClone();
        }

        return outp;
    }

    public static bool IsReservationEntry(LanEntry entry) =>
        entry.Route.StartsWith("rsv-signal:", StringComparison.Ordinal) ||
        entry.Type.StartsWith("reservation.", StringComparison.Ordinal);

    /// <summary>
    /// The replacement envelope carries only the redaction marker, the operation id and version 2.
    /// </summary>
    public static string RedactedV2Envelope(string operationId)
    {
        var obj = new JsonObject
        {
            ["envRedacted"] = true,
            ["operationId"] = operationId,
            ["v"] = 2,
        };
        return LanJson.Write(obj);
    }

    public static bool IsEnvRedacted(string? envelopeJson)
    {
        // A plain substring test skips parsing for envelopes that cannot contain the marker; a
        // match still needs the parsed flag to be true.
        if (envelopeJson is null || !envelopeJson.Contains("\"envRedacted\"", StringComparison.Ordinal))
            return false;
        var obj = LanJson.Parse(envelopeJson);
        if (obj is null) return false;
        return LanJson.LanBool(obj, "envRedacted") == true;
    }

    /// <summary>
    /// Entries that are not redacted or not V2-shaped come back unchanged; otherwise a copy with
    /// the stripped envelope is returned.
    /// </summary>
    public static LanEntry SanitizeRedactedV2Entry(LanEntry entry)
    {
        if (!entry.Redacted || !V2Wire.LooksLike(entry.EnvelopeJson))
            return entry;
        return entry with { EnvelopeJson = RedactedV2Envelope(entry.OperationId) };
    }

    /// <summary>
    /// Unredacted entries can always be pushed; redacted ones need the leader to list
    /// "waiter-mesh-v1", and null caps block them.
    /// </summary>
    public static bool CanPushToLeader(LanEntry entry, IReadOnlyCollection<string>? leaderCaps) =>
        !entry.Redacted || (leaderCaps is not null && leaderCaps.Contains("waiter-mesh-v1"));

    /// <summary>
    /// Relaying requires every condition: open, not redacted by flag or envelope marker, not
    /// bridge-only, not a reservation, not from this node, and not from a directly connected peer.
    /// </summary>
    public static bool CanRelay(LanEntry entry, string selfOrigin, IReadOnlySet<string> connectedPeers) =>
        entry.IsOpen &&
        !entry.Redacted &&
        !IsEnvRedacted(entry.EnvelopeJson) &&
        !entry.BridgeOnly &&
        !IsReservationEntry(entry) &&
        entry.Origin != selfOrigin &&
        !connectedPeers.Contains(entry.Origin);

    /// <summary>
    /// Bridge senders may send any kind; full senders need the kind listed in Pii; other levels
    /// never send.
    /// </summary>
    public static bool CanSendPii(PeerAccess sender, string kind) =>
        sender.Level == "bridge" || (sender.Level == "full" && sender.HasPii(kind));

    public static bool CanLeaderAcceptPiiHop(PeerAccess leader, string kind) =>
        leader.HasCap("pii-share-v1") &&
        (leader.Level == "bridge" || (leader.Level == "full" && leader.HasPii(kind)));

    /// <summary>
    /// Bridge peers are not receivers here; only full peers outside the kds surface
    /// (case-insensitive) with the kind and "pii-share-v1" qualify, excluding the sender and, when
    /// given, any node but the target.
    /// </summary>
    public static bool CanReceivePii(PeerAccess peer, string kind, string? excludeNode = null, string? targetNode = null) =>
        peer.NodeId != excludeNode &&
        peer.Level == "full" &&
        !string.Equals(peer.Surface, "kds", StringComparison.OrdinalIgnoreCase) &&
        peer.HasPii(kind) &&
        peer.HasCap("pii-share-v1") &&
        (string.IsNullOrEmpty(targetNode) || peer.NodeId == targetNode);

    public static ShareDecision EvaluateShare(
        string kind,
        PeerAccess sender,
        PeerAccess leader,
        IEnumerable<PeerAccess> peers,
        string? toNode = null)
    {
        // Recipients are computed only when both the sender and leader checks pass;
        // BridgePersistDisk is always false from this method.
        var send = CanSendPii(sender, kind) && CanLeaderAcceptPiiHop(leader, kind);
        var to = send
            ? peers.Where(p => CanReceivePii(p, kind, sender.NodeId, toNode)).Select(p => p.NodeId).ToList()
            : new List<string>();
        return new ShareDecision(send, to, false);
    }

    /// <summary>
    /// "session" wipes everything regardless of status. An order is erased only when terminal and
    /// no shipment is pending: "Delivered" with shipmentPending false gives "erase_entity", "paid"
    /// with shipmentPending true gives "keep". Unknown kinds keep.
    /// </summary>
    public static string EraseAction(string kind, string? status = null, bool shipmentPending = false, string? sessionAction = null)
    {
        if (kind == "session") return "wipe_all";
        if (kind == DomainOrder)
        {
            if (status is not null && OrderTerminalStatuses.Contains(status) && !shipmentPending)
                return "erase_entity";
            return "keep";
        }

        if (kind == DomainReservation)
        {
            if (status is not null && ReservationTerminalStatuses.Contains(status))
                return "erase_entity";
            return "keep";
        }

        return "keep";
    }

    /// <summary>
    /// Same rule as the order branch of EraseAction.
    /// </summary>
    public static bool IsOrderTerminal(string? status, bool shipmentPending = false) =>
        status is not null && OrderTerminalStatuses.Contains(status) && !shipmentPending;

    public static bool IsReservationTerminal(string? status) =>
        status is not null && ReservationTerminalStatuses.Contains(status);

    /// <summary>
    /// Moves the value at the path from pub into pii at the same path, creating PII containers as
    /// needed, and reports whether anything moved.
    /// </summary>
    private static bool ExtractPath(JsonObject pub, JsonObject pii, ReadOnlySpan<string> segs)
    {
        if (segs.Length == 0) return false;
        var seg = segs[0];
        var tail = segs[1..];

        if (seg.EndsWith("[]", StringComparison.Ordinal))
        {
            var key = seg[..^2];
            if (pub[key] is not JsonArray arr) return false;
            var changed = false;
            // An existing PII array at this key is reused so element objects from earlier paths
            // are merged element by element.
            var piiArr = pii[key] as JsonArray ?? new JsonArray();
            var targets = new List<JsonObject>(arr.Count);
            for (var i = 0; i < arr.Count; i++)
            {
                var child = i < piiArr.Count && piiArr[i] is JsonObject existing
                    ? (JsonObject)existing.DeepClone()
                    : new JsonObject();
                if (arr[i] is JsonObject obj && ExtractPath(obj, child, tail))
                    changed = true;
                targets.Add(child);
            }

            if (changed)
            {
                var onlyNonEmpty = new JsonArray();
                foreach (var obj in targets)
                {
                    // Empty element objects are dropped, so PII array indices need not match the
                    // public array: three elements with a name only in the last two give a
                    // two-item PII array.
                    if (obj.Count > 0) onlyNonEmpty.Add(obj);
                }

                pii[key] = onlyNonEmpty;
            }

            return changed;
        }

        if (!pub.TryGetPropertyValue(seg, out var val)) return false;
        if (tail.Length == 0)
        {
            pub.Remove(seg);
            // Leaf segment: the value itself is moved, cloned into pii.
            pii[seg] = val?.DeepClone();
            return true;
        }

        if (val is not JsonObject child2) return false;
        var piiChild = pii[seg] as JsonObject ?? new JsonObject();
        if (ExtractPath(child2, piiChild, tail))
        {
            // Attach the child only if pii had none, since a reused child is already in place.
            if (pii[seg] is null)
                pii[seg] = piiChild;
            // A parent emptied by the removal is dropped too; "pickup.curbside" removes pickup
            // when curbside was its only key.
            if (child2.Count == 0)
                pub.Remove(seg);
            return true;
        }

        return false;
    }

    private static bool ExtractByAllowlist(JsonObject pub, JsonObject pii, string objKey, IReadOnlySet<string> allow)
    {
        // A missing or non-object value moves nothing.
        if (pub[objKey] is not JsonObject obj) return false;
        var extracted = new JsonObject();
        // Keys are collected first and removed after the loop because the object cannot be changed
        // while it is enumerated.
        var removed = new List<string>();
        foreach (var (k, val) in obj)
        {
            if (!allow.Contains(k))
            {
                extracted[k] = val?.DeepClone();
                removed.Add(k);
            }
        }

        if (removed.Count == 0) return false;
        foreach (var k in removed)
            obj.Remove(k);
        // Replaces any earlier PII entry under this key.
        pii[objKey] = extracted;
        if (obj.Count == 0)
            pub.Remove(objKey);
        return true;
    }
}
