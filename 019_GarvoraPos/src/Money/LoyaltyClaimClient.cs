/*
 * Posts one loyalty claim through the injected MoneyPost function and turns the server's JSON
 * reply into a LoyaltyClaimResult. The write gate is checked before any request, and staff-API and
 * transport failures both become a LoyaltyClaimException carrying a short error code.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Orders.Data;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.Money;

/// <summary>
/// Loyalty claim: one code posted to <c>/admin/commerce/loyalty-claim</c> for a user,
/// location and order; the server answers with the pending flag and the stamp and
/// point counts.
/// </summary>
public sealed class LoyaltyClaimClient
{
    public const string Path = "/admin/commerce/loyalty-claim";

    private readonly MoneyPost post;
    public LoyaltyClaimClient(MoneyPost post) => this.post = post;

    public async Task<LoyaltyClaimResult> ClaimAsync(
        string userId, string locationId, string domain, string orderId,
        string? phone, string? actorName, CancellationToken ct = default)
    {
        // When the gate refuses the stored-value write point, nothing is sent and the caller gets
        // the code "design_mode".
        if (PosWriteGate.Current.Refuses(PosWritePoint.StoredValue, "ClaimAsync"))
        {
            throw new LoyaltyClaimException("design_mode");
        }

        System.Text.Json.Nodes.JsonObject r;
        try
        {
            r = await post(Path,
                LoyaltyClaim.RequestBody(userId, locationId, domain, orderId, phone, actorName), ct)
                .ConfigureAwait(false);
        }
        catch (StaffApiException e)
        {
            // Status 0 becomes the generic "failed"; any other status is mapped by
            // LoyaltyClaim.ErrorOf together with the server's error code.
            throw new LoyaltyClaimException(e.Status == 0
                ? "failed"
                : LoyaltyClaim.ErrorOf(e.Status, e.ErrorCode));
        }
        catch (HttpRequestException)
        {
            throw new LoyaltyClaimException("failed");
        }
        // Missing or unreadable fields fall back to false and 0; the int casts truncate, so 3.9
        // stamps becomes 3.
        return new LoyaltyClaimResult(
            Pending: MoneyApi.Bool(r, "pending") ?? false,
            Stamps: (int)(MoneyApi.Num(r["stamps"]) ?? 0),
            Points: (int)(MoneyApi.Num(r["points"]) ?? 0));
    }
}
