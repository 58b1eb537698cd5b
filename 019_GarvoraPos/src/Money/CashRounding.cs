namespace Garvora.Pos.Money;

/// <summary>Cash rounding settings of the terminal.</summary>
/// <param name="Enabled">Whether cash rounding is switched on.</param>
/// <param name="Step">Rounding step.</param>
/// <param name="Mode">Rounding mode.</param>
public sealed record CashRoundingSettings(bool Enabled, int Step, string Mode)
{
    /// <summary>Defaults: disabled, step 5, mode "nearest".</summary>
    public static CashRoundingSettings Empty { get; } = new(false, 5, "nearest");
}

/// <summary>Evaluation context for cash rounding.</summary>
/// <param name="Country">The bill's country; null = no country filter.</param>
/// <param name="FiscalDevice">null = don't check.</param>
/// <param name="HasPartials">Whether the bill has partial payments.</param>
public sealed record CashRoundingContext(string? Country, bool? FiscalDevice = null, bool HasPartials = false);

/// <summary>
/// The terminal's cash rounding settings together with the country and fiscal device
/// they apply to.
/// </summary>
public sealed record CashRoundingRule(
    CashRoundingSettings Settings,
    string? Country,
    bool? FiscalDevice)
{
    /// <summary>Evaluate under this rule with the bill's own context.</summary>
    public CashRoundingContext Context(bool hasPartials) => new(Country, FiscalDevice, hasPartials);
}
