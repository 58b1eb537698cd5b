/*
 * Turns each order action into a JSON payload through helpers such as OrderPayloads, Receipts,
 * ServeFlow, Coursing and CourierClaim, then sends it through one shared write path. Every method
 * except CreateOrderAsync goes through UpdateAsync with the "update" action. WriteSignalAsync
 * merges the current Register into the payload, then submits to Sink if one is set, or else
 * uploads a signal file to the bucket. Sink and Register are mutable properties read on each call,
 * so changing them affects only later writes. LifecycleCommandAsync has its own path: it skips the
 * register merge, and its upload errors are not turned into a result.
 */
namespace Garvora.Orders.Signals;

using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Core.Signal;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.Orders.Courier;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Orders.Taking;

// Every order write as a signal. Each method builds its action payload and submits it
// through the signal sink to the order's target; with no sink the signal file is uploaded
// directly and failures are classified.
public sealed class OrderActionsRepository
{
    // Failure reason returned when the courier handoff is not allowed.
    public const string UnassignAfterPickup = "picked_up";

    /// <summary>
    /// Used only when no sink is set, for direct uploads of signal files.
    /// </summary>
    private readonly IS3Storing _storage;
    /// <summary>
    /// The bucket name is a delegate that is called on every direct upload, so a changed bucket
    /// takes effect without rebuilding the repository.
    /// </summary>
    private readonly Func<string> _ordersBucket;
    /// <summary>
    /// May be null; it is passed to NowIso and SignalFile so that timestamps and signal paths can
    /// be driven by an injected clock.
    /// </summary>
    private readonly TimeProvider? _time;

    public OrderActionsRepository(
        IS3Storing storage,
        Func<string> ordersBucket,
        ISignalCommandSink? sink = null,
        TimeProvider? time = null)
    {
        _storage = storage;
        _ordersBucket = ordersBucket;
        _time = time;
        Sink = sink;
    }

    /// <summary>
    /// This is settable after construction: setting it to null switches later writes to direct
    /// upload, and setting a sink routes them through SubmitAsync.
    /// </summary>
    public ISignalCommandSink? Sink { get; set; }

    // Register context merged into every payload as `onPayment`.
    public PosRegister? Register { get; set; }

    /// <summary>
    /// The single source of "now" for paidAt, tip, take-order, item-edit and precheck stamps, so a
    /// fake TimeProvider makes all of them deterministic.
    /// </summary>
    private string NowIso() => OrderPayloads.NowIso(_time);

