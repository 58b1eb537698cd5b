namespace Garvora.Pos.Service.LabelPrint;

/// <summary>Back-of-label print facts from the tagged product's catalog — net quantity, per-identity kg/L view and the was-price — the C# peer of
/// the terminal's <c>scanTagFacts(target)</c> product-record read (display.js). A print may be initiated on a POS whose local copy never synced
/// that product, so the catalog node is then the only answer. <c>null</c> is valid: every consumer renders blank rather than inventing zero out of
/// a missing record.</summary>
public sealed record PriceTagCatalogFacts(double? CompareAtPrice = null, double? NetGrams = null, double? NetMl = null, int? SoldByWeightPer = null);
