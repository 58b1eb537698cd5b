namespace Garvora.Scan;

/// <summary>Keyboard-wedge keystroke timing on a hid-keyboard event.</summary>
public sealed record HidTiming(long TotalMs, long MaxGapMs, int Keys);
