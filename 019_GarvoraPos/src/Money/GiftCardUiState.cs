/*
 * Immutable gift-card screen state: the preview, suggested amount, error text and the cards
 * already applied, each with the amount used and its remaining balance.
 */
namespace Garvora.Pos.Money;

public sealed record AppliedGiftCard(string Last4, long AppliedMinor, long BalanceMinor);

public sealed record GiftCardUiState
{
    public bool Busy { get; init; }
    public GiftCardPreview? Preview { get; init; }
    public double? Suggested { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<AppliedGiftCard> Applied { get; init; } = Array.Empty<AppliedGiftCard>();
}
