namespace Garvora.Pos.Data;

/// <summary>
/// Screen descriptor for SETUP: one DISPLAY, as it reports itself. <see cref="PxW"/>/<see cref="PxH"/>
/// are the display's size in pixels.
/// </summary>
public sealed record PosScreenInfo(
    int PxW, int PxH,
    double? Scale = null, double? Dpi = null,
    bool? Touch = null, bool Primary = false,
    string Role = "free",
    // Physical diagonal in inches; null where the OS does not report one.
    double? DiagonalIn = null,
    // Display name as the OS reports it; null where the OS gives none.
    string? Model = null,
    // Panel orientation; null = unreported.
    string? Orientation = null);
