namespace Garvora.Pos.Catalog;

/// <summary>
/// Prix forcé d'un article : le prix appliqué, le motif, et en option l'horodatage
/// (<c>At</c>) et l'auteur (<c>By</c>) du forçage.
/// </summary>
public sealed record PriceOverride(double Price, string Reason, string? At = null, string? By = null);
