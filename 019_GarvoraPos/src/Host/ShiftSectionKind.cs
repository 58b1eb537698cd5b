namespace Garvora.Pos.Host;

/// <summary>
/// The shift box's render decision, as data over the shift state.
/// </summary>
public enum ShiftSectionKind {
    /// <summary>
    /// Loading is rendered while the shift state is still unknown.
    /// </summary>
    Loading,
    RequiredGate,
    WarningNone,
    AutoSelected,
    Picker,
}
