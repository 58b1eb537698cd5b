namespace Garvora.UI.Input;

/// <summary>The touch panning a <c>ScrollViewer</c> is given when it loads.</summary>
public enum TouchPanning
{
    /// <summary>The viewer keeps its own panning mode.</summary>
    Leave,
    VerticalOnly,
    HorizontalOnly,
    /// <summary>Both axes can pan.</summary>
    Both,
}

/// <summary>The pure decision behind <c>TouchScrolling</c>: which panning a viewer gets.</summary>
public static class TouchPanningRule
{
    /// <summary>
    /// A viewer whose <c>None</c> was set locally, the inner viewer of a text field (touch selects text
    /// there) and a viewer with both scroll bars disabled are left alone; otherwise the axes whose
    /// scroll bar is not disabled pan.
    /// </summary>
    public static TouchPanning For(bool horizontalDisabled, bool verticalDisabled, bool textHost, bool setLocally)
    {
        if (setLocally || textHost || (horizontalDisabled && verticalDisabled))
            return TouchPanning.Leave;
        if (horizontalDisabled)
            return TouchPanning.VerticalOnly;
        return verticalDisabled ? TouchPanning.HorizontalOnly : TouchPanning.Both;
    }
}
