/*
 * Closes a gift card or membership balance as a refund through the admin API. CloseAsync picks the
 * endpoint and id field by kind, posts the body through the injected MoneyPost and hands the reply
 * to ParseQuote. A preview request adds a flag to the same body. Staff API errors resurface as
 * StoredValueRefundException with the server's error code.
 */
namespace Garvora.Pos.Money;

public sealed record StoredValueRefundQuote(long RefundMinor, string Label, bool Duplicate);

public sealed class StoredValueRefundException : Exception
{
    public string Code { get; }
}

public sealed class StoredValueRefundClient
{
    private readonly MoneyPost _post;

    public StoredValueRefundClient(MoneyPost post) => _post = post;

    public async Task<StoredValueRefundQuote> CloseAsync(string userId, string locationId, StoredValueKind kind,
        string operationId, long maxMinor, bool preview, CancellationToken ct = default)
    {
        // Any other kind throws before a request is sent.
        var (path, idName, id) = kind switch
        {
            StoredValueKind.GiftCard c => ("/admin/commerce/giftcards/refund", "cardId", c.CardId),
            StoredValueKind.Membership m => ("/admin/commerce/memberships/refund", "membershipId", m.MembershipId),
            _ => throw new StoredValueRefundException("giftcard_load_refund_via_issue"),
        };
        var body = new System.Text.Json.Nodes.JsonObject
        {
            ["userId"] = userId,
            ["locationId"] = locationId,
            [idName] = id,
            ["operationId"] = operationId,
            ["maxMinor"] = maxMinor,
        };
        // The flag is only added when true, so a real close carries no preview field.
        if (preview) body["preview"] = true;
        System.Text.Json.Nodes.JsonObject response;
        try { response = await _post(path, body, ct).ConfigureAwait(false); }
        catch (Orders.Data.StaffApiException ex) { throw new StoredValueRefundException(ex.ErrorCode); }
        return ParseQuote(kind, response);
    }

    /// <summary>
    /// Membership replies read refundMinor and planName; gift card replies read refundedMinor and
    /// last4. A missing amount becomes 0 and a missing label becomes empty. Duplicate is set only
    /// by an explicit true.
    /// </summary>
    public static StoredValueRefundQuote ParseQuote(StoredValueKind kind, System.Text.Json.Nodes.JsonObject response) =>
        kind is StoredValueKind.Membership
            ? new StoredValueRefundQuote(MoneyApi.Long(response, "refundMinor") ?? 0,
                MoneyApi.Str(response, "planName") ?? "", MoneyApi.Bool(response, "duplicate") == true)
            : new StoredValueRefundQuote(MoneyApi.Long(response, "refundedMinor") ?? 0,
                MoneyApi.Str(response, "last4") ?? "", MoneyApi.Bool(response, "duplicate") == true);
}

