namespace Garvora.Pos.Money;

/// <summary>Customer a running-account (debt) leg is charged to.</summary>
public sealed record DebtorRef(string Phone, string? Name = null);
