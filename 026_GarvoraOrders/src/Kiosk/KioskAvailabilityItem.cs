namespace Garvora.Orders.Kiosk;

using System.Collections.Generic;

/// <summary>
///     Row shape consumed by the product-availability screen: the item
///     plus its category display name and the two availability signals
///     that screen renders (archive hide + stop-list, with an optional
///     resume time) and mutates. The VM projects iiko's repo model into
///     this so the shape stays iiko-free.
/// </summary>
/// <param name="StoplistByLocation">
///     Per-location stop-list detail alongside the derived
///     <c>Stoplist</c> boolean: LocationId → ISO-8601 <c>dateIgnore</c>,
///     empty string when the stop-list is un-timed for that location.
///     Null when the backend does not supply it.
/// </param>
public sealed record KioskAvailabilityItem(
    string Id,
    string CategoryId,
    string Name,
    string CategoryName = "",
    bool Hidden = false,
    bool Stoplist = false,
    string? StoplistUntil = null,
    IReadOnlyDictionary<string, string>? StoplistByLocation = null);
