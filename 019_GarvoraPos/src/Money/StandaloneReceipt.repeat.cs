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

