namespace Garvora.Pos.Catalog;

/// <summary>One item of a header cluster: a preferred width and the narrowest it may become.
/// <see cref="Grow"/> items start from their minimum width and share the space left on their line.</summary>
public readonly record struct PosFlowItem(double Width, double MinWidth = 0, bool Grow = false);

/// <summary>Where a <see cref="PosFlowItem"/> landed: the wrap line it chose and its horizontal span on that line.</summary>
public readonly record struct PosFlowPlace(int Line, double X, double Width);

/// <summary>
/// Action-bar result: whether save follows the commands, whether pay shares its line, save's x, and
/// both widths.
/// </summary>
public readonly record struct PosDockFlow(
    bool SaveAfterCommands,
    bool PayBesideSave,
    double SaveX,
    double SaveWidth,
    double PayWidth);
