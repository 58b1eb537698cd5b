/*
 * Turns each order command into a JSON payload, built by the OrderPayloads, ServeFlow, Coursing,
 * CourierClaim, Receipts or OwnerLifecycle helpers, and writes it as exactly one signal. Nearly
 * every command goes through UpdateAsync into WriteSignalAsync with action "update".
 * CreateOrderAsync uses "create". WriteSignalAsync first applies the Register context, then either
 * hands a SignalCommand to Sink or uploads a signal file to the bucket that ordersBucket returns.
 * Sink and Register are settable properties read at each call, so changing them affects every
 * later command. LifecycleCommandAsync does its own writing and skips the Register step, the
 * location and the error capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Orders.Courier;
using Garvora.Orders.State;

namespace Garvora.Orders.Signals;

/// <summary>
/// The order command wiring: the generic order update plus the named lifecycle
/// commands (send to kitchen, complete, mark paid, pay-with-tip, cancel). Each writes one
/// signal, through the optional sink or as a signal file in the orders bucket.
/// </summary>
public sealed class OrderActionsRepository
{
    /// <summary>
    /// Used only on the bucket path, when Sink is null.
    /// </summary>
    private readonly IS3Storing storage;
    /// <summary>
    /// A delegate rather than a string, so the bucket name is looked up at each upload and not
    /// fixed at construction. Its result, null included, is passed straight to the upload.
    /// </summary>
    private readonly Func<string?> ordersBucket;
    /// <summary>
    /// Optional clock handed to NowIso and to SignalFile for timestamps and signal paths. When it
    /// is null, those helpers choose the clock.
    /// </summary>
    private readonly TimeProvider? time;

    /// <summary>
    /// Error text of the failed SignalResult that UnassignCourierAsync returns when CourierClaim
    /// refuses the handoff, so callers can tell this refusal apart from an upload failure.
    /// </summary>
    public const string UnassignAfterPickup = "picked_up";

    /// <summary>
    /// No argument is checked here. A sink passed now can later be replaced or cleared through
    /// Sink.
    /// </summary>
    public OrderActionsRepository(IS3Storing storage, Func<string?> ordersBucket, ISignalCommandSink? sink = null, TimeProvider? time = null)
    {
        this.storage = storage;
        this.ordersBucket = ordersBucket;
        this.time = time;
        Sink = sink;
    }

    /// <summary>
    /// Optional signal delivery port. Null → legacy direct bucket upload.
    /// </summary>
    public ISignalCommandSink? Sink { get; set; }

    /// <summary>
    /// The register context passed to <c>PosRegister.WithOnPayment</c> for every signal before it is written.
    /// </summary>
    public PosRegister? Register { get; set; }

    // ----- Command plumbing -------------------------------------------------------------

    private string NowIso() => OrderPayloads.NowIso(time);

    /// <summary>
    /// Shared writer: stamps the payload with the register context, then delivers it through the
    /// sink or the bucket. Returns a SignalResult that carries the path on the bucket path.
    /// </summary>
    private async System.Threading.Tasks.Task<SignalResult> WriteSignalAsync(
        string domainFolder, string orderId, JsonObject payload, string action, string? locationId, System.Threading.CancellationToken ct)
    {
        // Runs before the branch, so the sink and the bucket both receive the same stamped
        // payload.
        payload = PosRegister.WithOnPayment(payload, Register);
        // The pattern reads Sink once into a local, so this call keeps the sink it saw even if the
        // property changes while it awaits.
        if (Sink is { } sink)
        {
            // The sink's result is returned unchanged, and exceptions from the sink are not caught
            // here. The location travels only on this path; the bucket file does not carry it
            // apart from the payload.
            return await sink.SubmitAsync(new SignalCommand(new SignalTarget.Order(domainFolder, orderId, action), "order", payload, Location: locationId), ct).ConfigureAwait(false);
        }

        // Legacy bucket path - upload the signal file to the orders bucket.
        var orderKey = domainFolder.ToUpperInvariant() + "/" + orderId.ToUpperInvariant() + ".order.json";
        // Example: domainFolder "main" and orderId "a1b" give the key "MAIN/A1B.order.json".
        // SignalPath then derives the file path from that key, the action and the clock.
        var path = SignalFile.SignalPath(orderKey, action, time);
        try
        {
            // ordersBucket() is evaluated here, at upload time.
            await storage.UploadTextAsync(ordersBucket(), path, SignalFile.JsonString(payload, time), ct).ConfigureAwait(false);
            // On success the path is reported back so callers can locate the written signal file.
            return new SignalResult(true, "success", path, null, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The catch filter lets a cancellation requested through ct propagate as an exception.
            // Any other failure, including an OperationCanceledException not caused by ct, becomes
            // a failed result carrying the exception message.
            return new SignalResult(false, "failed", path, ex.Message, null);
        }
    }

    /// <summary>
    /// No update command in this class passes loc, so update signals are always written without a
    /// location.
    /// </summary>
    private System.Threading.Tasks.Task<SignalResult> UpdateAsync(string d, string id, JsonObject p, System.Threading.CancellationToken ct, string? loc = null) =>
        WriteSignalAsync(d, id, p, "update", loc, ct);

    // ----- Public command API -----------------------------------------------------------

    /// <summary>Create a new order in a location: signal file with action "create" and the new file's payload.</summary>
    public System.Threading.Tasks.Task<SignalResult> CreateOrderAsync(
        string domainFolder, string orderId, JsonObject data, string? locationId = null, System.Threading.CancellationToken ct = default) =>
        WriteSignalAsync(domainFolder, orderId, data, "create", locationId, ct);

    /// <summary>
    /// The caller's payload is written unchanged apart from the register stamp.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> UpdateOrderFieldsAsync(string d, string id, JsonObject payload, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, payload, ct);

    /// <summary>
    /// The status payload comes from OrderPayloads.Status, merged with the optional extra string
    /// fields.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> SetOrderStatusAsync(string d, string id, string status,
        IReadOnlyDictionary<string, string>? extra = null, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.Status(status, extra), ct);

    /// <summary>
    /// Fixed status "in_progress".
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> SendToKitchenAsync(string d, string id, System.Threading.CancellationToken ct = default) =>
        SetOrderStatusAsync(d, id, "in_progress", null, ct);

    /// <summary>
    /// Fixed status "completed".
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> MarkCompletedAsync(string d, string id, System.Threading.CancellationToken ct = default) =>
        SetOrderStatusAsync(d, id, "completed", null, ct);

    /// <summary>
    /// Adds paidAt, taken from the injected clock at the moment the command is built, not when the
    /// signal is processed.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> MarkPaidAsync(string d, string id, System.Threading.CancellationToken ct = default) =>
        SetOrderStatusAsync(d, id, "paid", new Dictionary<string, string> { ["paidAt"] = NowIso() }, ct);

    /// <summary>
    /// Fixed status "awaiting_pickup".
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> MarkAwaitingPickupAsync(string d, string id, System.Threading.CancellationToken ct = default) =>
        SetOrderStatusAsync(d, id, "awaiting_pickup", null, ct);

    /// <summary>
    /// The payment time comes from NowIso, so the injected clock also controls tests.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> PayWithTipAsync(string d, string id, double tip, string method, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.PayWithTip(NowIso(), tip, method), ct);

    /// <summary>
    /// Record a structured POS payment: method, total, tip, cash received/change and the shift's cashier.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> PayWithPosPaymentAsync(
        string d, string id, string method, double total, double tip,
        double? received, double? change,
        string? shiftId, string? cashierSub, string? operatorSub = null,
        IReadOnlyList<PaymentShare>? orderPayments = null,
        System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, Receipts.PaySignal(method, Receipts.PosPaymentBody(method, total, tip, received, change, NowIso(), shiftId, cashierSub, operatorSub, orderPayments)), ct);

    /// <summary>
    /// reason and by stay optional. OrderPayloads.Cancel receives them with the current time.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> CancelOrderAsync(string d, string id, string? reason = null, CancelledBy? by = null, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.Cancel(NowIso(), reason, by), ct);

    /// <summary>Accept the given lines of an order.</summary>
    public System.Threading.Tasks.Task<SignalResult> AcceptOrderAsync(string d, string id, IReadOnlyList<string> lineIds, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.Accept(lineIds), ct);

    // ----- Item writes ------------------------------------------------------------------

    /// <summary>Flip one line's workflow status.</summary>
    public System.Threading.Tasks.Task<SignalResult> UpdateItemStatusAsync(string d, string id, string lineId, string workflowStatus,
        bool alsoSetInProgress = false, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, ServeFlow.ItemStatusChangesPayload([lineId], workflowStatus, alsoSetInProgress), ct);

    /// <summary>
    /// Multi-line form of UpdateItemStatusAsync, which wraps its single lineId in a one-element
    /// collection for the same payload builder.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> UpdateItemsStatusAsync(string d, string id, IReadOnlyList<string> lineIds, string workflowStatus,
        bool alsoSetInProgress = false, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, ServeFlow.ItemStatusChangesPayload(lineIds, workflowStatus, alsoSetInProgress), ct);

    /// <summary>Fire a COURSE: partial items write marking its lines fired.</summary>
    public System.Threading.Tasks.Task<SignalResult> FireCourseAsync(string d, string id, IReadOnlyList<string> lineIds, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, Coursing.FireCoursePayload(lineIds), ct);

    /// <summary>Prep-ahead: write the prepared payload as one update.</summary>
    public System.Threading.Tasks.Task<SignalResult> PrepAheadAsync(string d, string id, JsonObject payload, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, payload, ct);

    /// <summary>Record when this course was fired to the kitchen.</summary>
    public System.Threading.Tasks.Task<SignalResult> SetCourseFireAtAsync(string d, string id, int course, string iso, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, Coursing.KitchenFireAtPayload(course, iso), ct);

    /// <summary>
    /// The reprint description is turned into its payload by Coursing.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> RepeatToKitchenAsync(string d, string id, Coursing.KitchenReprint reprint, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, Coursing.KitchenReprintPayload(reprint), ct);

    /// <summary>
    /// The iso string is passed through as given and not parsed here.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> SetTableScheduleAsync(string d, string id, string iso, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, Coursing.TableSchedulePayload(iso), ct);

    /// <summary>
    /// Stamps the taking staff member's sub and name with the current time.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> TakeOrderAsync(string d, string id, string sub, string name, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, ServeFlow.TakeOrderPayload(sub, name, NowIso()), ct);

    // ----- Order lines ------------------------------------------------------------------

    /// <summary>Append one composed line.</summary>
    public System.Threading.Tasks.Task<SignalResult> AppendItemJsonAsync(string d, string id, JsonObject item, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.AppendItem(item, NowIso()), ct);

    /// <summary>Change a line's committed quantity.</summary>
    public System.Threading.Tasks.Task<SignalResult> ChangeItemQuantityAsync(string d, string id, string lineId, double quantity,
        JsonObject? posVoids = null, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.ChangeQuantity(lineId, quantity, NowIso(), posVoids), ct);

    /// <summary>Remove a committed line outright.</summary>
    public System.Threading.Tasks.Task<SignalResult> RemoveItemAsync(string d, string id, string lineId,
        JsonObject? posVoids = null, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.RemoveItem(lineId, NowIso(), posVoids), ct);

    /// <summary>
    /// Only the dismissal time is supplied, so the payload shape is up to OrderPayloads.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> DismissWaiterCallAsync(string d, string id, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.DismissWaiterCall(NowIso()), ct);

    /// <summary>
    /// Both the QR code and its display name go into the payload.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> TransferToTableAsync(string d, string id, string qrCode, string qrCodeName, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.TransferTable(qrCode, qrCodeName), ct);

    /// <summary>
    /// COURIER CLAIM: assign an order to a courier; <paramref name="override"/> reassigns an existing claim.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> AssignCourierAsync(string d, string id, string sub, string name,
        bool @override, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, CourierClaim.Assign(sub, name, NowIso(), @override), ct);

    /// <summary>RELEASE the claim - refused once the order no longer allows a handoff.</summary>
    public System.Threading.Tasks.Task<SignalResult> UnassignCourierAsync(string d, string id, OrderFile current,
        System.Threading.CancellationToken ct = default)
    {
        // Checked against the order snapshot the caller passes in, not a fresh read, so a stale
        // snapshot can let the release through or refuse it.
        if (!CourierClaim.HandoffAllowed(current))
        {
            // No signal is written on refusal. The already-completed task has a null path and
            // UnassignAfterPickup as its error.
            return System.Threading.Tasks.Task.FromResult(new SignalResult(false, "failed", null, UnassignAfterPickup, null));
        }

        // The release payload takes no arguments, so it does not depend on who held the claim.
        return UpdateAsync(d, id, CourierClaim.Unassign(), ct);
    }

    /// <summary>Lifecycle command → one update signal.</summary>
    public async System.Threading.Tasks.Task<SignalResult> LifecycleCommandAsync(string d, string id, OwnerLifecycle.Command cmd,
        System.Threading.CancellationToken ct = default)
    {
        // The payload is built solely from the command and does not pass through
        // PosRegister.WithOnPayment.
        var payload = OwnerLifecycle.BuildSignal(cmd);
        if (Sink is { } sink)
        {
            // No location is sent, and exceptions from the sink propagate to the caller.
            return await sink.SubmitAsync(new SignalCommand(new SignalTarget.Order(d, id, "update"), "order", payload), ct).ConfigureAwait(false);
        }

        // Same key shape as WriteSignalAsync, for example "MAIN/A1B.order.json".
        var orderKey = d.ToUpperInvariant() + "/" + id.ToUpperInvariant() + ".order.json";
        var path = SignalFile.SignalPath(orderKey, "update", time);
        // Upload failures are not caught here, so they surface as exceptions rather than a failed
        // SignalResult.
        await storage.UploadTextAsync(ordersBucket(), path, SignalFile.JsonString(payload, time), ct).ConfigureAwait(false);
        return new SignalResult(true, "success", path, null, null);
    }

    /// <summary>
    /// An explicit precheckAt wins. Otherwise the current time is used.
    /// </summary>
    public System.Threading.Tasks.Task<SignalResult> MarkPrecheckAsync(string d, string id, string? precheckAt = null, System.Threading.CancellationToken ct = default) =>
        UpdateAsync(d, id, OrderPayloads.Precheck(precheckAt ?? NowIso()), ct);
}
