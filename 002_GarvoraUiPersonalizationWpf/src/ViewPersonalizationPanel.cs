/*
 * Defines the settings card's input record and a card that rebuilds its children on each Render
 * from the contract ControlContracts.ViewPanel derives from that record. Reset and opt-in changes
 * are only reported to the host callbacks. The card never updates its own model, so the host must
 * call Render again to show the new state. When sync is blocked, a ProblemView is embedded and
 * wired to the same fix callbacks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Garvora.UI.Controls;
namespace Garvora.UiPersonalization.Wpf;

/// <summary>The model for the separate "How it looks" settings card. ShowSync=false hides the opt-in toggle entirely.</summary>
public sealed record ViewPanelModel(string PresetLabel, bool Customized, bool OptedIn, SyncGate.State Sync,
    bool ShowSync = true);

/// <summary>Native settings card: whether the local view is customized, the reset action, the opt-in sync toggle with its hint and state, and — when sync is blocked — the native problem panel.</summary>
public sealed class ViewPersonalizationPanel : StackPanel
{
    private readonly PersonalizationStrings _s;
    private readonly Action _onReset;
    private readonly Action<bool> _onOptIn;
    private readonly Func<ProblemFix, bool> _canFix;
    private readonly Action<ProblemFix> _onFix;
    /// <summary>
    /// Entries of the last Render. It stays empty until Render is first called, because the
    /// constructor does not render.
    /// </summary>
    public IReadOnlyList<UiElementSpec> Contract { get; private set; } = [];

    public ViewPersonalizationPanel(PersonalizationStrings s, Action onReset, Action<bool> onOptIn,
        Func<ProblemFix, bool> canFix, Action<ProblemFix> onFix)
    {
        _s = s;
        _onReset = onReset;
        _onOptIn = onOptIn;
        _canFix = canFix;
        _onFix = onFix;
        this.TestId("uip-view-panel").A11yName(s.PanelTitle);
        Margin = new Thickness(0, 16, 0, 0);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new UipGroupPeer(this);

    public void Render(ViewPanelModel m)
    {
        Children.Clear();
        Contract = ControlContracts.ViewPanel(_s, m.PresetLabel, m.Customized, m.OptedIn, m.Sync, m.ShowSync);
        var title = UipTheme.Text(_s.PanelTitle, "Garvora.Text.Section");
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        Children.Add(title);
        foreach (var e in Contract)
        {
            switch (e.Id)
            {
                case "uip-view-customized": Children.Add(UipTheme.Text(e.Label ?? "", "Garvora.Text.Body", 4)); break;
                case "uip-view-reset":
                    var reset = UipTheme.Button(e, false, _onReset);
                    reset.Margin = new Thickness(0, 8, 0, 0);
                    Children.Add(reset);
                    break;
                case "uip-view-reset-hint": Children.Add(UipTheme.Caption(e.Label ?? "", 4)); break;
                case "uip-view-sync":
                    Children.Add(Switch(e, m.OptedIn));
                    break;
                case "uip-view-sync-state": Children.Add(UipTheme.Live(UipTheme.Caption(e.Label ?? "", 4), e)); break;
                // The problem panel appears only when the contract lists it and the sync state
                // actually is Blocked, and it shows that state's problem.
                case "uip-problem" when m.Sync is SyncGate.State.Blocked blocked:
                    Children.Add(new ProblemView(_s, blocked.Problem, _canFix, _onFix));
                    break;
            }
        }
    }

    /// <summary>
    /// The toggle's content is the title plus, while sync is off, the hint. The hint is also set as
    /// help text so assistive tools announce it.
    /// </summary>
    private CheckBox Switch(UiElementSpec e, bool on)
    {
        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(UipTheme.Text(_s.SyncTitle));
        if (!on) content.Children.Add(UipTheme.Caption(_s.SyncHint));
        var toggle = new CheckBox
        {
            IsChecked = on, Content = content, MinHeight = e.MinHeight, Margin = new Thickness(0, 12, 0, 4),
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (!UipTheme.HighContrast) toggle.SetResourceReference(StyleProperty, "Garvora.Switch");
        toggle.TestId(e.Id).A11yName(_s.SyncTitle);
        if (!on) AutomationProperties.SetHelpText(toggle, _s.SyncHint);
        // IsChecked is set before these handlers are attached, so building the toggle does not
        // report an opt-in change.
        toggle.Checked += (_, _) => _onOptIn(true);
        toggle.Unchecked += (_, _) => _onOptIn(false);
        return toggle;
    }
}
