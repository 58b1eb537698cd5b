namespace Garvora.Pos.Money;

/// <summary>Why a corporate account cannot pay.</summary>
public enum CorporateReject {
    /// <summary>
    /// Unavailable stands apart from the account rejections, and Generic covers anything not named.
    /// </summary>
    NotFound,
    Inactive,
    Insufficient,
    OverAllowance,
    OverCreditLimit,
    AlreadyApplied,
    NothingDue,
    Unavailable,
    Generic,
}

/// <summary>Why a gift card cannot pay.</summary>
public enum GiftCardReject {
    NotFound,
    Disabled,
    Expired,
    CurrencyMismatch,
    NoBalance,
    Generic,
}
