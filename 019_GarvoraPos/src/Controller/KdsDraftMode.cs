namespace Garvora.Pos.Controller;

/// <summary>How draft lines reach the kitchen display.</summary>
public enum KdsDraftMode {
    /// <summary>
    /// Off keeps draft lines away from the kitchen display; the other two decide when they show.
    /// </summary>
    Off,
    Immediate,
    Next,
}
