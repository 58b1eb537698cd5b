namespace Garvora.Orders.RuSale;

/// <summary>
/// Dto карточки номенклатуры, нужные для ЕГАИС-декларирования: признак алкоголя и вид
/// продукции, признаки и вид маркировки, код ЕГАИС, штрихкоды, объём и крепость.
/// </summary>
public sealed record EgaisCard(
    bool IsAlcohol,
    string AlcoholCategory,
    bool RequiresMarking,
    bool MarkingRequired,
    string MarkingKind,
    string EgaisAlcCode,
    IReadOnlyList<string> Barcodes,
    double? VolumeMl,
    double? Abv
);
