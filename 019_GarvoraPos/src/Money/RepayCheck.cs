namespace Garvora.Pos.Money;

/// <summary>What limits settling with the repay box.</summary>
public enum RepayCheck {
    /// <summary>
    /// Empty and TooMuch are the two limits the repay box checks before settling.
    /// </summary>
    Ok,
    Empty,
    TooMuch,
}
