namespace Garvora.UI.Input;

/// <summary>The axis a drag pan has committed to (see <see cref="DragScrollRule.Start"/>).</summary>
public enum DragAxis
{
    Vertical,
    Horizontal,
}

/// <summary>Which mouse presses <c>DragScrolling</c> turns into a drag pan.</summary>
public enum MouseDragScroll
{
    /// <summary>No drag panning by mouse at all.</summary>
    Off,
    /// <summary>Only presses WPF promoted from touch or pen (the default).</summary>
    Promoted,
    /// <summary>Every left-button press, including a real mouse.</summary>
    Always,
}
