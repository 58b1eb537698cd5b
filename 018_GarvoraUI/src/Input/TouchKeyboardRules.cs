namespace Garvora.UI.Input;

/// <summary>The outcome of a drag on a touch surface: undecided, a scroll, or a drop.</summary>
public enum DragDecision
{
    Wait,
    Scroll,
    Drop,
}

/// <summary>
/// SetScope maps each kind to an InputScope name through TouchKeyboardRules.
/// </summary>
public enum TextEntryKind
{
    Text,
    Digits,
    Decimal,
    Pin,
    Email,
    Password,
    Phone,
}
