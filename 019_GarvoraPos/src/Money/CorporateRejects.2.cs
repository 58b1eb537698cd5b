namespace Garvora.Pos.Money;

/// <summary>
/// Fixed-set mapping from the server's structured reject code to a kiosk message kind.
/// The <c>string detail</c> fields the server also emits are never branched on here.
/// </summary>
public static class CorporateRejects
{
    /// <summary>
    /// Codes are matched exactly and case-sensitively. Anything unrecognised, including null, falls
    /// to Generic, so new server codes never throw.
    /// </summary>
    public static CorporateReject Of(string? code) => code switch
    {
        "not_found" or "account_not_found" => CorporateReject.NotFound,
        "inactive" => CorporateReject.Inactive,
        "insufficient_balance" => CorporateReject.Insufficient,
        "over_allowance" => CorporateReject.OverAllowance,
        "over_credit_limit" => CorporateReject.OverCreditLimit,
        "already_redeemed" => CorporateReject.AlreadyApplied,
        "nothing_to_redeem" => CorporateReject.NothingDue,
        _ => CorporateReject.Generic,
    };
}

/// <summary>A categorised corporate failure the till reacts to distinctly.</summary>
public sealed class CorporateException(CorporateReject reason, string message) : Exception(message)
{
    public CorporateReject Reason { get; } = reason;
}
