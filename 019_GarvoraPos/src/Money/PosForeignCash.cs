/*
 * Immutable records carrying foreign-currency cash settings, the enabled list of currencies, and a
 * quote's amounts in foreign and local terms.
 */
namespace Garvora.Pos.Money;

/// <summary>Chet el valyutasi: ISO-kod, kurs, kurs sanasi va manba.</summary>
public sealed record ForeignCashCurrency(string Code, double Rate, string RateDate, string Source);

public sealed record ForeignCashSettings(
    bool Enabled,
    IReadOnlyList<ForeignCashCurrency> Currencies,
    bool Acked = false)
{
    /// <summary>
    /// Disabled, with no currencies and Acked false; one shared instance is reused.
    /// </summary>
    public static ForeignCashSettings Empty { get; } = new(false, []);
}

public sealed record ForeignCashQuote(double DueForeign, double Received, double LocalEquiv, double Change, double ShortForeign);
