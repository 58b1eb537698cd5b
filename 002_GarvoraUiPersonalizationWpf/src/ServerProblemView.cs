/*
 * Builds a surfaced panel from ControlContracts.ServerProblem. The message entry adds its label as
 * text and passes the panel itself to UipTheme.Live. Every other entry becomes a left-aligned
 * button.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
namespace Garvora.UiPersonalization.Wpf;

/// <summary>Native server problem panel: a native message and the one action from the plan.</summary>
public sealed class ServerProblemView : ContentControl
{
    public ServerProblemView(FormStrings s, NativeProblemPlan plan, string message,
        Action<NativeProblemAction> onAction)
    {
        var stack = new StackPanel();
        foreach (var e in ControlContracts.ServerProblem(s, plan, message))
        {
            if (e.Id == "uip-server-problem")
            {
                stack.Children.Add(UipTheme.Text(e.Label ?? ""));
                UipTheme.Live(this, e);
            }
            else
            {
                // Every button reports the same plan.Action, whichever contract entry produced it.
                var action = UipTheme.Button(e, false, () => onAction(plan.Action));
                action.HorizontalAlignment = HorizontalAlignment.Left;
                action.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(action);
            }
        }
        Content = UipTheme.Surface(stack);
        Focusable = false;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new UipGroupPeer(this);
}
