using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>
/// App-global non-blocking status: offline, waiting for connection, unfinished actions, or error.
/// <para>Live-region polite so assistive tech announces it; the text language is the
/// meaning, the glyph is redundancy under Differentiate Without Color.</para>
/// </summary>
public class StateBanner : Control
{
    /// <summary>Which condition this banner reports.</summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(StateBannerKind), typeof(StateBanner), new PropertyMetadata(
            StateBannerKind.Offline, (d, _) => ((StateBanner)d).Refresh()));

    /// <summary>Explicit text; when empty the default for <see cref="Kind"/> is used.</summary>
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(StateBanner), new PropertyMetadata(null, (d, _) => ((StateBanner)d).Refresh()));

    /// <summary>How many items are behind (offline, waiting, unfinished). Shown in the wording.</summary>
    public static readonly DependencyProperty CountProperty = DependencyProperty.Register(
        nameof(Count), typeof(int), typeof(StateBanner), new PropertyMetadata(1, (d, _) => ((StateBanner)d).Refresh()));

    /// <summary>What to do about it (retry, review) — turns a banner into a clickable suggestion.</summary>
    public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
        nameof(Command), typeof(ICommand), typeof(StateBanner), new PropertyMetadata(null, (d, _) => ((StateBanner)d).Refresh()));

    /// <summary>
    /// Written only through this key in Refresh, so bindings can read the wording but never set it.
    /// </summary>
    private static readonly DependencyPropertyKey DisplayTextKey = DependencyProperty.RegisterReadOnly(
        nameof(DisplayText), typeof(string), typeof(StateBanner), new PropertyMetadata(""));
    /// <summary>Actual wording (explicit <see cref="Text"/> if given, otherwise the kind default).</summary>
    public static readonly DependencyProperty DisplayTextProperty = DisplayTextKey.DependencyProperty;

    private static readonly DependencyPropertyKey GlyphKey = DependencyProperty.RegisterReadOnly(
        nameof(Glyph), typeof(string), typeof(StateBanner), new PropertyMetadata(""));
    /// <summary>Redundant status glyph for <see cref="Kind"/> — shape, never color alone.</summary>
    public static readonly DependencyProperty GlyphProperty = GlyphKey.DependencyProperty;

    /// <summary>Status color band; follows the <see cref="Kind"/> tone.</summary>
    public static readonly DependencyProperty ToneBrushProperty = DependencyProperty.Register(
        nameof(ToneBrush), typeof(Brush), typeof(StateBanner));

    private static readonly DependencyPropertyKey IsActionableKey = DependencyProperty.RegisterReadOnly(
        nameof(IsActionable), typeof(bool), typeof(StateBanner), new PropertyMetadata(false));
    /// <summary>True when <see cref="Command"/> is set — the banner tells the user what to do about it.</summary>
    public static readonly DependencyProperty IsActionableProperty = IsActionableKey.DependencyProperty;

    static StateBanner()
    {
        // Points the default style lookup at this type, so the theme's StateBanner style applies
        // rather than the plain Control one.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(StateBanner),
            new FrameworkPropertyMetadata(typeof(StateBanner)));
    }

    public StateBanner()
    {
        // Polite live region: screen readers announce a changed wording without cutting off
        // current speech.
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
        // Wording follows the active translation: a change re-reads the defaults and names.
        System.ComponentModel.PropertyChangedEventManager.AddHandler(
            UiStrings.Table, (_, _) => Refresh(), string.Empty);
        // Mouse and keyboard share one path through Invoke; the event is marked handled only when
        // the command actually ran.
        MouseLeftButtonUp += (_, e) => { if (Invoke()) e.Handled = true; };
        KeyDown += (_, e) =>
        {
            // Enter and Space are the usual activation keys; they reach the banner only while it
            // is focusable, which Refresh ties to having a command.
            if (e.Key is Key.Enter or Key.Space && Invoke()) e.Handled = true;
        };
        // Fills the read-only wording, glyph and brush before any property changes, so a banner
        // left at its defaults still shows text.
        Refresh();
    }

    /// <summary>Which condition this banner reports.</summary>
    public StateBannerKind Kind
    {
        get => (StateBannerKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>Explicit text; when empty the default for <see cref="Kind"/> is used.</summary>
    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>How many items are behind (offline, waiting, unfinished). Shown in the wording.</summary>
    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    /// <summary>What to do about it (retry, review) — turns a banner into a clickable suggestion.</summary>
    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>Actual wording (explicit <see cref="Text"/> if given, otherwise the kind default).</summary>
    public string DisplayText => (string)GetValue(DisplayTextProperty);

    /// <summary>Redundant status glyph for <see cref="Kind"/> — shape, never color alone.</summary>
    public string Glyph => (string)GetValue(GlyphProperty);

    /// <summary>Status color band; follows the <see cref="Kind"/> tone.</summary>
    public Brush? ToneBrush
    {
        get => (Brush?)GetValue(ToneBrushProperty);
        set => SetValue(ToneBrushProperty, value);
    }

    /// <summary>True when <see cref="Command"/> is set — the banner tells the user what to do about it.</summary>
    public bool IsActionable => (bool)GetValue(IsActionableProperty);

    /// <summary>Default wording for a kind.</summary>
    public static string DefaultText(StateBannerKind kind, int count) => kind switch
    {
        StateBannerKind.Offline => UiStrings.Offline,
        StateBannerKind.Waiting => UiStrings.WaitingForConnection,
        StateBannerKind.Unfinished => UiStrings.NotSent(count),
        StateBannerKind.Error => UiStrings.SomethingWentWrong,
        _ => ""
    };

    /// <summary>
    /// Recomputes every derived value at once; any input change, or a translation change, calls it
    /// so wording, glyph, tone and name never drift apart.
    /// </summary>
    private void Refresh()
    {
        // Only null falls back to the default; an empty Text is shown as an empty banner.
        SetValue(DisplayTextKey, Text ?? DefaultText(Kind, Count));
        SetValue(GlyphKey, StatusToneKeys.Glyph(Kind));
        SetValue(IsActionableKey, Command is not null);
        // A banner without a command stays out of the tab order, since pressing it would do
        // nothing.
        Focusable = Command is not null;
        // Resource reference rather than a fixed brush, so a theme switch recolors the band, e.g.
        // "<fill key>.Brush".
        SetResourceReference(ToneBrushProperty, $"{StatusToneKeys.BannerFill(Kind)}.Brush");
        // Must run after DisplayText is set so the automation name matches the visible wording.
        AutomationProperties.SetName(this, DisplayText);
    }

    /// <summary>
    /// Reads Command once so the check and the call use the same instance; returns false when there
    /// is none or it cannot run.
    /// </summary>
    private bool Invoke()
    {
        var command = Command;
        if (command is null || !command.CanExecute(null)) return false;
        command.Execute(null);
        return true;
    }

    /// <summary>
    /// Exposes the banner as text whose name is the current wording.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() =>
        new TextLikePeer(this, () => DisplayText);
}
