using System.Text.Json.Nodes;
using Garvora.Orders.Data;

namespace Garvora.Pos.Money;

/// <summary>
/// LIVE code-to-reason mapping: the preview explains the refusal.
/// A refusal strands nothing, so every code is checkout-side and recoverable.
/// </summary>
public static class CorporateRejects
{
    /// <summary>
    /// Null and any unlisted code fall to Generic, and both not-found spellings map to NotFound.
    /// Unavailable is never produced here; the client sets it when transport fails.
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

/// <summary>Anything the endpoint refused or the wire lost.</summary>
public sealed class CorporateException : Exception
{
    public CorporateReject Reason { get; }

    public CorporateException(CorporateReject reason) : base(reason.ToString()) => Reason = reason;
}
