namespace Garvora.Pos.Money;

/// <summary>
/// A settled corporate redeem as the cart shows it.
/// </summary>
/// <param name="RedeemedMinor">The charged amount in minor units.</param>
/// <param name="Postpaid">True when the account is billed postpaid.</param>
public sealed record AppliedCorporate(string EmployeeName, string ClientName, long RedeemedMinor, bool Postpaid);
