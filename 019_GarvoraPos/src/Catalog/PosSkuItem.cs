namespace Garvora.Pos.Catalog;

/// <summary>Product-level SKU data: its axes and its variants.</summary>
public sealed record PosSkuItem(
    IReadOnlyList<PosSkuAxis> Axes,
    IReadOnlyList<PosSkuVariant> Variants)
{
    /// <summary>
    /// One shared instance with no axes and no variants. Other items built from Array.Empty lists
    /// compare equal to it, because record equality compares the list references.
    /// </summary>
    public static PosSkuItem Empty { get; } = new(Array.Empty<PosSkuAxis>(), Array.Empty<PosSkuVariant>());
}

/// <summary>One selectable option inside a single PosSkuGroup block.</summary>
public sealed record PosSkuChoice(
    string VariantId,
    string Label,
    string Group,
    string Short,
    string? SwatchHex = null,
    string? Sku = null,
    double Price = 0);

/// <summary>Group of choices for one axis.</summary>
public sealed record PosSkuGroup(
    string Title,
    IReadOnlyList<PosSkuChoice> Choices);
