/*
 * Saves a guest allergy into the order-taking state and, when an order is targeted, patches that
 * order too, then marks the value as sent or sets an error.
 */
using Garvora.Core.Models;
using Garvora.Core.Orders;
using Garvora.Device;
using Garvora.Orders.Data;
using Garvora.Orders.Taking;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.Money.FreePrice;
using Garvora.Pos.Sync;
using Garvora.Pos.Taking;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

public sealed partial class PosOrderController : IAsyncDisposable
{
    private async Task<bool> SetProviderAllergyAsync(
        Garvora.Core.Orders.GuestAllergy value,
        CancellationToken ct)
    {
        value = GuestAllergies.Normalize(value);
        var cur = T;
        var target = cur.TargetOrder;
        // No order to patch, so the value is kept locally and counts as success.
        if (target == null)
        {
            SetTaking(x => x with
            {
                GuestAllergy = value,
                Error = null,
            });
            return true;
        }
        var loc = cur.Location;
        // Without a location there is no prefix to address the order, so the state is left
        // unchanged.
        if (loc == null) return false;
        // Set before the await so it shows at once, and kept even if saving fails.
        SetTaking(x => x with
        {
            GuestAllergy = value,
            Error = null,
        });
        var patch = new JsonObject
        {
            ["guestAllergy"] = GuestAllergies.ToJson(value),
            ["updatedAt"] = NowIso(),
        };
        var ok = false;
        try
        {
            var result = await _orders.Actions.UpdateOrderFieldsAsync(
                loc.S3Prefix,
                target.OrderId,
                patch,
                ct);
            ok = result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation propagates; other failures are reported and leave ok false.
            _o.OnError?.Invoke(ex, "guest allergy patch failed");
        }
        // State is read again after the await, and if the targeted order changed meanwhile, the
        // outcome is not applied to it.
        var after = T;
        if (after.TargetOrder?.OrderId != target.OrderId) return ok;
        Taking.Value = ok
            ? after with { SentGuestAllergy = value }
            : after with { Error = Texts.GuestAllergyNotSaved };
        return ok;
    }
}
