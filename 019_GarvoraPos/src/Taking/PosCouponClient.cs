/*
 * Posts a prepared validation body through the injected MoneyPost and maps the outcome to a
 * PosCouponResult. Cancellation is the only exception that reaches callers.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Pos.Money;

namespace Garvora.Pos.Taking;

public sealed class PosCouponClient
{
    private readonly MoneyPost _post;

    public PosCouponClient(MoneyPost post) => _post = post;

    public async Task<PosCouponResult> ValidateAsync(
        JsonObject body, string code, string? currency, string checkedFor, CancellationToken ct = default)
    {
        // A StaffApiException's status decides between Invalid and Unavailable. Any other failure
        // except cancellation counts as Unavailable.
        try
        {
            var r = await _post(PosCoupon.Path, body, ct).ConfigureAwait(false);
            return PosCoupon.Parse(r, code, currency, checkedFor);
        }
        catch (StaffApiException sae) { return PosCoupon.OfHttpStatus(sae.Status); }
        catch (Exception e) when (e is not OperationCanceledException) { return PosCouponResult.Unavailable.Instance; }
    }
}
