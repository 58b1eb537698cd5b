namespace Garvora.Pos.Catalog;

/// <summary>
/// The two settings that govern the reader's tip behaviour.
/// <c>Mode</c> is the tipping mode (<see cref="TerminalTippingMode"/>);
/// <c>CustomAmount</c> allows a custom tip amount.
/// </summary>
public sealed record ReaderTipSettings(
    TerminalTippingMode Mode = TerminalTippingMode.Auto,
    bool CustomAmount = false);
