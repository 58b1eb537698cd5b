using System.Text.Json;
using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>
/// Pure gift-card helpers: the local redeem clamp and the partial-payment
/// row encoding, which keeps the card's last four digits in the row's
/// unknown fields so the parts[] shape is unchanged.
/// </summary>
public static class GiftCards
{
    /// <summary>
    /// The id is derived from the card, so applying the same card again gives the same id and
    /// MergeParts replaces the earlier row. Ids are cut to 40 characters of card id, so two cards
    /// sharing a 40-character prefix collide.
    /// </summary>
    public static string PartId(string cardId) =>
        "gc_" + (cardId.Length > 40 ? cardId[..40] : cardId);

    /// <summary>Amount due, floored at zero and capped at the non-negative balance.</summary>
    public static long CapMinor(long amountDueMinor, long balanceMinor) =>
        Math.Max(0, Math.Min(Math.Max(0, amountDueMinor), Math.Max(0, balanceMinor)));

    /// <summary>
    /// Sum of the gift-card rows already applied; a missing list counts
    /// as none and non-finite amounts count as zero.
    /// </summary>
    public static long PaidMinor(IEnumerable<OrderPartialPayment>? partials) =>
        (partials ?? []).Where(p => p.Method == "giftcard")
            .Sum(p => double.IsFinite(p.AmountMinor)
                ? KotlinMath.RoundToLong(p.AmountMinor) : 0L);

    /// <summary>
    /// Returns null when the row has no extra fields or the value is not a JSON string.
    /// </summary>
    public static string? Last4Of(OrderPartialPayment p) =>
        p.UnknownFields is { } extra &&
        extra.TryGetValue("giftCardLast4", out var v) &&
        v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    public static OrderPartialPayment Part(
        string cardId, string? last4, long amountMinor, string paidAt)
    {
        var p = new OrderPartialPayment
        {
            Id = PartId(cardId),
            AmountMinor = Math.Max(0L, amountMinor),
            Method = "giftcard",
            Mode = "amount",
            PaidAt = paidAt,
        };
        // A blank last4 writes no extra field, so Last4Of returns null for that row.
        if (!string.IsNullOrWhiteSpace(last4))
            p.UnknownFields = new Dictionary<string, JsonElement>
            {
                ["giftCardLast4"] = JsonSerializer.SerializeToElement(last4),
            };
        return p;
    }

    /// <summary>
    /// Appends the extra rows to base, dropping base rows that share an
    /// id with an extra row so nothing is counted twice.
    /// </summary>
    public static IReadOnlyList<OrderPartialPayment> MergeParts(
        IReadOnlyList<OrderPartialPayment>? @base,
        IReadOnlyList<OrderPartialPayment> extra)
    {
        // With nothing to add, the base list is returned as is, or an empty list when it is null.
        if (extra.Count == 0)
            return @base ?? [];
        var ids = extra.Select(p => p.Id).Where(id => id is not null).ToHashSet();
        IReadOnlyList<OrderPartialPayment> merged =
        [
            .. (@base ?? []).Where(p => p.Id is null || !ids.Contains(p.Id)),
            .. extra,
        ];
        return merged;
    }
}

/// <summary>
/// Maps a server reject code to the gift-card reject shown to the
/// cashier; unknown codes fall back to the generic reject.
/// </summary>
public static class GiftCardRejects
{
    public static GiftCardReject Of(string code) => code switch
    {
        "not_found" => GiftCardReject.NotFound,
        "disabled" => GiftCardReject.Disabled,
        "expired" => GiftCardReject.Expired,
        "currency_mismatch" => GiftCardReject.CurrencyMismatch,
        "no_balance" => GiftCardReject.NoBalance,
        _ => GiftCardReject.Generic,
    };
}
