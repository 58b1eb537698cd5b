/*
 * Maps picking enums to and from lowercase wire strings and turns JSON objects into records for
 * orders, queue lines and pick events. Each Parse returns null instead of throwing when a required
 * field is missing. A PickEvent can be written with ToJson and read back with Parse.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Picking;

public static class PickWire
{
    /// <summary>
    /// Any kind not listed above falls to the default arm and is sent as "resolve".
    /// </summary>
    public static string Wire(this PickEventKind k) => k switch
    {
        PickEventKind.Pick       => "pick",
        PickEventKind.Unpick     => "unpick",
        PickEventKind.Short      => "short",
        PickEventKind.Substitute => "substitute",
        PickEventKind.Check      => "check",
        _                        => "resolve",
    };

    /// <summary>
    /// Casting to nullable makes an unknown string yield null rather than the enum's default value.
    /// Matching goes through Wire, so the two directions agree.
    /// </summary>
    public static PickEventKind? KindFromWire(string s) =>
        Enum.GetValues<PickEventKind>().Cast<PickEventKind?>()
            .FirstOrDefault(k => k!.Value.Wire() == s);

    /// <summary>
    /// Any decision not listed above is sent as "cancel-line".
    /// </summary>
    public static string Wire(this PickDecision d) => d switch
    {
        PickDecision.AcceptShort        => "accept-short",
        PickDecision.AcceptSubstitute   => "accept-substitute",
        PickDecision.RejectSubstitute   => "reject-substitute",
        _                               => "cancel-line",
    };

    public static PickDecision? DecisionFromWire(string s) =>
        Enum.GetValues<PickDecision>().Cast<PickDecision?>()
            .FirstOrDefault(d => d!.Value.Wire() == s);

    internal static JsonArray Array(IEnumerable<string> items) =>
        new JsonArray(items.Select(x => (JsonNode?)x).ToArray());
}

public sealed record PickOrderRef(
    string OrderId,
    string? Domain,
    string? OrderNumber,
    string? CustomerName,
    string? OrderType)
{
    /// <summary>
    /// OrderNumber "1042" gives "№1042". With no number, OrderId "a1b2c3d4e5" gives "#c3d4e5", and
    /// an id of six or fewer characters is shown whole.
    /// </summary>
    public string Label => OrderNumber is { } n ? "№" + n : "#" + (OrderId.Length > 6 ? OrderId[^6..] : OrderId);

    public static PickOrderRef? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "orderId");
        // Only orderId is required; the other fields stay null when absent.
        return id is null ? null
            : new PickOrderRef(id, TsdJson.Str(o, "domain"), TsdJson.Str(o, "orderNumber"),
                TsdJson.Str(o, "customerName"), TsdJson.Str(o, "orderType"));
    }
}

/// One line of a pick queue payload.
public sealed record PickLine(
    string LineId,
    string OrderId,
    string ProductId,
    double Qty,
    string? Unit,
    string? Cell,
    int Route,
    string? Name,
    string? Category)
{
    public static PickLine? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "lineId");
        var product = TsdJson.Str(o, "productId");
        var qty = TsdJson.Num(o, "qty");
        // A line without an id, a product or a quantity yields null. A missing orderId becomes an
        // empty string.
        if (id is null || product is null || qty is null) return null;
        // Route is read as an integer first, then as a number truncated toward zero (3.9 becomes
        // 3), and is 0 when neither is present.
        return new PickLine(id, TsdJson.Str(o, "orderId") ?? "", product, qty.Value,
            TsdJson.Str(o, "unit"), TsdJson.Str(o, "cell"),
            TsdJson.Int(o, "route") ?? (int?)TsdJson.Num(o, "route") ?? 0,
            TsdJson.Str(o, "name"), TsdJson.Str(o, "category"));
    }
}

/// One queued pick event.
public sealed record PickEvent(
    string EventOpId,
    PickEventKind Kind,
    string LineId,
    double QtyDelta,
    IReadOnlyList<string>? Codes = null,
    string? SubstituteProductId = null,
    PickDecision? Decision = null,
    int? PlaceNo = null,
    string? Cell = null,
    string? BySub = null,
    string? At = null)
{
    /// <summary>
    /// Treats null and empty codes alike, and both ToWire and Equals rely on this.
    /// </summary>
    public IReadOnlyList<string> CodeList => Codes ?? Array.Empty<string>();

    /// The unconditional part of the event's payload; <see cref="ToJson"/> adds
    /// bySub and decision on top.
    public JsonObject ToWire() => TsdJson.Obj(
        ("eventOpId", EventOpId),
        ("kind", PickWire.Wire(Kind)),
        ("lineId", LineId),
        ("qtyDelta", TsdJson.Number(QtyDelta)),
        ("codes", CodeList.Count > 0 ? PickWire.Array(CodeList) : null),
        ("substituteProductId", SubstituteProductId),
        ("placeNo", PlaceNo),
        ("cell", Cell),
        ("at", At));

    public JsonObject ToJson()
    {
        var o = ToWire();
        if (BySub is not null) o["bySub"] = BySub;
        if (Decision is { } d) o["decision"] = PickWire.Wire(d);
        return o;
    }

    public static PickEvent? Parse(JsonObject o)
    {
        var id = TsdJson.Str(o, "eventOpId");
        // Null comes back when eventOpId, kind or lineId is missing or the kind string is unknown.
        // qtyDelta defaults to 0, and an unknown decision string becomes null.
        if (id is null || TsdJson.Str(o, "kind") is not { } ks
            || PickWire.KindFromWire(ks) is not { } kind
            || TsdJson.Str(o, "lineId") is not { } line) return null;
        // The submitter is read from a nested by.sub first and falls back to the flat bySub key
        // that ToJson writes, so stored events survive a round trip.
        return new PickEvent(id, kind, line,
            TsdJson.Num(o, "qtyDelta") ?? 0,
            TsdJson.Strings(TsdJson.Arr(o, "codes")),
            TsdJson.Str(o, "substituteProductId"),
            TsdJson.Str(o, "decision") is { } ds ? PickWire.DecisionFromWire(ds) : null,
            TsdJson.Int(o, "placeNo"),
            TsdJson.Str(o, "cell"),
            TsdJson.Str(TsdJson.Obj(o, "by"), "sub") ?? TsdJson.Str(o, "bySub"),
            TsdJson.Str(o, "at"));
    }

    /// <summary>
    /// Replaces record equality so that Codes is compared element by element and null codes equal
    /// an empty list. double.Equals treats two NaN deltas as equal.
    /// </summary>
    public bool Equals(PickEvent? other) =>
        other is not null
        && EventOpId == other.EventOpId
        && Kind == other.Kind
        && LineId == other.LineId
        && QtyDelta.Equals(other.QtyDelta)
        && CodeList.SequenceEqual(other.CodeList)
        && SubstituteProductId == other.SubstituteProductId
        && Decision == other.Decision
        && PlaceNo == other.PlaceNo
        && Cell == other.Cell
        && BySub == other.BySub
        && At == other.At;

    /// <summary>
    /// Hashes only a subset of the fields that Equals compares, so equal events always share a
    /// hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(EventOpId, Kind, LineId, QtyDelta);
}
