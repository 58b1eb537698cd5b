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
    Search,
}

/// <summary>The pure decisions behind <c>TouchKeyboard</c>.</summary>
public static class TouchKeyboardRules
{
    /// <summary>The <c>InputScopeNameValue</c> member name for an entry kind.</summary>
    public static string ScopeName(TextEntryKind kind) => kind switch
    {
        TextEntryKind.Digits or TextEntryKind.Pin => "Digits",
        TextEntryKind.Decimal => "Number",
        TextEntryKind.Email => "EmailSmtpAddress",
        TextEntryKind.Password => "Password",
        TextEntryKind.Phone => "TelephoneNumber",
        _ => "Default",
    };

    /// <summary>
    /// How far the keyboard rectangle (its corners in content coordinates) covers the bottom of the
    /// content: the content height below the keyboard's top edge, or 0 when the two do not overlap.
    /// </summary>
    public static double BottomInset(double width, double height, double left, double top, double right, double bottom)
    {
        if (right <= 0 || left >= width || bottom <= 0 || top >= height)
            return 0;
        return height - Math.Max(0, top);
    }
}
