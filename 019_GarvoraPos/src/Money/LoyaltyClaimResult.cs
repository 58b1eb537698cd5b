namespace Garvora.Pos.Money;

/// <summary>Answer of a loyalty redeem: whether it is still pending, and the stamps and points
/// it moved.</summary>
public sealed record LoyaltyClaimResult(bool Pending, int Stamps, int Points);

/// <summary>
/// A typed loyalty-claim reject; Message and Code carry the raw reject code.
/// </summary>
public sealed class LoyaltyClaimException(string code) : Exception(code) {
    public string Code { get; } = code;
}
