/*
 * Wraps the staff pos-approvals endpoints for a point-of-sale host, letting it create, read,
 * cancel and consume a remote approval request. Each call builds a JSON body or query string and
 * sends it through the injected post delegate or getter. It then parses the response's "request"
 * object into an immutable record. Create and consume both send the order binding from a
 * RemoteApprovalWire, including its hashes and order revision, so the server receives the same
 * order identity at both steps. Static helpers read the error code and any request object carried
 * by a StaffApiException.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Pos.Money;

namespace Garvora.Pos.Host;

/// <summary>
/// Remote approval HTTP surface. Writes go through <see cref="MoneyPost"/>; reads go through the
/// supplied getter.
/// </summary>
public sealed class RemoteApprovalApi(
    MoneyPost post,
    Func<string, CancellationToken, Task<JsonObject>> get)
{
    public const string Path = "/admin/staff/pos-approvals";

    public async Task<RemoteApprovalRequest> CreateAsync(string locationId, string kind, string detail,
        string? note, RemoteApprovalWire ctx, string? operatorTicket, CancellationToken ct)
    {
        var body = new JsonObject { ["locationId"] = locationId, ["kind"] = kind };
        if (!string.IsNullOrWhiteSpace(detail)) body["detail"] = detail;
        // The note is trimmed before the emptiness check, so a whitespace-only note is dropped.
        // Detail and operatorTicket are only tested with IsNullOrWhiteSpace and are sent
        // untrimmed.
        var n = note?.Trim();
        if (!string.IsNullOrEmpty(n)) body["note"] = n;
        if (!string.IsNullOrWhiteSpace(operatorTicket)) body["operatorTicket"] = operatorTicket;
        // Bind to the order the initiating click saw.
        body["orderId"] = ctx.OrderId ?? "";
        // Missing order fields are sent as empty strings rather than omitted, so these keys are
        // always present in the body.
        body["orderDomain"] = ctx.OrderDomain ?? "";
        body["orderNumber"] = ctx.OrderNumber ?? "";
        body["orderRevision"] = ctx.OrderRevision;
        // The scope may serialize to an empty object when none of its members qualify.
        body["scope"] = ctx.Scope.ToJson();
        body["paramsHash"] = ctx.ParamsHash;
        body["contentHash"] = ctx.ContentHash;
        if (ctx.Snapshot is { } snap) body["snapshot"] = snap.ToJson();
        return RequestOf(await post(Path, body, ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Both id and locationId are percent-escaped, so an id containing "/" or "?" stays a single
    /// path segment.
    /// </summary>
    public async Task<RemoteApprovalRequest> GetAsync(string locationId, string id, CancellationToken ct) =>
        RequestOf(await get($"{Path}/{Uri.EscapeDataString(id)}?locationId={Uri.EscapeDataString(locationId)}", ct).ConfigureAwait(false));

    public async Task<RemoteApprovalRequest> CancelAsync(string locationId, string id, CancellationToken ct) =>
        RequestOf(await post($"{Path}/{Uri.EscapeDataString(id)}/cancel",
            new JsonObject { ["locationId"] = locationId }, ct).ConfigureAwait(false));

    public async Task<(RemoteApprovalRequest Request, string Grant)> ConsumeAsync(string locationId,
        string id, string opId, RemoteApprovalWire ctx, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["locationId"] = locationId,
            ["opId"] = opId,
            ["paramsHash"] = ctx.ParamsHash,
            ["contentHash"] = ctx.ContentHash,
            ["orderId"] = ctx.OrderId ?? "",
            ["orderRevision"] = ctx.OrderRevision,
        };
        var res = await post.Invoke($"{Path}/{Uri.EscapeDataString(id)}/consume", body, ct).ConfigureAwait(false);
        // The grant is "" when the response has no string "grant". RequestOf still throws if
        // "request" is absent.
        return (RequestOf(res), res["grant"] is JsonValue gv && gv.TryGetValue<string>(out var g) ? g : "");
    }

    /// <summary>
    /// Throws InvalidOperationException when "request" is missing or is not a JSON object.
    /// </summary>
    private static RemoteApprovalRequest RequestOf(JsonObject res) =>
        res["request"] as JsonObject is { } o
            ? RemoteApprovalRequest.From(o)
            : throw new InvalidOperationException("pos-approvals: в ответе нет request");

    /// <summary>
    /// Returns null for any exception that is not a StaffApiException, or when that exception
    /// carries no code.
    /// </summary>
    public static string? ErrorCode(Exception e) => (e as StaffApiException)?.ErrorCode;

    /// <summary>
    /// Lets a caller recover the request state included in an error response body. It returns null
    /// when there is none.
    /// </summary>
    public static RemoteApprovalRequest? RequestFromError(Exception e) =>
        (e as StaffApiException)?.Body?["request"] is JsonObject o ? RemoteApprovalRequest.From(o) : null;
}

/// <summary>
/// A cashier request awaiting an admin's decision. The state here is a cache of the server's.
/// </summary>
public sealed record RemoteApprovalRequest(
    string Id, string LocationId, string Kind, string Status,
    string? ExpiresAt, RemoteApprovalPerson? DecidedBy, string? DecisionNote)
{
    /// <summary>
    /// Id, locationId, kind and status fall back to "" when missing, empty or not strings. The
    /// other fields stay null.
    /// </summary>
    internal static RemoteApprovalRequest From(JsonObject o) => new(
        RemoteApprovalPerson.Str(o, "id") ?? "",
        RemoteApprovalPerson.Str(o, "locationId") ?? "",
        RemoteApprovalPerson.Str(o, "kind") ?? "",
        RemoteApprovalPerson.Str(o, "status") ?? "",
        RemoteApprovalPerson.Str(o, "expiresAt"),
        RemoteApprovalPerson.From(o["decidedBy"]),
        RemoteApprovalPerson.Str(o, "decisionNote"));
}

public sealed record RemoteApprovalPerson(string Sub, string? Name = null, string? Role = null)
{
    /// <summary>
    /// A decidedBy without a non-empty string "sub" yields null, e.g. {"name":"x"} gives no person.
    /// </summary>
    internal static RemoteApprovalPerson? From(JsonNode? n) =>
        n is JsonObject o && Str(o, "sub") is { Length: > 0 } sub
            ? new RemoteApprovalPerson(sub, Str(o, "name"), Str(o, "role"))
            : null;

    /// <summary>
    /// A numeric value such as 5 fails TryGetValue&lt;string&gt; and returns null, as does an empty
    /// string.
    /// </summary>
    internal static string? Str(JsonObject o, string k) =>
        o[k] is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrEmpty(s) ? s : null;
}

/// <summary>
/// The discount scope being approved; each member is written only when it is set.
/// </summary>
public sealed record RemoteApprovalScope(string? LineId = null, double? Percent = null, double? Amount = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject();
        if (!string.IsNullOrWhiteSpace(LineId)) o["lineId"] = LineId;
        // Non-positive, NaN or infinite values are left out, e.g. Percent 0 or -5 writes no
        // "percent" key.
        if (Percent is { } p && double.IsFinite(p) && p > 0) o["percent"] = p;
        if (Amount is { } a && double.IsFinite(a) && a > 0) o["amount"] = a;
        return o;
    }
}

/// <summary>
/// One human-visible line of the state a request is about.
/// </summary>
public sealed record RemoteApprovalSnapshotLine(string Name, double Qty, double Total);
