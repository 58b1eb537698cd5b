namespace Garvora.Pos.Service.LabelPrint;

/// <summary>The locale's own words for the kg/L long form, which the number format cannot carry, so the words travel beside the locale pack
/// and the label picks them by its own language.</summary>
public sealed record PriceTagWords(string PerKg, string Per100g, string PerL);
