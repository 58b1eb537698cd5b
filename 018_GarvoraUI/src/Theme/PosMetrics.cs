namespace Garvora.UI.Theme;

/// <summary>Numeric thickness of a rule edge.</summary>
public readonly record struct PosThickness(
    double Left,
    double Top,
    double Right,
    double Bottom)
{
    /// <summary>
    /// Uniform sets all four edges to the same value.
    /// </summary>
    public PosThickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
    /// <summary>
    /// Horizontal sets Left and Right, vertical sets Top and Bottom: (4, 2) gives Left 4, Top 2,
    /// Right 4, Bottom 2.
    /// </summary>
    public PosThickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
}

/// <summary>Numeric values for a single drop shadow.</summary>
public sealed record PosEffect(
    double BlurRadius,
    double ShadowDepth,
    double Direction,
    uint Color,
    double Opacity);

/// <summary>Initial Y-shift and scale of a press step.</summary>
public readonly record struct PosPress(double ShiftY, double Scale);

/// <summary>Typed resource entry.</summary>
public readonly record struct PosResource(
    string Key,
    PosResourceKind Kind,
    object Value);
