namespace Garvora.Pos.Money.StoreCredit;

/// <summary>
/// A store-credit request for a sale: the pay mode, the recipient's e-mail,
/// the sale number and an optional language code.
/// </summary>
public sealed record StoreCreditRequest(string PayMode, string Email, string SaleNumber, string? Lang = null);
