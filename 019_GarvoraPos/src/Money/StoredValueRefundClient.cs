using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>Per-card refund quote returned by the server for
/// <see cref="StoredValueRefundClient.CloseAsync"/>.</summary>
public sealed record StoredValueRefundQuote(long RefundableMinor, string Last4, bool Duplicate);

/// <summary>Stored-value refund failure, carrying the server's error code.</summary>
public sealed class StoredValueRefundException : Exception
{
    public string ErrorCode { get; }
    public StoredValueRefundException(string code) : base(code) { ErrorCode = code; }
}

/// <summary>Refunds ONE gift card load or membership payment
/// (POST /admin/commerce/{giftcards|memberships}/refund). Every request carries the
/// caller's <c>operationId</c>; <c>preview</c> adds the preview flag to the request.</summary>
public sealed class StoredValueRefundClient
{
    private readonly MoneyPost _post;

    public StoredValueRefundClient(MoneyPost post) => _post = post;

    /// <summary>
    /// Throws StoredValueRefundException both for a kind with no endpoint and for a server error.
    /// The quote amounts come from the response, not from maxMinor.
    /// </summary>
    public async Task<StoredValueRefundQuote> CloseAsync(
        string userId, string locationId, StoredValueKind kind, string operationId,
        long maxMinor, bool preview, CancellationToken ct = default)
    {
        // Only gift cards and memberships map to an endpoint; any other kind throws before a
        // request is sent.
        var (path, idKey, instrumentId) = kind switch
        {
            StoredValueKind.GiftCard g => ("/admin/commerce/giftcards/refund", "cardId", g.CardId),
            StoredValueKind.Membership m => ("/admin/commerce/memberships/refund", "membershipId", m.MembershipId),
            _ => throw new StoredValueRefundException("giftcard_load_refund_via_issue"),
        };
        var body = new JsonObject
        {
            ["userId"] = userId, ["locationId"] = locationId,
            [idKey] = instrumentId,
            ["operationId"] = operationId, ["maxMinor"] = maxMinor,
        };
        // When preview is off, the flag is left out of the request rather than sent as false.
        if (preview) body["preview"] = true;
        JsonObject r;
        // Only StaffApiException is translated, and its error code is kept; other exception types
        // propagate unchanged.
        try { r = await _post(path, body, ct).ConfigureAwait(false); }
        catch (StaffApiException ex) { throw new StoredValueRefundException(ex.ErrorCode); }
        // Missing response fields become 0, an empty string and false.
        return ParseQuote(kind, r);
    }

    /// <summary>Pure wire→model mapping. A membership response has no gift-card
    /// fields (no <c>last4</c>), so the plan name stands in for the card's last four.</summary>
    public static StoredValueRefundQuote ParseQuote(StoredValueKind kind, JsonObject r)
        => kind is StoredValueKind.Membership
            ? new StoredValueRefundQuote(
                MoneyApi.Long(r, "refundMinor") ?? 0,
                MoneyApi.Str(r, "planName") ?? "",
                MoneyApi.Bool(r, "duplicate") == true)
            : new StoredValueRefundQuote(
                MoneyApi.Long(r, "refundedMinor") ?? 0,
                MoneyApi.Str(r, "last4") ?? "",
                MoneyApi.Bool(r, "duplicate") == true);
}
