using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;

namespace Garvora.Orders.Signals;

/// <summary>
/// The bodies of the order signals <see cref="OrderActionsRepository"/> writes. Top-level fields set the order's own
/// fields; <c>itemChanges</c> changes lines by <c>lineId</c>; <c>appendItems</c> adds lines; <c>expectStatus</c>
/// names the status the writer saw, so the cloud can refuse a write made on a stale view.
/// </summary>
public static class OrderPayloads
{
    /// <summary>UTC now as ISO-8601 with milliseconds, e.g. <c>2026-01-31T18:05:09.123Z</c>.</summary>
    public static string NowIso(TimeProvider? time) =>
        (time ?? TimeProvider.System).GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary><c>{status, …extra}</c>.</summary>
    public static JsonObject Status(string status, IReadOnlyDictionary<string, string>? extra)
    {
        var body = new JsonObject { ["status"] = status };
        foreach (var (k, v) in extra ?? new Dictionary<string, string>()) body[k] = v;
        return body;
    }

    /// <summary>Paid with a tip by one method.</summary>
    public static JsonObject PayWithTip(string nowIso, double tip, string method) => new()
    {
        ["status"] = "paid",
        ["paidAt"] = nowIso,
        ["paymentStatus"] = "paid",
        ["paymentMethod"] = method,
        ["tipAmount"] = tip,
    };

    /// <summary>The whole order cancelled, with who cancelled it, why, and the supervisor's approval when one was given.</summary>
    public static JsonObject Cancel(string nowIso, string? reason, CancelledBy? by, ReceiptApproval? approval, string? expectStatus)
    {
        var body = new JsonObject { ["status"] = "cancelled", ["cancelledAt"] = nowIso };
        if (!string.IsNullOrWhiteSpace(reason)) body["cancelReason"] = reason;
        if (by is not null) body["cancelledBy"] = Who(by.Sub, by.Name, by.App);
        if (approval is not null) body["approval"] = JsonSerializer.SerializeToNode(approval, GarvoraJson.Options);
        if (expectStatus is not null) body["expectStatus"] = expectStatus;
        return body;
    }

    /// <summary>The order accepted: its lines move to <c>accepted</c> and the order into the kitchen.</summary>
    public static JsonObject Accept(IReadOnlyList<string> lineIds, AcceptedBy? acceptedBy, string? expectStatus)
    {
        var body = ServeFlow.ItemStatusChangesPayload(lineIds, "accepted", alsoSetInProgress: true);
        if (acceptedBy is not null) body["acceptedBy"] = Who(acceptedBy.Sub, acceptedBy.Name, acceptedBy.App);
        if (expectStatus is not null) body["expectStatus"] = expectStatus;
        return body;
    }

    /// <summary>One line added to the order.</summary>
    public static JsonObject AppendItem(JsonObject item, string nowIso) => new()
    {
        ["appendItems"] = new JsonArray(item.DeepClone()),
        ["updatedAt"] = nowIso,
    };

    /// <summary>A line's quantity changed; <paramref name="posVoids"/> records a void of the difference.</summary>
    public static JsonObject ChangeQuantity(string lineId, double quantity, string nowIso, JsonObject? posVoids) =>
        LineChange(new JsonObject { ["lineId"] = lineId, ["quantity"] = quantity }, nowIso, posVoids);

    /// <summary>A line removed from the order; <paramref name="posVoids"/> records its void.</summary>
    public static JsonObject RemoveItem(string lineId, string nowIso, JsonObject? posVoids) =>
        LineChange(new JsonObject { ["lineId"] = lineId, ["removed"] = true }, nowIso, posVoids);

    /// <summary>The guest's waiter call answered.</summary>
    public static JsonObject DismissWaiterCall(string nowIso) => new()
    {
        ["waiterCallActive"] = false,
        ["waiterCallDismissedAt"] = nowIso,
    };

    /// <summary>The order moved to another table (its QR code).</summary>
    public static JsonObject TransferTable(string qrCode, string? qrCodeName)
    {
        var body = new JsonObject { ["qrCode"] = qrCode };
        if (qrCodeName is not null) body["qrCodeName"] = qrCodeName;
        return body;
    }

    /// <summary>The moment the guest's pre-bill was printed.</summary>
    public static JsonObject Precheck(string precheckAt) => new()
    {
        ["posPayment"] = new JsonObject { ["precheckAt"] = precheckAt },
    };

    private static JsonObject LineChange(JsonObject change, string nowIso, JsonObject? posVoids)
    {
        var body = new JsonObject { ["itemChanges"] = new JsonArray(change), ["updatedAt"] = nowIso };
        if (posVoids is not null) body["posVoids"] = posVoids.DeepClone();
        return body;
    }

    private static JsonObject Who(string sub, string? name, string? app)
    {
        var o = new JsonObject { ["sub"] = sub };
        if (name is not null) o["name"] = name;
        if (app is not null) o["app"] = app;
        return o;
    }
}
