/*
 * Declares attached dependency properties on one static class, each registered through a shared
 * generic helper and paired with a typed Get/Set accessor that stores or reads the value on any
 * DependencyObject. Unset values read back as the registered default: null for the brush, effect,
 * transform and string properties, zero for CornerRadius and Thickness, false for the booleans,
 * and Normal for State. No registration here passes inherits as true, so a value applies to the
 * element it is set on and not its descendants. No change callbacks or validation are attached, so
 * setting a value only stores it and the code that reads it decides what it does.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Garvora.UI.Theme;

/// <summary>
/// <para>The <c>POS-Visual</c> contract: an attached-property API through which
/// controls receive every interaction colour from the consuming app, instead of
/// hard-coding it in their templates.</para>
/// </summary>
public static class PosVisual
{
    /// <summary>
    /// T becomes the registered property type, so a nullable reference argument such as Brush?
    /// registers as plain Brush. default! gives null for reference types and an all-zero struct for
    /// CornerRadius or Thickness. When a default is passed, T is inferred from it, as with false
    /// giving bool. WPF rejects a default whose type does not match T, and rejects a second
    /// registration of the same name on PosVisual, so each name must appear once.
    /// </summary>
    private static DependencyProperty Register<T>(string name, T defaultValue = default!, bool inherits = false) =>
        DependencyProperty.RegisterAttached(
            name,
            typeof(T),
            typeof(PosVisual),
            new FrameworkPropertyMetadata(
                defaultValue,
                inherits ? FrameworkPropertyMetadataOptions.Inherits : FrameworkPropertyMetadataOptions.None));

    #region Registration

    /// <summary>
    /// No default is passed, so an element without a set value reads a radius of zero on all four
    /// corners.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        Register<CornerRadius>("CornerRadius");

    /// <summary>
    /// Registered apart from CornerRadius with no coercion linking them, so setting one never
    /// changes the other.
    /// </summary>
    public static readonly DependencyProperty FocusRadiusProperty =
        Register<CornerRadius>("FocusRadius");

    public static readonly DependencyProperty EffectProperty =
        Register<Effect?>("Effect");

    public static readonly DependencyProperty HoverBackgroundProperty =
        Register<Brush?>("HoverBackground");

    public static readonly DependencyProperty HoverBorderBrushProperty =
        Register<Brush?>("HoverBorderBrush");

    public static readonly DependencyProperty HoverForegroundProperty =
        Register<Brush?>("HoverForeground");

    public static readonly DependencyProperty HoverEffectProperty =
        Register<Effect?>("HoverEffect");

    public static readonly DependencyProperty PressedBackgroundProperty =
        Register<Brush?>("PressedBackground");

    public static readonly DependencyProperty PressedBorderBrushProperty =
        Register<Brush?>("PressedBorderBrush");

    public static readonly DependencyProperty PressedForegroundProperty =
        Register<Brush?>("PressedForeground");

    /// <summary>
    /// Tap feedback transform applied while the element is pressed.
    /// </summary>
    public static readonly DependencyProperty PressTransformProperty =
        Register<Transform?>("PressTransform");

    public static readonly DependencyProperty SelectedBackgroundProperty =
        Register<Brush?>("SelectedBackground");

    public static readonly DependencyProperty SelectedBorderBrushProperty =
        Register<Brush?>("SelectedBorderBrush");

    public static readonly DependencyProperty SelectedForegroundProperty =
        Register<Brush?>("SelectedForeground");

    public static readonly DependencyProperty SelectedEffectProperty =
        Register<Effect?>("SelectedEffect");

    public static readonly DependencyProperty SelectedStripeBrushProperty =
        Register<Brush?>("SelectedStripeBrush");

    public static readonly DependencyProperty StripeBrushProperty =
        Register<Brush?>("StripeBrush");

    /// <summary>
    /// The false argument makes T bool, so the property is typed bool with a false default.
    /// </summary>
    public static readonly DependencyProperty ShowCheckProperty =
        Register("ShowCheck", false);

    public static readonly DependencyProperty EdgeBrushProperty =
        Register<Brush?>("EdgeBrush");

    /// <summary>
    /// Defaults to zero on every side.
    /// </summary>
    public static readonly DependencyProperty EdgeThicknessProperty =
        Register<Thickness>("EdgeThickness");

    /// <summary>
    /// T is inferred from the enum value, so the property is typed PosVisualState and reads Normal
    /// until set.
    /// </summary>
    public static readonly DependencyProperty StateProperty =
        Register("State", PosVisualState.Normal);

    /// <summary>
    /// Registers as string with a null default.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        Register<string?>("Placeholder");

    /// <summary>
    /// Typed bool through the false argument, so it reads false until set.
    /// </summary>
    public static readonly DependencyProperty HasErrorProperty =
        Register("HasError", false);

    #endregion

    #region Accessors

    /// <summary>
    /// The static Get and Set pairs follow the naming that XAML uses to find an attached property,
    /// so renaming one breaks markup that sets it. GetValue returns the registered default when
    /// nothing is set, so the value-type casts never meet null.
    /// </summary>
    public static CornerRadius GetCornerRadius(DependencyObject o) => (CornerRadius)o.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject o, CornerRadius v) => o.SetValue(CornerRadiusProperty, v);

    public static CornerRadius GetFocusRadius(DependencyObject o) => (CornerRadius)o.GetValue(FocusRadiusProperty);
    public static void SetFocusRadius(DependencyObject o, CornerRadius v) => o.SetValue(FocusRadiusProperty, v);

    public static Effect? GetEffect(DependencyObject o) => (Effect?)o.GetValue(EffectProperty);
    public static void SetEffect(DependencyObject o, Effect? v) => o.SetValue(EffectProperty, v);

    public static Brush? GetHoverBackground(DependencyObject o) => (Brush?)o.GetValue(HoverBackgroundProperty);
    public static void SetHoverBackground(DependencyObject o, Brush? v) => o.SetValue(HoverBackgroundProperty, v);

    public static Brush? GetHoverBorderBrush(DependencyObject o) => (Brush?)o.GetValue(HoverBorderBrushProperty);
    public static void SetHoverBorderBrush(DependencyObject o, Brush? v) => o.SetValue(HoverBorderBrushProperty, v);

    public static Brush? GetHoverForeground(DependencyObject o) => (Brush?)o.GetValue(HoverForegroundProperty);
    public static void SetHoverForeground(DependencyObject o, Brush? v) => o.SetValue(HoverForegroundProperty, v);

    public static Effect? GetHoverEffect(DependencyObject o) => (Effect?)o.GetValue(HoverEffectProperty);
    public static void SetHoverEffect(DependencyObject o, Effect? v) => o.SetValue(HoverEffectProperty, v);

    public static Brush? GetPressedBackground(DependencyObject o) => (Brush?)o.GetValue(PressedBackgroundProperty);
    public static void SetPressedBackground(DependencyObject o, Brush? v) => o.SetValue(PressedBackgroundProperty, v);

    public static Brush? GetPressedBorderBrush(DependencyObject o) => (Brush?)o.GetValue(PressedBorderBrushProperty);
    public static void SetPressedBorderBrush(DependencyObject o, Brush? v) => o.SetValue(PressedBorderBrushProperty, v);

    public static Brush? GetPressedForeground(DependencyObject o) => (Brush?)o.GetValue(PressedForegroundProperty);
    public static void SetPressedForeground(DependencyObject o, Brush? v) => o.SetValue(PressedForegroundProperty, v);

    /// <summary>
    /// Returns null until a transform is set, since no default was registered.
    /// </summary>
    public static Transform? GetPressTransform(DependencyObject o) => (Transform?)o.GetValue(PressTransformProperty);
    public static void SetPressTransform(DependencyObject o, Transform? v) => o.SetValue(PressTransformProperty, v);

    public static Brush? GetSelectedBackground(DependencyObject o) => (Brush?)o.GetValue(SelectedBackgroundProperty);
    public static void SetSelectedBackground(DependencyObject o, Brush? v) => o.SetValue(SelectedBackgroundProperty, v);

    public static Brush? GetSelectedBorderBrush(DependencyObject o) => (Brush?)o.GetValue(SelectedBorderBrushProperty);
    public static void SetSelectedBorderBrush(DependencyObject o, Brush? v) => o.SetValue(SelectedBorderBrushProperty, v);

    public static Brush? GetSelectedForeground(DependencyObject o) => (Brush?)o.GetValue(SelectedForegroundProperty);
    public static void SetSelectedForeground(DependencyObject o, Brush? v) => o.SetValue(SelectedForegroundProperty, v);

    public static Effect? GetSelectedEffect(DependencyObject o) => (Effect?)o.GetValue(SelectedEffectProperty);
    public static void SetSelectedEffect(DependencyObject o, Effect? v) => o.SetValue(SelectedEffectProperty, v);

    public static Brush? GetSelectedStripeBrush(DependencyObject o) => (Brush?)o.GetValue(SelectedStripeBrushProperty);
    public static void SetSelectedStripeBrush(DependencyObject o, Brush? v) => o.SetValue(SelectedStripeBrushProperty, v);

    public static Brush? GetStripeBrush(DependencyObject o) => (Brush?)o.GetValue(StripeBrushProperty);
    public static void SetStripeBrush(DependencyObject o, Brush? v) => o.SetValue(StripeBrushProperty, v);

    /// <summary>
    /// The cast unboxes the stored bool, so the value must stay bool and never null.
    /// </summary>
    public static bool GetShowCheck(DependencyObject o) => (bool)o.GetValue(ShowCheckProperty);
    public static void SetShowCheck(DependencyObject o, bool v) => o.SetValue(ShowCheckProperty, v);

    public static Brush? GetEdgeBrush(DependencyObject o) => (Brush?)o.GetValue(EdgeBrushProperty);
    public static void SetEdgeBrush(DependencyObject o, Brush? v) => o.SetValue(EdgeBrushProperty, v);

    public static Thickness GetEdgeThickness(DependencyObject o) => (Thickness)o.GetValue(EdgeThicknessProperty);
    public static void SetEdgeThickness(DependencyObject o, Thickness v) => o.SetValue(EdgeThicknessProperty, v);

    /// <summary>
    /// The stored value is unboxed straight to PosVisualState, so writing any other type through
    /// SetValue makes this cast throw.
    /// </summary>
    public static PosVisualState GetState(DependencyObject o) => (PosVisualState)o.GetValue(StateProperty);
    public static void SetState(DependencyObject o, PosVisualState v) => o.SetValue(StateProperty, v);

    public static string? GetPlaceholder(DependencyObject o) => (string?)o.GetValue(PlaceholderProperty);
    public static void SetPlaceholder(DependencyObject o, string? v) => o.SetValue(PlaceholderProperty, v);

    /// <summary>
    /// Reads false until set, because the registration passes false as the default.
    /// </summary>
    public static bool GetHasError(DependencyObject o) => (bool)o.GetValue(HasErrorProperty);
    public static void SetHasError(DependencyObject o, bool v) => o.SetValue(HasErrorProperty, v);

    #endregion
}
