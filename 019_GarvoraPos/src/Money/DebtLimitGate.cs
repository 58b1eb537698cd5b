namespace Garvora.Pos.Money;

/// <summary>What a charge over the debt limit requires.</summary>
public enum DebtLimitGate {
    /// <summary>
    /// None charges as is; Confirm and Pin are the two steps a charge over the limit can require.
    /// </summary>
    None,
    Confirm,
    Pin,
}
