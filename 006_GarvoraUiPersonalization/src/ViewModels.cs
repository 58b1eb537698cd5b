namespace Garvora.UiPersonalization;

/// <summary>The kind of control an input field is rendered with.</summary>
public enum InputControl
{
    Text,
    Number,
    Enum,
    Date,
    Time,
    Entity,
    /// <summary>
    /// Unsupported is for a field no other control can render.
    /// </summary>
    Unsupported,
}
