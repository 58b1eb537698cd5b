using Garvora.Pos.Catalog;

namespace Garvora.Pos.Controller;

/// <summary>
/// The one POS view-settings document, behind the seam the products controller
/// owns.
/// </summary>
public interface IPosViewSettingsSource {
    /// <summary>
    /// The freshest already-fetched settings, or the last settled document.
    /// Never fetches; the caller fetches when this comes back unresolved.
    /// </summary>
    Task<PosViewSettings?> PeekAsync(string locationId, CancellationToken ct = default);

    /// <summary>Fetch the settings on a miss.</summary>
    Task<PosViewSettings?> FetchAsync(string locationId, CancellationToken ct = default);
}
