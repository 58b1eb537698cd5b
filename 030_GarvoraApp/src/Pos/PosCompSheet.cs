using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Comp;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.App.Pos;

/// <summary>
/// The bill closed as a staff meal (<see cref="PosOrderController.CloseAsStaffMealAsync"/>): for the signed-in
/// employee or as hospitality with a note saying who and why; the day's limit of the location's policy
/// (<see cref="PosOrderController.StaffMealPolicyAsync"/>) read against the employee's meals today, and a manager's PIN
/// approving a meal over it or one past the role's discount cap (<see cref="PosStaffMeal.NeedsApproval"/>). The employee
/// and the manager check are the operator at the till (the switched-in cashier, else the signed-in user). The refusal
/// or the result is shown.
/// </summary>
internal sealed class PosCompSheet : PosPage
{
    private readonly PosCompTexts _t = new();
    private readonly TextBox _note = new() { MinWidth = 280, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 120, Margin = new Thickness(4) };
    private string _kind = "staff";
    private bool _overLimit;
    private string? _result;

    public PosCompSheet(PosMode till) : base(till)
    {
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Draw();
        _ = LimitAsync();
    }

    private async Task LimitAsync()
    {
        var policy = await Till.Controller.StaffMealPolicyAsync(Till.LocationId);
        var meal = PosStaffMeal.Subtotal(Till.Controller.Taking.Value.TargetOrder is null
            ? Till.Controller.Taking.Value.Lines : Till.Controller.Taking.Value.SavedLines);
        _overLimit = PosStaffMeal.Breaches(policy, PosStaffMeal.Usage(Till.Controller.StaffMealsToday(), Operator.Sub), meal).Count > 0;
        Draw();
    }

    /// <summary>The operator at the till: the switched-in cashier, else the signed-in user.</summary>
    private (string Sub, string Name, string Role) Operator => Till.Controller.ActiveOperator.Value is { } op
        ? (op.Sub, op.Name, op.Role) : (Till.Me.Sub, Till.Me.Name, Till.Me.Role);

    private bool NeedsApproval => PosStaffMeal.NeedsApproval(Draft, PosLifecycleCommands.IsManagerRole(Operator.Role), Till.Rights);

    private StaffMealDraft Draft => _kind == "staff"
        ? new StaffMealDraft("staff", Operator.Sub, Operator.Name, _note.Text, _overLimit)
        : new StaffMealDraft("guest", Note: _note.Text);

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.Intro), PosViews.Text(_t.KindAria));
        page.Children.Add(PosViews.Row([
            PosViews.Button((_kind == "staff" ? "✓ " : "") + $"{_t.KindStaff}: {_t.StaffMe} ({Operator.Name})", () => { _kind = "staff"; Draw(); }),
            PosViews.Button((_kind == "guest" ? "✓ " : "") + _t.KindGuest, () => { _kind = "guest"; Draw(); }),
        ]));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.NoteLabel), _note]));
        var manager = PosLifecycleCommands.IsManagerRole(Operator.Role);
        if (_overLimit) page.Children.Add(PosViews.Text(manager ? _t.OverLimit : _t.OverLimitManager));
        if (NeedsApproval) page.Children.Add(PosViews.Row([PosViews.Text("Manager's PIN"), _pin]));
        page.Children.Add(PosViews.Row([
            PosViews.Button(_t.Confirm, CloseAsync, Till),
            PosViews.Button(_t.Cancel, () => Till.Show(new PosTakingPage(Till))),
        ]));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }

    private async Task CloseAsync()
    {
        var draft = Draft;
        var problem = PosStaffMeal.Problem(draft);
        if (problem != StaffMealProblem.None)
        {
            Say(problem == StaffMealProblem.PickStaff ? _t.PickStaff : _t.NoteRequired);
            return;
        }
        var reason = draft.Kind == "guest" ? _t.ReasonGuest : _t.ReasonStaff;
        ReceiptApproval? approval = null;
        if (NeedsApproval
            && (approval = await Till.Ports.RequestApprovalAsync(ApprovalKind.Discount, PosStaffMeal.Detail(draft, reason))) is null)
        {
            Say("The PIN was not accepted.");
            return;
        }
        var r = await Till.Controller.CloseAsStaffMealAsync(draft, reason, approval!);
        if (r.Ok)
        {
            Till.Ports.Flash(_t.Done);
            Till.Show(new PosTakingPage(Till));
            return;
        }
        Say(r.Block switch
        {
            StaffMealBlock.Paid => _t.BlockedPaid,
            StaffMealBlock.Delivery => _t.BlockedDelivery,
            _ => r.Detail ?? _t.SaveError,
        });
    }

    private void Say(string text)
    {
        _result = text;
        Draw();
    }
}
