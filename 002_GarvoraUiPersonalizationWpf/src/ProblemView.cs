/*
 * Builds a surfaced problem panel from ControlContracts.Problem. The problem entry adds a title
 * and a reason looked up by problem code, and passes the panel itself to UipTheme.Live. The fix
 * entry adds a left-aligned button only when canFix accepts the problem's fix, and onFix then
 * receives that fix.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
namespace Garvora.UiPersonalization.Wpf;

/// <summary>Native problem panel: a title and a reason per problem code, and the one safe fix that applies now.</summary>
public sealed class ProblemView : ContentControl
{
    public ProblemView(PersonalizationStrings s, UiProblem problem,
        Func<ProblemFix, bool> canFix, Action<ProblemFix> onFix)
    {
        var stack = new StackPanel();
        foreach (var e in ControlContracts.Problem(s, problem))
        {
            if (e.Id == "uip-problem")
            {
                stack.Children.Add(UipTheme.Text(s.ProblemTitle[problem.Code]));
                stack.Children.Add(UipTheme.Caption(s.ProblemReason[problem.Code], 2));
                UipTheme.Live(this, e);
            }
            else if (e.Id == "uip-problem-fix" && canFix(problem.Fix))
            {
                var fix = UipTheme.Button(e, false, () => onFix(problem.Fix));
                fix.HorizontalAlignment = HorizontalAlignment.Left;
                fix.Margin = new Thickness(0, 8, 0, 0);
                stack.Children.Add(fix);
            }
        }
        Content = UipTheme.Surface(stack);
        // The panel itself is not focusable, so Tab goes straight to the fix button when there is
        // one.
        Focusable = false;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new UipGroupPeer(this);
}
