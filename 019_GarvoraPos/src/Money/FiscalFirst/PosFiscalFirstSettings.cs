namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>The POS settings for FiscalFirst: whether fiscalising an order through FiscalFirst is on,
/// and which fiscalisation variant is used. The variant is open text and defaults to <c>"full"</c>.</summary>
public sealed record PosFiscalFirstSettings(bool Enabled = false, string Variant = "full");
