namespace Garvora.Pos.Money;

/// <summary>Why a stored-value tender cannot be returned as cash from here.</summary>
public enum StoredValueRefundBlock {
    /// <summary>The sale's lines could not be confirmed from the local cache.</summary>
    Load,

    /// <summary>
    /// The server holds the real balance and this station is offline.
    /// </summary>
    Offline,

    /// <summary>
    /// An exchange on the sale has not landed on the server yet; the refund
    /// must wait for it.
    /// </summary>
    Exchange,
}

/// <summary>Reasons a tip declaration is rejected.</summary>
public enum TipDeclareFailure {
    /// <summary>
    /// Like Forbidden and Generic, decided when the declaration is rejected.
    /// </summary>
    Locked,

    /// <summary>
    /// Like Forbidden and Generic, decided when the declaration is rejected.
    /// </summary>
    NotWorked,

    /// <summary>The signed-in context no longer holds the worktime grant.</summary>
    Forbidden,

    /// <summary>Anything else; no data is saved.</summary>
    Generic,
}
