/*
 * Sends gift-card lookup, issue and load requests through one shared post delegate and turns the
 * JSON replies into result records. Each public method builds a body with the caller's ids, posts
 * it to a route under the shared base path through CallAsync, and reads reply fields with the
 * MoneyApi helpers. CallAsync turns a staff API error that carries an error code into a
 * GiftCardLoadException with that code. Issue and load also throw "generic" when the reply has no
 * cardId.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money.GiftCardLoad
{
    /// <summary>
    /// The three-route admin client for the designed-value flow: lookup (read-only), issue, load
    /// (online). Raw `userId` in the body.
    /// </summary>
    public sealed class GiftCardLoadClient
    {
        /// <summary>
        /// All three routes go through this delegate, called with the route path, the JSON body and
        /// the cancellation token.
        /// </summary>
        private readonly MoneyPost post;

        private const string BasePath = "/admin/commerce/giftcards";

        public GiftCardLoadClient(MoneyPost post) { this.post = post; }

        /// <summary>Read-only resolution.</summary>
        public async Task<GiftCardLookup> LookupAsync(string userId, string locationId, string code, string currency, CancellationToken ct = default)
        {
            var body = new JsonObject { ["userId"] = userId, ["locationId"] = locationId, ["code"] = code };
            // A blank or whitespace-only currency is left out of the body rather than sent as an
            // empty value.
            if (!string.IsNullOrWhiteSpace(currency)) body["currency"] = currency;
            var o = await CallAsync(BasePath + "/lookup", body, ct).ConfigureAwait(false);
            // Each flag is compared with true, so a missing or null field reads as false; the
            // balance stays nullable for Mode to handle.
            return new GiftCardLookup(
                MoneyApi.Bool(o, "valid") == true, MoneyApi.Str(o, "reason"), MoneyApi.Str(o, "cardId"), MoneyApi.Str(o, "last4"),
                MoneyApi.Long(o, "balanceMinor"), MoneyApi.Bool(o, "loadable") == true, MoneyApi.Bool(o, "activatable") == true,
                MoneyApi.Bool(o, "inPool") == true, MoneyApi.Bool(o, "physical") == true);
        }

        /// <summary>Issues a physical card from the pool with its first amount.</summary>
        public async Task<GiftCardLoadDone> ActivateAsync(string userId, string locationId, string code, long amountMinor, string currency, string note, string operationId, CancellationToken ct = default)
        {
            var body = new JsonObject
            {
                ["userId"] = userId, ["locationId"] = locationId, ["amountMinor"] = amountMinor, ["currency"] = currency,
                ["code"] = code,
                ["physical"] = true, ["note"] = note, ["operationId"] = operationId,
            };
            var o = await CallAsync(BasePath + "/issue", body, ct).ConfigureAwait(false);
            var cardId = MoneyApi.Str(o, "cardId") ?? throw new GiftCardLoadException("generic");
            // With no balance in the reply, the issued amount is used, since a new card holds
            // exactly its first amount; last4 falls back to an empty string.
            return new GiftCardLoadDone("activate", cardId, MoneyApi.Str(o, "last4") ?? "", MoneyApi.Long(o, "balanceMinor") ?? amountMinor, null, MoneyApi.Bool(o, "duplicate") == true);
        }

        /// <summary>Top up an ACTIVE card. The reference is its CODE — the money lands on the keyed card.</summary>
        public async Task<GiftCardLoadDone> LoadAsync(string userId, string locationId, string code, long amountMinor, string currency, string operationId, CancellationToken ct = default)
        {
            var body = new JsonObject { ["userId"] = userId, ["locationId"] = locationId, ["code"] = code, ["amountMinor"] = amountMinor, ["currency"] = currency, ["operationId"] = operationId };
            var o = await CallAsync(BasePath + "/load", body, ct).ConfigureAwait(false);
            var cardId = MoneyApi.Str(o, "cardId") ?? throw new GiftCardLoadException("generic");
            // Unlike activation, a missing balance falls back to 0, and a missing loadId stays
            // null.
            return new GiftCardLoadDone("load", cardId, MoneyApi.Str(o, "last4") ?? "", MoneyApi.Long(o, "balanceMinor") ?? 0, MoneyApi.Str(o, "loadId"), MoneyApi.Bool(o, "duplicate") == true);
        }

        private async Task<JsonObject> CallAsync(string path, JsonObject body, CancellationToken ct)
        {
            // The filter lets exceptions without an error code propagate unchanged.
            try { return await post(path, body, ct).ConfigureAwait(false); }
            catch (StaffApiException e) when (!string.IsNullOrEmpty(e.ErrorCode)) { throw new GiftCardLoadException(e.ErrorCode!); }
        }
    }
}
