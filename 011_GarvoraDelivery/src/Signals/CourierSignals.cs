using System;
using System.Text.Json.Nodes;
using Garvora.Core.Signal;
using Garvora.Delivery.Format;
using Garvora.Delivery.Lifecycle;
using Garvora.Sync;
using Garvora.Delivery.Models;

namespace Garvora.Delivery.Signals;

/// <summary>
/// The courier's delivery signals mapped onto the existing order.update kind - nothing new on the
/// wire. Take an order, give it back, mark picked up, mark delivered, mark the cash collected: each is an
/// order.update payload.
///
/// Built as a JSON object graph + an explicit atomic order.update request - never a hand-rolled JSON string.
/// </summary>
public static class CourierSignals
{
    // Action identity: several courier buttons keep the same status, so each carries this fixed token
    // to tell "take" from "return" at the receiver.
    public const string CourierActionKey = "courierAction";

    /// <summary>Courier takes the order; identity-marked "take".</summary>
    public static JsonObject Take(string sub, string name, string takenAtIso) =>
        new()
        {
            ["status"] = "delivering",
            ["courier"] = new JsonObject { ["sub"] = sub, ["name"] = name, ["takenAt"] = takenAtIso },
            [CourierActionKey] = "take",
        };

    /// <summary>
    /// Give the order back - clears this courier's assignment, atomically with the status flip. Every
    /// courier-owned assignment field ships empty (sub / name / takenAt / pickedUpAt) and the status goes
    /// back to awaiting_pickup. Identity-marked "return".
    /// </summary>
    public static JsonObject GiveBack() =>
        new()
        {
            ["status"] = "awaiting_pickup",
            ["courier"] = new JsonObject
                { ["sub"] = "", ["name"] = "", ["takenAt"] = "", ["pickedUpAt"] = "" },
            [CourierActionKey] = "return",
        };

    /// <summary>
    /// Mark the order PICKED UP: stamps the handover time only; the status is not touched.
    /// </summary>
    public static JsonObject PickedUp(string atIso) =>
        new()
        {
            // PickedUpAt rides the nested courier block, not a bare top-level field.
            ["courier"] = new JsonObject { ["pickedUpAt"] = atIso },
        };

    /// <summary>
    /// Mark DELIVERED, optionally carrying the proof-of-delivery fields in a nested "proof" object and,
    /// for a collected payment, paymentStatus=paid + paymentMethod + paidAt.
    /// </summary>
    public static JsonObject Delivered(ProofOfDelivery? proof, string? collectedPaymentMethod, string nowIso)
    {
        // Status and deliveredAt always ship together, whether or not proof or payment follow.
        var payload = new JsonObject
        {
            ["status"] = "delivered",
            ["courier"] = new JsonObject { ["deliveredAt"] = nowIso },
        };

        if (proof is not null)
        {
            var proofObj = new JsonObject();
            // Absent proof fields are omitted rather than sent as null, so they do not clear
            // values already on the order.
            if (proof.PhotoKey is { } pk) proofObj["photoKey"] = pk;
            if (proof.Recipient is { } r) proofObj["recipient"] = r;
            // leftAtDoor is always written, false included, unlike the optional fields around it.
            proofObj["leftAtDoor"] = proof.LeftAtDoor;
            if (proof.Pin is { } pin) proofObj["pin"] = pin;
            // The proof timestamp equals deliveredAt and paidAt, all taken from the one nowIso.
            proofObj["at"] = nowIso;
            payload["proof"] = proofObj;
        }

        // A null method means no payment was collected and no payment fields are sent; an empty
        // string still marks the order paid.
        if (collectedPaymentMethod is not null)
        {
            payload["paymentStatus"] = "paid";
            payload["paymentMethod"] = collectedPaymentMethod;
            payload["paidAt"] = nowIso;
        }

        return payload;
    }

    /// <summary>The COD tender collected.</summary>
    public static JsonObject PaidCod(string method, string nowIso) =>
        new()
        {
            ["paymentStatus"] = "paid",
            ["paymentMethod"] = method,
            ["paidAt"] = nowIso,
        };

    /// <summary>
    /// The lifecycle transition a command carries.
    /// </summary>
    public static JsonObject Lifecycle(CourierLifecycle.Command cmd) =>
        CourierLifecycle.BuildSignal(cmd);

    /// <summary>
    /// A lifecycle transition as an ATOMIC <see cref="CommandRequest"/>: an "order.update" signal on the
    /// order, with Type "courier.lifecycle" as a replay label and the trimmed command id as OperationId.
    /// </summary>
    public static CommandRequest LifecycleRequest(
        string domainFolder, string orderId,
        CourierLifecycle.Command cmd, string? locationId,
        Func<string>? signalId = null) =>
        // Build the journaled request through the shared constructor.
        SignalRoutes.Request(
            new SignalCommand(
                new SignalTarget.Order(domainFolder.ToUpperInvariant(), orderId.ToUpperInvariant(), "update"),
                "order.update", Lifecycle(cmd), null, locationId),
            signalId: signalId) with
        {
            Type = "courier.lifecycle",
            OperationId = cmd.Id.Trim(),
        };
}
