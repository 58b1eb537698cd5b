namespace Garvora.Pos.Host;

/// <summary>
/// The nested category strip's state, as a decision over the hierarchy and the
/// selected page.
/// </summary>
public enum CategoryStripKind {
    /// <summary>
    /// None means no strip is shown; Flat and Level follow from the hierarchy and selected page.
    /// </summary>
    None,
    Flat,
    Level,
}
