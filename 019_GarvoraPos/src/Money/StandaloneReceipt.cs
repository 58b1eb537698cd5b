namespace Garvora.Pos.Money;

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
