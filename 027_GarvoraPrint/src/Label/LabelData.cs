namespace Garvora.Print.Label;

/// <summary>
/// Content of one label; only the name is required, every other field is optional.
/// </summary>
public sealed record LabelData(
    string Name,
    string? Price = null,
    bool PriceMark = false,
    string? Unit = null,
    string? Category = null,
    string? Storage = null,
    string? Expiry = null,
    string? PackedDate = null,
    string? Supplier = null,
    string? BarcodeValue = null,
    string? QrValue = null,
    string? OldPrice = null,
    string? PromoText = null,
    string? PricePer = null,
    string? UnitPrice = null,
    string? Store = null);
