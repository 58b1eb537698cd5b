/*
 * Runs one of three screens picked by the command id: cancelling the ticket's order with a reason,
 * listing closed orders to reopen, or confirming one reopen plan. The constructor points the
 * till's PIN prompt at this sheet's password box, so approval requests read whatever was typed
 * there. Picking a candidate asks the controller for a plan, stores it and redraws, which turns
 * the "reopen" id into the confirm screen. Refusals go through Say into a text line at the bottom,
 * while a success flashes and returns to the taking page.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Models;
using Garvora.Pos.Controller;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;

namespace Garvora.App.Pos;

/// <summary>
/// An order that went wrong (<see cref="PosLifecycleCommands"/>): cancelled with a reason
/// (<see cref="PosOrderController.CancelTicketOrderAsync"/>), one of the closed orders reopened
/// (<see cref="PosOrderController.ReopenCandidates"/>, <see cref="PosOrderController.PlanReopenAsync"/>,
/// <see cref="PosOrderController.ReopenAsync"/>). A manager's PIN approves where the rules ask for one.
/// </summary>
internal sealed class PosLifecycleSheet : PosPage
{
    /// <summary>
    /// Texts always come from the English locale here, whatever language the till runs in.
    /// </summary>
    private readonly PosLifecycleTexts _t = PosLifecycleTexts.ForLocale("en");
    private readonly string _id;
    private readonly TextBox _reason = new() { MinWidth = 280, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 120, Margin = new Thickness(4) };
    private ReopenPlan? _plan;
    private string? _result;

    public PosLifecycleSheet(PosMode till, string id) : base(till)
    {
        _id = id;
        // The till's PIN prompt now answers at once with this box's contents and ignores its
        // argument, so the PIN must be typed before the approving button is pressed.
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column();
        // The "reopen" id without a held plan falls through to the candidate list, as does any id
        // other than the two named.
        switch (_id)
        {
            case "cancelOrder":
                page.Children.Add(PosViews.Text(_t.CancelConfirm));
                page.Children.Add(PosViews.Text(_t.ReasonLabel));
                page.Children.Add(PosViews.Row(PosOrderLifecycle.CancelReasonChips(_t)
                    .Select(r => (UIElement)PosViews.Button(r, () => _reason.Text = r))));
                page.Children.Add(PosViews.Detached(_reason));
                // The PIN box appears only when the void right makes a cancel need approval;
                // CancelAsync asks the same rule, so the box and the check agree.
                if (PosOrderLifecycle.CancelNeedsPin(Till.Controller.CanVoidNow)) page.Children.Add(Pin());
                page.Children.Add(PosViews.Button(_t.CancelOrder, CancelAsync, Till));
                break;
            case "reopen" when _plan is { } plan:
                page.Children.Add(PosViews.Text($"{_t.Reopen} #{plan.Order.OrderNumber}"));
                if (plan.NeedsPin) page.Children.Add(Pin());
                page.Children.Add(PosViews.Button(_t.Reopen, async () =>
                {
                    // A null approval means the PIN was refused and Approval has already said so;
                    // returning keeps the order closed.
                    var approval = plan.NeedsPin ? await Approval(plan.Order.OrderNumber.ToString()) : null;
                    if (plan.NeedsPin && approval is null) return;
                    Done(await Till.Controller.ReopenAsync(plan, approval), _t.Reopened);
                }, Till));
                break;
            default:
                // Candidates are read again on every draw, so the list follows the controller's
                // current data.
                var candidates = Till.Controller.ReopenCandidates();
                page.Children.Add(PosViews.Text(candidates.Count == 0 ? _t.ReopenNone : _t.ReopenPick));
                foreach (var o in candidates)
                    page.Children.Add(PosViews.Button($"#{o.OrderNumber}  {o.QrCodeName}  {o.Status}  {o.TotalAmount:0.00}",
                        () => PlanAsync(o), Till));
                break;
        }
        page.Children.Add(PosViews.Button(_t.Back, () => Till.Show(new PosTakingPage(Till))));
        // The message stays on every redraw until the next Say replaces it.
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }

    private UIElement Pin() => PosViews.Row([PosViews.Text("Manager's PIN"), _pin]);

    private async Task CancelAsync()
    {
        // A reason that normalizes to null stops here before any PIN is asked; the raw box text,
        // not the normalized one, is what goes to the controller.
        if (PosOrderLifecycle.NormalizeReason(_reason.Text) is null)
        {
            Say(_t.ReasonRequired);
            return;
        }
        ReceiptApproval? approval = null;
        // Approval is requested only when the rule needs it; a refused PIN returns without
        // cancelling.
        if (PosOrderLifecycle.CancelNeedsPin(Till.Controller.CanVoidNow) && (approval = await Approval(_reason.Text)) is null) return;
        Done(await Till.Controller.CancelTicketOrderAsync(_reason.Text, approval), _t.Cancelled);
    }

    private async Task PlanAsync(OrderSummary o)
    {
        var (result, plan) = await Till.Controller.PlanReopenAsync(o);
        if (plan is null)
        {
            // Offline gets the network text, any other refusal its own detail or the generic save
            // error.
            Say(result.Outcome == LifecycleOutcome.Offline ? _t.NeedsNetwork : result.Detail ?? _t.SaveError);
            return;
        }
        // A held plan makes the "reopen" case draw the confirm screen on the next render.
        _plan = plan;
        Draw();
    }

    /// <summary>The manager's approval by the PIN typed here; a wrong PIN says so.</summary>
    private async Task<ReceiptApproval?> Approval(string detail)
    {
        // Both cancel and reopen ask for a Void approval; the detail is the reason or the order
        // number.
        var approval = await Till.Ports.RequestApprovalAsync(ApprovalKind.Void, detail);
        if (approval is null) Say("The PIN was not accepted.");
        return approval;
    }

    /// <summary>
    /// Only a successful result flashes and leaves the sheet; a refusal stays here as text.
    /// </summary>
    private void Done(LifecycleResult r, string done)
    {
        if (r.Ok) Till.Ports.Flash(done);
        if (r.Ok) Till.Show(new PosTakingPage(Till));
        else Say(r.Outcome == LifecycleOutcome.Offline ? _t.NeedsNetwork : r.Detail ?? _t.SaveError);
    }

    private void Say(string text)
    {
        _result = text;
        Draw();
    }
}
