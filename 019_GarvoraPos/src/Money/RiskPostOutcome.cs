namespace Garvora.Pos.Money;

/// <summary>The closed answer to one risk-audit write.</summary>
public enum RiskPostOutcome {
    /// <summary>Recorded, or the same audit already was.</summary>
    Stored,

    /// <summary>The server refused the audit as malformed.</summary>
    Rejected,

    /// <summary>Could not be written.</summary>
    Unavailable,
}
