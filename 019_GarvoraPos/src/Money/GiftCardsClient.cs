using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>One POS gift-card sale's idempotency state: a fresh key,
/// reused verbatim across retries of the same fingerprint.</summary>
public sealed class SaleOperationKey
{
    private readonly Func<long> _now;
    private readonly Func<double> _rnd;
    private readonly Lock _gate = new();
    private (string Key, string Fingerprint)? _current;

    public SaleOperationKey(Func<long>? now = null, Func<double>? rnd = null)
    {
        // The clock and random sources can be injected so tests can pin the key. The defaults are
        // Unix milliseconds and the shared Random.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _rnd = rnd ?? Random.Shared.NextDouble;
    }

    /// <summary>Base36 key <c>&lt;prefix&gt;_&lt;ms&gt;_&lt;rand&gt;</c>.
    /// New key for a new fingerprint, the same one on a replay of it; a new
    /// sale calls <see cref="Clear"/>.</summary>
    public string KeyFor(string prefix, string fingerprint)
    {
        // The check, mint and store run under one lock, so two concurrent calls with the same
        // fingerprint can never mint two different keys.
        lock (_gate)
        {
            // The key is reused only while the fingerprint matches exactly. Any change to amount,
            // method or folded email mints a new key and replaces the stored one.
            if (_current is { } c && c.Fingerprint == fingerprint)
                return c.Key;
            // Math.Pow(36, 8) bounds the random part to at most eight base-36 digits, and PadLeft
            // keeps it exactly eight wide, so a small draw such as 35 becomes "0000000z".
            string rand = ToBase36((long)Math.Floor(_rnd() * Math.Pow(36, 8))).PadLeft(8, '0');
            string key = $"{prefix}_{ToBase36(_now())}_{rand}";
            _current = (key, fingerprint);
            return key;
        }
    }

    /// <summary>Drop the current key (a new sale must never reuse it). A
    /// new key is born on the next KeyFor call.</summary>
    public void Clear()
    {
        lock (_gate)
            _current = null;
    }

    /// <summary>The gift-card movement's idempotency fingerprint —
    /// <c>gc|&lt;amount&gt;|&lt;method&gt;|&lt;email&gt;</c>. The email is
    /// trimmed and folded lower-case, so a retype differing only in case
    /// keeps the same key, while a different email changes the fingerprint
    /// and mints a fresh key.</summary>
    public static string GiftCardFingerprint(long amountMinor, string method, string? email) =>
        string.Join('|', "gc", amountMinor.ToString(CultureInfo.InvariantCulture), method,
            (email ?? "").Trim().ToLowerInvariant());

    internal static string ToBase36(long v)
    {
        if (v == 0) return "0";
        bool neg = v < 0;
        // The value is negated in decimal rather than long, because -long.MinValue overflows a
        // long but fits in a decimal.
        decimal n = neg ? -(decimal)v : v;
        var digits = new Stack<char>();
        while (n > 0)
        {
            const string alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";
            // The stack pops the most significant digit first, which reverses the
            // least-significant-first order in which the digits are produced.
            digits.Push(alphabet[(int)(n % 36)]);
            // With n non-negative, Floor acts as integer division, so the loop ends after one step
            // per base-36 digit; for example, 1295 gives "zz".
            n = decimal.Floor(n / 36);
        }
        return (neg ? "-" : "") + new string(digits.ToArray());
    }
}

/// <summary>A gift-card preview: card id, last four digits, balance,
/// currency and expiry.</summary>
public sealed record GiftCardPreview(
    string CardId, string Last4, long BalanceMinor, string Currency, string? ExpiresAt);

/// <summary>A recorded redemption (fresh debit or
/// <c>Duplicate</c> exact-replay).</summary>
public sealed record GiftCardRedeemed(
    string CardId, string? Last4, long AppliedMinor, long BalanceMinor, bool Duplicate);

/// <summary>An issued card carrying the one-time secret <c>Code</c>;
/// replays surface as <c>Duplicate</c>; the balance is the one the server
/// reports.</summary>
public sealed record IssuedGiftCard(
    string CardId, string? Code, string? Last4, long BalanceMinor, bool? Emailed, bool Duplicate);

/// <summary>The gift-card wire's failures — the reject code surfaces as
/// <see cref="Reason"/>.</summary>
public sealed class GiftCardException : Exception
{
    public GiftCardReject Reason { get; }

    public GiftCardException(GiftCardReject reason) : base(reason.ToString()) => Reason = reason;
}

