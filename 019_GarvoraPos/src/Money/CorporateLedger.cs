namespace Garvora.Pos.Money;

/// <summary>
/// A live read of a corporate account, shown only for the payment method already chosen.
/// Money is integer minor units throughout — never a float. Nulls mark state the server
/// declines to answer; zero is a real reading.
/// </summary>
public sealed record CorporatePreview(
    string AccountId,
    string EmployeeName,
    string? ClientName,
    long BalanceMinor,
    long SpendableMinor,
    string AllowancePeriod,
    long? AllowanceMinor,
    long SpentInPeriodMinor,
    bool Postpaid,
    long? CreditRemainingMinor);

/// <summary>The outcome of a successful redemption, echoed back by the server.</summary>
public sealed record CorporateRedeemed(long RedeemedMinor, bool Postpaid);
