/*
 * Builds WPF elements for a personalization UI: text blocks, surfaces and buttons whose styles and
 * brushes come from dynamic resource references, switching to system color keys when Windows high
 * contrast is on. Buttons and live regions take their test id and accessible name from a
 * UiElementSpec, and Announce raises a live-region event once content has changed. UipStack and
 * UipBox both report themselves to automation as groups through one shared peer.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using Garvora.UI.Controls;

namespace Garvora.UiPersonalization.Wpf;

internal static class UipTheme
{
    /// <summary>
    /// Read at each call, so the brush keys are chosen when an element is built; elements built
    /// earlier keep the keys picked then.
    /// </summary>
    public static bool HighContrast => SystemParameters.HighContrast;

    public static TextBlock Text(string text, string style = "Garvora.Text.Body", double top = 0)
    {
        var t = new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, top, 0, 0),
        };
        // A resource reference stays dynamic, so replacing the style resource later restyles
        // existing blocks.
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        // In high contrast the foreground is forced to the system window text color on top of
        // whatever the style sets.
        if (HighContrast)
            t.SetResourceReference(TextBlock.ForegroundProperty, SystemColors.WindowTextBrushKey);
        return t;
    }

    public static TextBlock Caption(string text, double top = 0)
    {
        var t = Text(text, "Garvora.Text.Caption", top);
        // The muted brand color applies only outside high contrast, since Text has already set the
        // system text color otherwise.
        if (!HighContrast)
            t.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return t;
    }

    public static TextBlock Error(string text)
    {
        var t = Text(text, "Garvora.Text.Caption", 2);
        t.FontWeight = FontWeights.SemiBold;
        // The cast to object lets the conditional pick between a system resource key and a string
        // key.
        t.SetResourceReference(TextBlock.ForegroundProperty,
            HighContrast ? (object)SystemColors.HighlightBrushKey : "Garvora.Brand.Danger.Brush");
        return t;
    }

    public static Border Surface(UIElement child)
    {
        var b = new Border
        {
            Child = child,
            Padding = new Thickness(12),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 4),
        };
        b.SetResourceReference(Border.BackgroundProperty,
            HighContrast ? (object)SystemColors.WindowBrushKey : "Garvora.Brand.Surface.Brush");
        b.SetResourceReference(Border.BorderBrushProperty,
            HighContrast ? (object)SystemColors.WindowTextBrushKey : "Garvora.Brand.Border.Brush");
        return b;
    }

    public static Button Button(UiElementSpec spec, bool primary, Action onClick)
    {
        var b = new Button
        {
            Content = spec.Label, MinHeight = spec.MinHeight,
            Padding = new Thickness(14, 6, 14, 6),
            IsEnabled = spec.Enabled,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // In high contrast the primary style is skipped, leaving the default system button look.
        if (primary && !HighContrast)
            b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        // The accessible name falls back to the id when the label is null.
        b.TestId(spec.Id).A11yName(spec.Label ?? spec.Id);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Gives the element the spec's id as its test id, the spec's label as its accessible
    /// name, and a polite live setting when the spec marks it as a live region.
    /// </summary>
    public static T Live<T>(T el, UiElementSpec spec) where T : FrameworkElement
    {
        el.TestId(spec.Id);
        // Unlike Button, a null label gives an empty name rather than the id.
        AutomationProperties.SetName(el, spec.Label ?? "");
        if (spec.LiveRegion)
            AutomationProperties.SetLiveSetting(el, AutomationLiveSetting.Polite);
        return el;
    }

    /// <summary>Announces a changed value by raising the live-region-changed automation event.</summary>
    public static void Announce(FrameworkElement el)
    {
        // Reuses the element's existing peer or creates one; if both come back null, no event is
        // raised.
        if ((UIElementAutomationPeer.FromElement(el) ?? UIElementAutomationPeer.CreatePeerForElement(el))
            is { } peer)
            peer.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}

/// <summary>Automation peer exposing the group control type and the owner's type name as class name.</summary>
internal sealed class UipGroupPeer : FrameworkElementAutomationPeer
{
    public UipGroupPeer(FrameworkElement owner) : base(owner) { }
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
    /// <summary>
    /// Reports the runtime type, so a UipStack shows "UipStack" as its class name.
    /// </summary>
    protected override string GetClassNameCore() => Owner.GetType().Name;
}

internal sealed class UipStack : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new UipGroupPeer(this);
}

internal sealed class UipBox : ContentControl
{
    protected override AutomationPeer OnCreateAutomationPeer() => new UipGroupPeer(this);
}