    private async Task<SignalResult> WriteSignalAsync(
        string domainFolder, string orderId, JsonObject payload,
        string action, string? locationId, CancellationToken ct)
    {
        // The merge runs before the branch, so sink submissions and direct files both carry the
        // register context. The result is reassigned because WithOnPayment returns the payload to
        // use.
        payload = PosRegister.WithOnPayment(payload, Register);
        if (Sink is { } sink)
        {
            // On the sink path, the result is whatever the sink returns; this method adds no error
            // handling of its own.
            return await sink.SubmitAsync(new SignalCommand(
                new SignalTarget.Order(domainFolder, orderId, action),
                "order", payload, null, locationId),
                ct).ConfigureAwait(false);
        }

        // No sink: write the signal file directly, failures still classified.
        var fileName = $"{domainFolder.ToUpperInvariant()}/{orderId.ToUpperInvariant()}.order.json";
        // The file key is the uppercased folder and id. For example, folder "cafe" and id "ab12"
        // give "CAFE/AB12.order.json", which SignalPath then combines with the action and the
        // clock.
        var path = SignalFile.SignalPath(fileName, action, _time);
        try
        {
            await _storage.UploadTextAsync(
                _ordersBucket(), path, SignalFile.JsonString(payload, _time), ct).ConfigureAwait(false);
            // The path is returned on success so the caller can tell which signal file was
            // written.
            return new SignalResult(true, "success", path, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException escape only when the caller's token is
            // cancelled. Any other exception, including a cancellation not caused by ct, becomes a
            // failed result whose last field is the classified failure as text.
            return new SignalResult(false, "failed", path, UserFailures.Classify(exception).ToString());
        }
    }

    /// <summary>
    /// No caller in this class passes loc, so update signals always go out with a null location;
    /// only CreateOrderAsync forwards a locationId.
    /// </summary>
    private Task<SignalResult> UpdateAsync(
        string d, string id, JsonObject p, CancellationToken ct, string? loc = null)
        => WriteSignalAsync(d, id, p, "update", loc, ct);

    /// <summary>
    /// This is the only write that uses the "create" action, and the data object is sent as given,
    /// apart from the register merge.
    /// </summary>
    public Task<SignalResult> CreateOrderAsync(
        string domainFolder, string orderId, JsonObject data, string? locationId = null, CancellationToken ct = default)
        => WriteSignalAsync(domainFolder, orderId, data, "create", locationId, ct);

    public Task<SignalResult> UpdateOrderFieldsAsync(
        string d, string id, JsonObject payload, CancellationToken ct = default)
        => UpdateAsync(d, id, payload, ct);

    /// <summary>
    /// The extra entries are handed to OrderPayloads.Status along with the status string, which is
    /// how MarkPaidAsync attaches its paidAt field.
    /// </summary>
    public Task<SignalResult> SetOrderStatusAsync(
        string d, string id, string status, IReadOnlyDictionary<string, string>? extra = null, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.Status(status, extra), ct);

    public Task<SignalResult> SendToKitchenAsync(string d, string id, CancellationToken ct = default)
        => SetOrderStatusAsync(d, id, "in_progress", null, ct);

    public Task<SignalResult> MarkCompletedAsync(string d, string id, CancellationToken ct = default)
        => SetOrderStatusAsync(d, id, "completed", null, ct);

    /// <summary>
    /// paidAt is taken when this method is called, not when the sink or upload completes.
    /// </summary>
    public Task<SignalResult> MarkPaidAsync(string d, string id, CancellationToken ct = default)
        => SetOrderStatusAsync(d, id, "paid", new Dictionary<string, string> { ["paidAt"] = NowIso() }, ct);

    public Task<SignalResult> MarkAwaitingPickupAsync(string d, string id, CancellationToken ct = default)
        => SetOrderStatusAsync(d, id, "awaiting_pickup", null, ct);

    public Task<SignalResult> PayWithTipAsync(string d, string id, double tip, string method, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.PayWithTip(NowIso(), tip, method), ct);

    public Task<SignalResult> PayWithPosPaymentAsync(
        string d, string id, string method, double total, double tip,
        double? received, double? change, string? shiftId, string cashierSub,
        string? operatorSub = null, IReadOnlyList<PaymentShare>? orderPayments = null, CancellationToken ct = default)
    {
        // The POS body is built first from the amounts, shift and cashier data, then wrapped by
        // PaySignal with the same method string.
        return UpdateAsync(d, id, Receipts.PaySignal(
            method, Receipts.PosPaymentBody(method, total, tip, received, change, NowIso(), shiftId, cashierSub, operatorSub, orderPayments)), ct);
    }

    public Task<SignalResult> CancelOrderAsync(
        string d, string id, string? reason = null, CancelledBy? by = null, CancellationToken ct = default,
        ReceiptApproval? approval = null, string? expectStatus = null)
        => UpdateAsync(d, id, OrderPayloads.Cancel(NowIso(), reason, by, approval, expectStatus), ct);

    /// <summary>
    /// A single signal carries the whole lineIds list, along with any acceptedBy and expectStatus
    /// values.
    /// </summary>
    public Task<SignalResult> AcceptOrderAsync(
        string d, string id, IReadOnlyList<string> lineIds, CancellationToken ct = default, AcceptedBy? acceptedBy = null,
        string? expectStatus = null)
        => UpdateAsync(d, id, OrderPayloads.Accept(lineIds, acceptedBy, expectStatus), ct);

    /// <summary>
    /// A single line id is wrapped in a one-element array, so single and bulk item updates build
    /// the same payload shape.
    /// </summary>
    public Task<SignalResult> UpdateItemStatusAsync(
        string d, string id, string lineId, string workflowStatus, bool alsoSetInProgress = false, CancellationToken ct = default)
        => UpdateAsync(d, id, ServeFlow.ItemStatusChangesPayload(new[] { lineId }, workflowStatus, alsoSetInProgress), ct);

    public Task<SignalResult> UpdateItemsStatusAsync(
        string d, string id, IReadOnlyList<string> lineIds, string workflowStatus, bool alsoSetInProgress = false, CancellationToken ct = default)
        => UpdateAsync(d, id, ServeFlow.ItemStatusChangesPayload(lineIds, workflowStatus, alsoSetInProgress), ct);

    public Task<SignalResult> FireCourseAsync(string d, string id, IReadOnlyList<string> lineIds, CancellationToken ct = default)
        => UpdateAsync(d, id, Coursing.FireCoursePayload(lineIds), ct);

    public Task<SignalResult> PrepAheadAsync(string d, string id, JsonObject payload, CancellationToken ct = default)
        => UpdateAsync(d, id, payload, ct);

    public Task<SignalResult> SetCourseFireAtAsync(string d, string id, int course, string iso, CancellationToken ct = default)
        => UpdateAsync(d, id, Coursing.KitchenFireAtPayload(course, iso), ct);

    public Task<SignalResult> RepeatToKitchenAsync(string d, string id, Coursing.KitchenReprint reprint, CancellationToken ct = default)
        => UpdateAsync(d, id, Coursing.KitchenReprintPayload(reprint), ct);

    public Task<SignalResult> SetTableScheduleAsync(string d, string id, string? iso, CancellationToken ct = default)
        => UpdateAsync(d, id, Coursing.TableSchedulePayload(iso), ct);

    public Task<SignalResult> TakeOrderAsync(string d, string id, string sub, string name, CancellationToken ct = default)
        => UpdateAsync(d, id, ServeFlow.TakeOrderPayload(sub, name, NowIso()), ct);

    public Task<SignalResult> AppendItemJsonAsync(string d, string id, JsonObject item, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.AppendItem(item, NowIso()), ct);

    public Task<SignalResult> ChangeItemQuantityAsync(
        string d, string id, string lineId, double quantity, JsonObject? posVoids = null, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.ChangeQuantity(lineId, quantity, NowIso(), posVoids), ct);

    public Task<SignalResult> RemoveItemAsync(string d, string id, string lineId, JsonObject? posVoids = null, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.RemoveItem(lineId, NowIso(), posVoids), ct);

    public Task<SignalResult> DismissWaiterCallAsync(string d, string id, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.DismissWaiterCall(NowIso()), ct);

    public Task<SignalResult> TransferToTableAsync(
        string d, string id, string qrCode, string? qrCodeName, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.TransferTable(qrCode, qrCodeName), ct);

    /// <summary>
    /// The override flag goes into the claim payload unchanged; no check is done here before
    /// writing.
    /// </summary>
    public Task<SignalResult> AssignCourierAsync(string d, string id, string sub, string name, bool @override, CancellationToken ct = default)
        => UpdateAsync(d, id, CourierClaim.Assign(sub, name, NowIso(), @override), ct);

    public Task<SignalResult> UnassignCourierAsync(string d, string id, OrderFile current, CancellationToken ct = default)
    {
        // The guard is checked only against the caller's OrderFile snapshot. When it refuses,
        // nothing is submitted or uploaded.
        if (!CourierClaim.HandoffAllowed(current))
        {
            // The failure has a null path and UnassignAfterPickup as its reason, so callers can
            // tell this refusal apart from a write failure.
            return Task.FromResult(new SignalResult(false, "failed", null, UnassignAfterPickup));
        }

        return UpdateAsync(d, id, CourierClaim.Unassign(), ct);
    }

    public async Task<SignalResult> LifecycleCommandAsync(
        string d, string id, OwnerLifecycle.Command cmd, CancellationToken ct = default)
    {
        // The lifecycle JSON is not passed through PosRegister.WithOnPayment, so these signals
        // never carry the onPayment context.
        var json = OwnerLifecycle.BuildSignal(cmd);
        if (Sink is { } sink)
        {
            // The command is built without the trailing null and location arguments that
            // WriteSignalAsync passes.
            return await sink.SubmitAsync(new SignalCommand(
                new SignalTarget.Order(d, id, "update"), "order", json),
                ct).ConfigureAwait(false);
        }

        // Uses the same uppercased key and "update" action as the direct path in WriteSignalAsync.
        var path = SignalFile.SignalPath($"{d.ToUpperInvariant()}/{id.ToUpperInvariant()}.order.json", "update", _time);
        // There is no try/catch here, so a storage exception reaches the caller instead of coming
        // back as a failed SignalResult.
        await _storage.UploadTextAsync(_ordersBucket(), path, SignalFile.JsonString(json, _time), ct).ConfigureAwait(false);
        // The three-argument result leaves the failure reason at its default.
        return new SignalResult(true, "success", path);
    }

    // Stamps the precheck moment: the given one, or now.
    public Task<SignalResult> MarkPrecheckAsync(string d, string id, string? precheckAt = null, CancellationToken ct = default)
        => UpdateAsync(d, id, OrderPayloads.Precheck(precheckAt ?? NowIso()), ct);
}
