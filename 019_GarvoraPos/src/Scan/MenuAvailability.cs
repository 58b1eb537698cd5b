namespace Garvora.Pos.Scan;

/// <summary>Whether a product may be sold here now.</summary>
public enum MenuAvailability {
    /// <summary>
    /// NotInMenu differs from Unavailable: the product is absent, not just switched off.
    /// </summary>
    Available,
    Unavailable,
    NotInMenu,
}
