using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>
/// Иконка из шрифта: глиф по концепции (<c>Concept</c>, см. <see cref="GarvoraIcons"/>)
/// либо по прямому коду (<c>Glyph</c>). Шрифт по умолчанию — Segoe Fluent Icons
/// с запасным Segoe MDL2 Assets; размер берётся из ресурса.
/// </summary>
public class GarvoraIcon : TextBlock
{
    public static readonly DependencyProperty ConceptProperty =
        DependencyProperty.Register(nameof(Concept), typeof(string), typeof(GarvoraIcon),
            new PropertyMetadata(null, (d, _) => ((GarvoraIcon)d).Refresh()));

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(GarvoraIcon),
            new PropertyMetadata(null, (d, _) => ((GarvoraIcon)d).Refresh()));

    /// <summary>
    /// Lists a font fallback: the second family is used where the first is not installed.
    /// </summary>
    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    static GarvoraIcon()
    {
        // These are default values only, so a local value or style setter can still override them.
        FontFamilyProperty.OverrideMetadata(typeof(GarvoraIcon),
            new FrameworkPropertyMetadata(IconFont));
        TextAlignmentProperty.OverrideMetadata(typeof(GarvoraIcon),
            new FrameworkPropertyMetadata(TextAlignment.Center));
        VerticalAlignmentProperty.OverrideMetadata(typeof(GarvoraIcon),
            new FrameworkPropertyMetadata(VerticalAlignment.Center));
    }

    public GarvoraIcon()
    {
        // A resource reference so the icon size follows density changes at runtime.
        SetResourceReference(FontSizeProperty, "Garvora.Density.IconSize");
    }

    /// <summary>Концепция — имя без префикса, например <c>"save"</c> или <c>"chevron-left"</c>.</summary>
    public string? Concept
    {
        get => (string?)GetValue(ConceptProperty);
        set => SetValue(ConceptProperty, value);
    }

    /// <summary>Прямой код глифа; приоритетнее <see cref="Concept"/>.</summary>
    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    /// <summary>
    /// Glyph wins over Concept; an unknown concept gives empty text rather than the concept name.
    /// </summary>
    private void Refresh() => Text = Glyph ?? (Concept is null ? "" : GarvoraIcons.ForConcept(Concept) ?? "");

    /// <summary>
    /// No peer keeps the decorative glyph from being read by screen readers; the surrounding
    /// control carries the name.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer() => null;
}
