namespace Garvora.Pos.Service.Appointments;

/// <summary>
/// Flat (id, name, price) projection of one tenant service the POS
/// can tick onto a consultation sheet.
/// </summary>
public sealed record VisitCatalogHit(
    string Id,
    string Name,
    double? PriceMajor);

/// <summary>
/// Snapshot of the tenant's deposit ledger.
/// </summary>
public sealed record VisitDepositState(
    long   AvailableMinor,
    long   CapturedMinor,
    string Currency,
    string? Blocked);
