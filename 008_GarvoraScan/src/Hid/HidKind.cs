namespace Garvora.Scan.Hid;

/// <summary>What the scan engine made of one key event — consumed (a scanner
/// keystroke it assembled), pass-through (a human keystroke), or a completed scan.</summary>
public enum HidKind
{
    /// <summary>A scanner keystroke the engine assembled — the host suppresses the
    /// event.</summary>
    Consumed,

    /// <summary>A human keystroke (not inside a scanner burst) — the host lets it
    /// flow to the focused input.</summary>
    PassThrough,

    /// <summary>A completed scan burst — the host feeds the scan event to its sink.</summary>
    Scan,
}
