namespace Garvora.UI.Theme;

/// <summary>How <see cref="PosTheme"/> turns a <see cref="PosResource"/> value into a WPF resource.</summary>
public enum PosResourceKind
{
    /// <summary>A 0xAARRGGBB colour, published as a Color and a brush.</summary>
    Color,
    /// <summary>A double.</summary>
    Number,
    /// <summary>A double corner radius.</summary>
    Radius,
    /// <summary>A <see cref="PosThickness"/>.</summary>
    Thickness,
    /// <summary>An OpenType weight (int).</summary>
    FontWeight,
    /// <summary>A font family name list.</summary>
    FontFamily,
    /// <summary>A <see cref="PosEffect"/>, or null for none.</summary>
    Effect,
    /// <summary>A <see cref="PosPress"/>.</summary>
    Press,
}

/// <summary>The visual state a template reads from <see cref="PosVisual"/>.<c>State</c>.</summary>
public enum PosVisualState
{
    Normal,
}
