/*
 * Turns the live call journal's JSON into CallerCall records, filters and ranks them into caller
 * candidates, and builds the request bodies and storage keys that go with them. ParseLive feeds
 * Candidates. OrderFields and LinkStep decide what happens to a CallerLink once an order exists.
 * ParseIdentity reads a caller's order history. No mutable state is shared; only the constants
 * Limit and Window.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>Pure helpers for the .NET POS last-caller rail. No HTTP, store, or timer.</summary>
public static class PosCaller
{
    public const int Limit = 6;

    /// <summary>
    /// Calls that started longer ago than this are dropped from candidates, except the kept call.
    /// </summary>
    public static readonly TimeSpan Window = TimeSpan.FromHours(3);

    private static string Digits(string phone)
    {
        // Keeps ASCII digits only, and null gives an empty string. For example, "+1 (555)
        // 010-2030" becomes "15550102030".
        return new string((phone ?? "").Where(char.IsAsciiDigit).ToArray());
    }

    private static DateTimeOffset? Time(string? iso)
    {
        // RoundtripKind keeps the stated offset. A blank or unparseable value yields null, which
        // callers treat as a missing time.
        if (!string.IsNullOrWhiteSpace(iso)
            && DateTimeOffset.TryParse(
                iso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var value
            ))
        {
            return value;
        }

        return null;
    }

    public static IReadOnlyList<CallerCall> ParseLive(JsonObject? o)
    {
        // A missing or non-array "calls" gives the same empty list as a successful response with
        // no calls.
        if (o?["calls"] is not JsonArray a)
        {
            return Array.Empty<CallerCall>();
        }

        var calls = new List<CallerCall>();
        foreach (var node in a)
        {
            if (node is not JsonObject item)
            {
                continue;
            }

            var callId = Str(item, "callId");
            var startedAt = Str(item, "startedAt");
            // Items without a callId or startedAt are skipped; every other field may stay null.
            if (callId is null || startedAt is null)
            {
                continue;
            }

            calls.Add(
                new CallerCall(
                    callId,
                    Str(item, "callerE164"),
                    Str(item, "line"),
                    startedAt,
                    Str(item, "endedAt"),
                    Str(item, "direction"),
                    Str(item, "orderId"),
                    Str(item, "outcome"),
                    Str(item, "claimedByName")
                )
            );
        }

        return calls;
    }

    private static string? Str(JsonObject o, string k)
    {
        // Only non-empty string values count; numbers, booleans, nulls and empty strings all
        // become null.
        return o[k] is JsonValue v && v.TryGetValue(out string? value) && value.Length > 0 ? value : null;
    }

    public static IReadOnlyList<CallerCandidate> Candidates(
        IEnumerable<CallerCall>? calls,
        DateTimeOffset now,
        int limit = Limit,
        string? keepCallId = null
    )
    {
        // With no keepCallId, keep is empty, so no call can match it, because calls with empty ids
        // are skipped below.
        var keep = keepCallId ?? "";
        var ranked = new List<(CallerCandidate Row, DateTimeOffset? Time)>();
        foreach (var call in calls ?? Array.Empty<CallerCall>())
        {
            // Only calls marked "out" are excluded; a missing direction counts as incoming.
            if (string.IsNullOrEmpty(call.CallId) || call.Direction == "out")
            {
                continue;
            }

            var phone = Digits(call.CallerE164);
            if (phone.Length < 7)
            {
                continue;
            }

            var started = Time(call.StartedAt);
            // The kept call skips the time check but still needs a parseable start. Other calls
            // must fall between 3 hours before now and 1 minute after it. For example, with now at
            // 12:00, a start at 08:59 is dropped and one at 12:00:30 is kept.
            if (started is not { } at
                || (call.CallId != keep
                    && (now - at > Window || at - now > TimeSpan.FromMinutes(1))))
            {
                continue;
            }

            // Phone is normalized to "+" plus digits, and Active means the call has no end time.
            // The next flag is true when an order id exists or the outcome is "order".
            ranked.Add(
                (
                    new CallerCandidate(
                        call.CallId,
                        "+" + phone,
                        call.Line,
                        call.StartedAt,
                        call.EndedAt,
                        string.IsNullOrEmpty(call.EndedAt),
                        !string.IsNullOrEmpty(call.OrderId) || call.Outcome == "order",
                        call.ClaimedByName
                    ),
                    at
                )
            );
        }

        // Rank order is the kept call first, then active calls, then the newest start. OrderBy is
        // stable, so ties keep journal order.
        var sorted = ranked
            .OrderBy(r => r.Row.CallId == keep ? 0 : 1)
            .ThenBy(r => r.Row.Active ? 0 : 1)
            .ThenByDescending(r => r.Time);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<CallerCandidate>();
        foreach (var r in sorted)
        {
            // Rows are deduplicated by normalized phone, so only the highest-ranked call per
            // number survives.
            if (!seen.Add(r.Row.Phone))
            {
                continue;
            }

            rows.Add(r.Row);
            // The check comes after the add, so a limit of zero or less still returns one row when
            // any candidate exists.
            if (rows.Count >= limit)
            {
                break;
            }
        }

        return rows;
    }

    public static IReadOnlyList<CallerTicketMode> Modes(bool orderTypeToggle, bool deliveryTickets = false)
    {
        return orderTypeToggle
            ? deliveryTickets
                ? new[] { CallerTicketMode.Delivery, CallerTicketMode.Pickup }
                : new[] { CallerTicketMode.Pickup, CallerTicketMode.Attach }
            : new[] { CallerTicketMode.Attach };
    }

    public static (JsonObject Fields, CallerLink? Link) OrderFields(
        CallerLink? link,
        string? orderId,
        string locationId
    )
    {
        // With no link, no order id, or a link from another location, the fields are empty and the
        // link is returned unchanged.
        if (link is null || string.IsNullOrEmpty(orderId) || link.LocationId != locationId)
        {
            return (new JsonObject(), link);
        }

        return (new JsonObject { ["callId"] = link.CallId }, link with { OrderId = orderId });
    }

    public static CallerLinkStep LinkStep(CallerLink? link, string? activeOrderId)
    {
        if (link is null || string.IsNullOrEmpty(activeOrderId))
        {
            return CallerLinkStep.Keep;
        }

        // The result is Outcome when the link already points at the active order, and Drop when it
        // points elsewhere.
        return link.OrderId == activeOrderId ? CallerLinkStep.Outcome : CallerLinkStep.Drop;
    }

    public static int MinutesAgo(string? startedAt, DateTimeOffset now)
    {
        if (Time(startedAt) is not { } at)
        {
            return 0;
        }

        // Partial minutes floor, so 90 seconds gives 1. Future starts clamp to 0.
        return Math.Max(0, (int)Math.Floor((now - at).TotalMinutes));
    }

    public static JsonObject LiveBody(string? ownerId, string locationId)
    {
        // userId is added only when an owner id is present; locationId is always set.
        var o = new JsonObject { ["action"] = "live" };
        if (!string.IsNullOrEmpty(ownerId))
        {
            o["userId"] = ownerId;
        }

        o["locationId"] = locationId;
        return o;
    }

    public static JsonObject OutcomeBody(string? ownerId, string locationId, string callId, string orderId)
    {
        var o = new JsonObject { ["action"] = "outcome" };
        if (!string.IsNullOrEmpty(ownerId))
        {
            o["userId"] = ownerId;
        }

        o["locationId"] = locationId;
        o["callId"] = callId;
        o["outcome"] = "order";
        o["orderId"] = orderId;
        return o;
    }

    public static CallerIdentity? ParseIdentity(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        JsonNode? root;
        try
        {
            // Malformed JSON yields null instead of throwing.
            root = JsonNode.Parse(json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (root is not JsonObject o)
        {
            return null;
        }

        // Orders are sorted newest createdAt first; missing or unparseable dates sort last.
        var entries = (o["orders"] as JsonArray)?
            .OfType<JsonObject>()
            .OrderByDescending(e => Time(Str(e, "createdAt")) ?? DateTimeOffset.MinValue)
            .ToList()
            ?? new List<JsonObject>();

        // The name comes from the newest order with a non-blank customerName.
        var name = entries.Select(e => Str(e, "customerName")?.Trim()).FirstOrDefault(n => !string.IsNullOrEmpty(n));
        // A finite numeric summary.totalOrders wins, truncated by the cast. Otherwise the count is
        // the number of order objects.
        var count = o["summary"]?["totalOrders"] is JsonValue total
            && total.TryGetValue<double>(out var n)
            && double.IsFinite(n)
            ? (int)n
            : entries.Count;
        // The delivery reference is the newest delivery order, matched case-insensitively, that
        // has both a domain and an orderId.
        var delivery = entries.FirstOrDefault(e =>
            string.Equals(Str(e, "orderType"), "delivery", StringComparison.OrdinalIgnoreCase)
                && Str(e, "domain") is not null
                && Str(e, "orderId") is not null);

        return new CallerIdentity(
            name,
            count,
            delivery is null
                ? null
                : new CallerDeliveryRef(Str(delivery, "domain")!, Str(delivery, "orderId")!)
        );
    }

    public static string? PhonesKey(string? ownerId, string locationId, string phone)
    {
        var key = Digits(phone);
        // This needs at least 6 digits, while Candidates requires 7, plus a non-empty owner and
        // location. Otherwise there is no key.
        if (key.Length < 6 || string.IsNullOrEmpty(ownerId) || locationId.Length <= 0)
        {
            return null;
        }

        return $"users/{ownerId}/locations/{locationId}/phones/{key}/orders.json";
    }
}
