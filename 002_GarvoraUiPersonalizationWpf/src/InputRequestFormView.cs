/*
 * Builds a native WPF form from the contract list that ControlContracts.InputForm derives from the
 * shared InputFormFlow, and rebuilds every child on each Render. User actions go through the flow
 * first. Submit asks TrySubmit for a reply and either hands it to the submit callback or moves
 * keyboard focus to the flow's FocusField. Accepted, Rejected and NetworkFailed let the host
 * report outcomes, and each re-renders afterwards. _inputs maps field names to their controls so
 * that focus and Enter navigation can find them, and the action buttons switch between a row and a
 * stack as the width changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Garvora.UI.Controls;

namespace Garvora.UiPersonalization.Wpf;

/// <summary>Native fallback for the server form: fully usable without any HTML. It shows the same semi-structured fields as the browser form; complex fields point to manual editing.</summary>
public sealed class InputRequestFormView : StackPanel
{
    private readonly FormStrings _s;
    private readonly InputFormFlow _flow;
    private readonly Func<InputField, string> _label;
    private readonly Func<DateTimeOffset> _now;
    private readonly Action<InputReply> _onSubmit;
    private readonly Action _onCancel;
    private readonly Action<string> _onManual;
    /// <summary>
    /// Maps each field name to the control that takes keyboard focus for it. It is cleared and
    /// refilled on every Render, so no entry outlives the render that made it.
    /// </summary>
    private readonly Dictionary<string, Control> _inputs = new();
    /// <summary>
    /// Grid of the latest render's action buttons. ApplyActionLayout tests its type before use, so
    /// a resize that finds no grid does nothing.
    /// </summary>
    private Panel _actions = null!;

    /// <summary>The last rendered accessible contract.</summary>
    public IReadOnlyList<UiElementSpec> Contract { get; private set; } = [];

    public InputRequestFormView(FormStrings s, InputFormFlow flow, Func<InputField, string> fieldLabel,
        Action<InputReply> onSubmit, Action onCancel, Action<string> onManual, Func<DateTimeOffset>? clock = null)
    {
        _s = s;
        _flow = flow;
        _label = fieldLabel;
        _onSubmit = onSubmit;
        _onCancel = onCancel;
        _onManual = onManual;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
        // Tab order is resolved within this panel's own subtree.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Local);
        // PreviewKeyDown tunnels, so Escape is caught here before any child control sees it. The
        // key is marked handled even when Cancel returns early during Sending.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            Cancel(); e.Handled = true;
        };
        // Re-evaluates row versus stack for the action buttons on every resize, without rebuilding
        // the form.
        SizeChanged += (_, _) => ApplyActionLayout();
        Render();
    }

    public InputFormFlow Flow => _flow;

    /// <summary>
    /// Each host outcome updates the flow and then rebuilds the view. Only a rejection, which
    /// carries a new form, also moves focus to the flagged field.
    /// </summary>
    public void Accepted() { _flow.Accepted(); Render(); }
    public void Rejected(InputForm again) { _flow.Rejected(again); Render(); FocusIssue(); }
    public void NetworkFailed() { _flow.NetworkFailed(); Render(); }

    private void Submit()
    {
        // TrySubmit returns null when the draft cannot be sent. Both branches re-render first, so
        // the view shows the flow's new state before the callback runs or focus moves.
        var reply = _flow.TrySubmit();
        if (reply is not null) { Render(); _onSubmit(reply); }
        else { Render(); FocusIssue(); }
    }

    private void Cancel()
    {
        // Escape and the cancel button do nothing while a reply is in flight.
        if (_flow.Phase == InputFormPhase.Sending) return;
        _flow.Cancel();
        _onCancel();
    }

    private void FocusIssue()
    {
        // Focus is posted at Input priority because Render has just replaced every child and the
        // new control may not be ready yet. Nothing happens when the flow names no field or the
        // field has no registered control.
        if (_flow.FocusField is { } f && _inputs.TryGetValue(f, out var c))
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () => Keyboard.Focus(c));
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new UipGroupPeer(this);

    /// <summary>Complete semi-structured editing sheet for small, large and high scale: fields arranged with the contract's one-column logic, accessible name, required status, selected value, validation message, and with the editable fields a keyboard path — arrow keys between radio buttons, Tab between fields, Enter anywhere in the form equals the primary action, Escape equals cancel (disabled while the host decides). Same flow as the browser: one controller, one draft, issue focus.</summary>
    public void Render()
    {
        // Full rebuild: children and the focus map are discarded, so control state that was not
        // written to the flow's Draft is lost on each render.
        Children.Clear();
        _inputs.Clear();
        var now = _now();
        Contract = ControlContracts.InputForm(_s, _flow, _label, now);
        this.TestId("voice-input-form").A11yName(_s.Title);
        var actionSpecs = new List<Button>();
        // Order that Enter walks through. Read-only and complex fields get no text box, so they
        // are left out.
        var editableNames = _flow.Form.Fields.Where(f => !f.Readonly && !f.Complex).Select(f => f.Name).ToList();
        // Contract order sets on-screen order. Entries whose Id matches no case below produce no
        // control.
        foreach (var e in Contract)
        {
            switch (e.Id)
            {
                case "voice-input-form":
                    var title = UipTheme.Text(_s.Title, "Garvora.Text.Section");
                    AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
                    Children.Add(title);
                    break;
                case "voice-input-step": Children.Add(UipTheme.Caption(e.Label ?? "").TestId(e.Id)); break;
                case "voice-input-expired":
                case "voice-input-stale":
                case "voice-input-server-issues":
                case "voice-input-network":
                    Children.Add(UipTheme.Live(new UipBox
                    {
                        Content = UipTheme.Surface(UipTheme.Text(e.Label ?? "", "Garvora.Text.Body")),
                        Focusable = false
                    }, e));
                    break;
                case "voice-input-unsupported":
                    Children.Add(UipTheme.Caption(e.Label ?? "", 4).TestId(e.Id));
                    break;
                case "voice-input-preview-note":
                    Children.Add(UipTheme.Caption(e.Label ?? "", 8).TestId(e.Id));
                    break;
                // Issue entries share the field prefix, so this case must stay before the general
                // field case, or each issue would be built as a field.
                case var id when id.StartsWith("voice-input-field-", StringComparison.Ordinal) && id.EndsWith("-issue", StringComparison.Ordinal):
                    Children.Add(UipTheme.Live(UipTheme.Error(e.Label ?? ""), e));
                    break;
                // Radio-role entries are skipped because Field builds an enum field's radio
                // buttons itself.
                case var id when id.StartsWith("voice-input-field-", StringComparison.Ordinal) && e.Role != "radio":
                    Children.Add(Field(e, editableNames));
                    break;
                case "voice-input-submit":
                    // Buttons are collected rather than added, so all of them land together in one
                    // grid after the other content.
                    actionSpecs.Add(UipTheme.Button(e, true, Submit));
                    break;
                // Shown only when the form names a manual target. It passes the negation of
                // CanSubmit where submit passes true and cancel passes false.
                case "voice-input-manual"
                    when _flow.Form.ManualTarget is { } target:
                    actionSpecs.Add(UipTheme.Button(e, !_flow.Form.CanSubmit, () => _onManual(target)));
                    break;
                case "voice-input-cancel":
                    actionSpecs.Add(UipTheme.Button(e, false, Cancel));
                    break;
            }
        }
        _actions = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        foreach (var b in actionSpecs) _actions.Children.Add(b);
        Children.Add(_actions);
        ApplyActionLayout();
    }

    private void ApplyActionLayout()
    {
        if (_actions is not Grid g) return;
        // Before the first layout ActualWidth is 0, so NaN is passed to LayoutFor to signal that
        // the width is unknown.
        var stacked = ControlContracts.LayoutFor(ActualWidth > 0 ? ActualWidth : double.NaN)
                      == ActionLayout.Stacked;
        // Definitions are rebuilt each time, so switching layouts leaves no stale rows or columns.
        // In a row, three buttons get equal star columns, each with an 8-pixel left gap except the
        // first.
        g.RowDefinitions.Clear();
        g.ColumnDefinitions.Clear();
        var index = 0;
        foreach (UIElement child in g.Children)
        {
            if (stacked)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                Grid.SetRow(child, index);
                Grid.SetColumn(child, 0);
                ((FrameworkElement)child).Margin = new Thickness(0, index == 0 ? 0 : 8, 0, 0);
            }
            else
            {
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(child, index);
                Grid.SetRow(child, 0);
                ((FrameworkElement)child).Margin = new Thickness(index == 0 ? 0 : 8, 0, 0, 0);
            }
            index++;
        }
    }

    private UIElement Field(UiElementSpec e, List<string> editableNames)
    {
        // The name is the Id minus its prefix, so voice-input-field-amount gives amount. First
        // throws if the form has no such field.
        var name = e.Id[("voice-input-field-".Length)..];
        var field = _flow.Form.Fields.First(f => f.Name == name);
        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var label = UipTheme.Text(e.Label ?? name);
        panel.Children.Add(label);
        // Complex editable fields show only the manual-edit hint and register no input, so neither
        // FocusIssue nor Enter can land on them.
        if (field.Complex && !field.Readonly)
        {
            panel.Children.Add(UipTheme.Caption(_s.ManualHint, 2));
            return panel.TestId(e.Id);
        }
        if (field.Readonly)
        {
            // A read-only field shows its draft value, or an empty caption when the draft has
            // none.
            panel.Children.Add(UipTheme.Caption(_flow.Draft.GetValueOrDefault(name) ?? "", 2));
            return panel.TestId(e.Id);
        }
        var issue = _flow.Issues.FirstOrDefault(i => i.Field == name);
        if (field.Control == InputControl.Enum)
        {
            var set = new UipStack { Margin = new Thickness(0, 4, 0, 0) }.TestId(e.Id);
            AutomationProperties.SetName(set, e.Label ?? name);
            AutomationProperties.SetIsRequiredForForm(set, field.Required);
            foreach (var v in field.EnumValues)
            {
                // The group name joins request id and field name, so radio buttons of different
                // fields or requests never uncheck each other.
                var r = new RadioButton
                {
                    Content = v, GroupName = "uip-" + _flow.Form.RequestId + "-" + name, MinHeight = 44,
                    VerticalContentAlignment = VerticalAlignment.Center, IsEnabled = e.Enabled,
                    IsChecked = _flow.Draft.GetValueOrDefault(name) == v
                };
                // The custom style is applied only outside high-contrast mode.
                if (!UipTheme.HighContrast) r.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Radio");
                r.TestId(e.Id + "-" + v).A11yName(v);
                // IsChecked is set before this handler is attached, so rebuilding does not write
                // the current value back into the draft.
                r.Checked += (_, _) => _flow.Set(name, v);
                set.Children.Add(r);
                // TryAdd keeps the field's first radio button as its focus target.
                _inputs.TryAdd(name, r);
            }
            panel.Children.Add(set);
            return panel;
        }
        var box = new TextBox
        {
            Text = _flow.Draft.GetValueOrDefault(name) ?? "", MinHeight = e.MinHeight,
            VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 2000, IsEnabled = e.Enabled,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // Number fields get a numeric input scope, or a currency one when the field has a Scale.
        if (field.Control == InputControl.Number)
            box.InputScope = new InputScope
            {
                Names = { new InputScopeName(field.Scale is null ? InputScopeNameValue.Number : InputScopeNameValue.CurrencyAmount) }
            };
        box.TestId(e.Id).A11yName(e.Label ?? name);
        AutomationProperties.SetLabeledBy(box, label);
        AutomationProperties.SetIsRequiredForForm(box, field.Required);
        // The localized issue message becomes the box's help text.
        if (issue is not null) AutomationProperties.SetHelpText(box, _s.IssueText(issue.Code));
        box.TextChanged += (_, _) => _flow.Set(name, box.Text);
        box.KeyDown += (_, k) =>
        {
            if (k.Key != Key.Enter) return;
            // Enter is "the primary action" from anywhere in the form: an editable field moves on; the
            // last one submits, exactly like the primary button
            k.Handled = true;
            // With editable fields a, b and c, Enter in a focuses b, Enter in b focuses c, and
            // Enter in c submits. A next field with no registered control also submits.
            var next = editableNames.IndexOf(name);
            if (next >= 0 && next < editableNames.Count - 1 && _inputs.TryGetValue(editableNames[next + 1], out var c))
                Keyboard.Focus(c);
            else Submit();
        };
        _inputs[name] = box;
        panel.Children.Add(box);
        return panel;
    }
}
