namespace Garvora.Pos.Money;

/// <summary>
/// What a staff code resolved to: the ACTIVE account only, already
/// valid and spendable. Preview, gates, progress and receipt all read THIS record.
/// </summary>
public sealed record CorporatePreview(string AccountId, string EmployeeName,
    string? ClientName, long BalanceMinor, long SpendableMinor,
    string? AllowancePeriod, long? AllowanceMinor,
    long SpentInPeriodMinor, bool Postpaid, long? CreditRemainingMinor);