/// <summary>Client for the gift-card lookup, redeem and issue
/// endpoints.</summary>
public sealed class GiftCardsClient(MoneyPost post)
{
    public const string BasePath = "/admin/commerce/giftcards";

    /// <summary>Card issue (POST /issue) for a user, location and amount in
    /// minor units. A non-empty trimmed <paramref name="recipientEmail"/> is
    /// sent along with <paramref name="lang"/> when given. The response
    /// carries the card and its one-time <c>code</c>; a replay is flagged
    /// <c>duplicate</c> (Duplicate = true).</summary>
    public async Task<IssuedGiftCard> IssueAsync(
        string userId, string locationId, long amountMinor, string currency,
        string? note, string? recipientEmail, string? lang,
        string? operationId, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["amountMinor"] = amountMinor,
            ["currency"] = currency,
        };
        if (!string.IsNullOrWhiteSpace(note))
            body["note"] = note;
        string? recipient = recipientEmail?.Trim();
        if (recipient is { Length: > 0 })
        {
            body["recipientEmail"] = recipient;
            // lang is only attached when a recipient email is present.
            if (lang is not null) body["lang"] = lang;
        }
        // operationId is always written, even when null, so the body holds an explicit operationId
        // entry in every case.
        body["operationId"] = operationId;

        var res = await CallAsync($"{BasePath}/issue", body, ct).ConfigureAwait(false);
        // An issue response without a cardId is unusable, so it fails as a generic reject instead
        // of producing a card with no id.
        return new IssuedGiftCard(
            MoneyApi.Str(res, "cardId") ?? throw new GiftCardException(GiftCardReject.Generic),
            MoneyApi.Str(res, "code"), MoneyApi.Str(res, "last4"),
            MoneyApi.Long(res, "balanceMinor") ?? amountMinor,
            MoneyApi.Bool(res, "emailed"), MoneyApi.Bool(res, "duplicate") == true);
    }

    /// <summary>Read-only preview. A non-match throws with the server's
    /// reason code.</summary>
    public async Task<GiftCardPreview> LookupAsync(
        string userId, string locationId, string code, string? currency,
        CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["code"] = code,
        };
        if (!string.IsNullOrWhiteSpace(currency))
            body["currency"] = currency;
        var res = await CallAsync($"{BasePath}/lookup", body, ct).ConfigureAwait(false);
        // A lookup needs both valid == true and a cardId. A missing valid flag counts as a
        // failure, and the server's reason code is mapped through GiftCardRejects.
        if (MoneyApi.Bool(res, "valid") != true || MoneyApi.Str(res, "cardId") is null)
            throw new GiftCardException(GiftCardRejects.Of(MoneyApi.Str(res, "reason")));
        return new GiftCardPreview(
            MoneyApi.Str(res, "cardId")!, MoneyApi.Str(res, "last4"),
            MoneyApi.Long(res, "balanceMinor") ?? 0,
            MoneyApi.Str(res, "currency"), MoneyApi.Str(res, "expiresAt"));
    }

    /// <summary>Redeems an amount from a card for an order; an exact replay
    /// surfaces as <c>duplicate</c>; returns the card's balance after this
    /// redemption.</summary>
    public async Task<GiftCardRedeemed> RedeemAsync(
        string userId, string locationId, string orderId, string cardId,
        long amountMinor, string currency, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["userId"] = userId,
            ["locationId"] = locationId,
            ["orderId"] = orderId,
            ["amountMinor"] = amountMinor,
            ["cardId"] = cardId,
        };
        if (!string.IsNullOrWhiteSpace(currency))
            body["currency"] = currency;
        var res = await CallAsync($"{BasePath}/redeem", body, ct).ConfigureAwait(false);
        return new GiftCardRedeemed(
            MoneyApi.Str(res, "cardId") ?? cardId, MoneyApi.Str(res, "last4"),
            MoneyApi.Long(res, "appliedMinor") ?? 0,
            MoneyApi.Long(res, "balanceMinor") ?? 0,
            MoneyApi.Bool(res, "duplicate") == true);
    }

    /// <summary>One seam all endpoints ride: the authed post, a staff API
    /// error → GiftCardException (cancellation stays cancellation).</summary>
    private async Task<JsonObject> CallAsync(
        string path, JsonObject body, CancellationToken ct)
    {
        try
        {
            return await post(path, body, ct).ConfigureAwait(false);
        }
        catch (Orders.Data.StaffApiException ex)
        {
            throw new GiftCardException(GiftCardRejects.Of(ex.ErrorCode));
        }
    }
}
