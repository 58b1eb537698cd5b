namespace Garvora.Pos.Money;

/// <summary>
/// Records compare by value, so equal Phone but different Name counts as a different debtor.
/// </summary>
public sealed record DebtorRef(string Phone, string? Name = null);
