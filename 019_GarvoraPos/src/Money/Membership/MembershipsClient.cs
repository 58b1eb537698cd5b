/*
 * Sends membership requests through the injected post delegate, with every path under BasePath.
 * Both public methods build a JSON body and pass it to CallAsync. CallAsync turns a
 * StaffApiException into a MembershipApiException whose code is the server error code, or "http_"
 * plus the status when there is none. ListPlansAsync maps the reply to plans, and IssueAsync maps
 * it to the issued membership.
 */
using System.Text.Json.Nodes;
using Garvora.Orders.Data;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Money.Membership;

/// <summary>Izdavanje i popis planova. /admin/commerce/memberships.</summary>
public sealed class MembershipsClient(MoneyPost post)
{
    public const string BasePath = "/admin/commerce/memberships";

    /// <summary>Popis planova članarina za lokaciju.</summary>
    public async Task<IReadOnlyList<MembershipPlan>> ListPlansAsync(string userId, string locationId, CancellationToken ct = default)
    {
        var res = await CallAsync("/plans",
            new JsonObject { ["userId"] = userId, ["locationId"] = locationId, ["op"] = "list" }, ct).ConfigureAwait(false);
        // A missing or non-array "plans" gives an empty list; elements that are not objects, or
        // that MembershipPlan.Of maps to null, are skipped.
        return res["plans"] is not JsonArray arr ? [] : arr.OfType<JsonObject>().Select(MembershipPlan.Of).OfType<MembershipPlan>().ToList();
    }

    /// <summary>Izdaje članarinu po planu i vraća podatke izdane članarine.</summary>
    public async Task<IssuedMembership> IssueAsync(string userId, string locationId, MembershipSaleDraft d, string operationId, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["userId"] = userId, ["locationId"] = locationId, ["planId"] = d.PlanId, ["priceMinor"] = d.PriceMinor, ["generateCode"] = true,
        };
        // The customer fields are added only when they hold non-whitespace text; otherwise they
        // are left out of the body.
        if (!string.IsNullOrWhiteSpace(d.CustomerName)) body["customerName"] = d.CustomerName;
        if (!string.IsNullOrWhiteSpace(d.CustomerPhone)) body["customerPhone"] = d.CustomerPhone;
        body["operationId"] = operationId;
        var res = await CallAsync("/issue", body, ct).ConfigureAwait(false);
        // A reply without membershipId throws "no_membership_id" rather than returning a partial
        // membership.
        if (MoneyApi.Str(res, "membershipId") is not { } id) throw new MembershipApiException("no_membership_id");
        var m = res["membership"] as JsonObject;
        // last4 and expiresAt come from the nested membership object and are null when it is
        // missing; a missing duplicate flag counts as false.
        return new IssuedMembership(id, MoneyApi.Str(res, "code"), m is null ? null : MoneyApi.Str(m, "last4"),
            m is null ? null : MoneyApi.Str(m, "expiresAt"), MoneyApi.Bool(res, "duplicate") ?? false);
    }

    private async Task<JsonObject> CallAsync(string path, JsonObject body, CancellationToken ct)
    {
        try { return await post(BasePath + path, body, ct).ConfigureAwait(false); }
        catch (StaffApiException ex) { throw new MembershipApiException(ex.ErrorCode ?? $"http_{ex.Status}"); }
    }
}
