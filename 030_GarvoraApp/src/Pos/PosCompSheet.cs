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
/// approving a meal over it. The refusal or the result is shown.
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
        _overLimit = PosStaffMeal.Breaches(policy, PosStaffMeal.Usage(Till.Controller.StaffMealsToday(), Till.Me.Sub), meal).Count > 0;
        Draw();
    }

    private StaffMealDraft Draft => _kind == "staff"
        ? new StaffMealDraft("staff", Till.Me.Sub, Till.Me.Name, _note.Text, _overLimit)
        : new StaffMealDraft("guest", Note: _note.Text);

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.Intro), PosViews.Text(_t.KindAria));
        page.Children.Add(PosViews.Row([
            PosViews.Button((_kind == "staff" ? "✓ " : "") + $"{_t.KindStaff}: {_t.StaffMe} ({Till.Me.Name})", () => { _kind = "staff"; Draw(); }),
            PosViews.Button((_kind == "guest" ? "✓ " : "") + _t.KindGuest, () => { _kind = "guest"; Draw(); }),
        ]));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.NoteLabel), _note]));
        var manager = PosLifecycleCommands.IsManagerRole(Till.Me.Role);
        if (_overLimit) page.Children.Add(PosViews.Text(manager ? _t.OverLimit : _t.OverLimitManager));
        if (PosStaffMeal.NeedsApproval(Draft, manager, null)) page.Children.Add(PosViews.Row([PosViews.Text("Manager's PIN"), _pin]));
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
        if (PosStaffMeal.NeedsApproval(draft, PosLifecycleCommands.IsManagerRole(Till.Me.Role), null)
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
