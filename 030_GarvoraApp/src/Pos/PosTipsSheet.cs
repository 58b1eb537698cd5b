/*
 * Lets the operator declare cash tips against their own staff shift for today. Declare parses the
 * typed amount into minor units. It then finds the shift of the active operator at this location,
 * or of the signed-in user when no operator is active, and sends the declaration to the staff
 * backend. Each outcome ends as a one-line message and a redraw.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Data;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The cash tips of the operator's own staff shift (<see cref="ShiftTips"/>): the shift found among the month's shifts,
/// the amount declared on it (<see cref="ShiftTips.DeclareAsync"/>), and the refusal when the timesheet refuses it.
/// </summary>
internal sealed class PosTipsSheet : PosPage
{
    private readonly TextBox _cash = new() { MinWidth = 100, Margin = new Thickness(4) };
    private string? _result;

    public PosTipsSheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render() => PosViews.Column(
        PosViews.Text("Declare tips"),
        PosViews.Row([PosViews.Text("Cash tips"), _cash, PosViews.Button("Declare", DeclareAsync, Till)]),
        PosViews.Text(_result ?? ""));

    private async Task DeclareAsync()
    {
        // An amount that can't be parsed stops here, before any backend call.
        if (ShiftTips.ParseMinor(_cash.Text) is not { } minor)
        {
            _result = "Enter the amount of cash tips.";
            Draw();
            return;
        }
        var sub = Till.Controller.ActiveOperator.Value?.Sub ?? Till.Me.Sub;
        if (await ShiftTips.FindShiftAsync(Till.StaffBackend, Till.LocationId, sub, DateTimeOffset.Now) is not { } shift)
            _result = "No staff shift of yours was found for today.";
        else
        {
            try
            {
                var declared = await ShiftTips.DeclareAsync(Till.StaffBackend, shift, minor);
                // When the backend returns no record, the typed amount is shown as the declared
                // one.
                _result = $"Declared {ShiftTips.MajorText(declared?.DeclaredCashMinor ?? minor)} in cash tips.";
            }
            catch (StaffApiException e)
            {
                // Known refusals are mapped from the exception's status and error code. Anything
                // else gets the generic message.
                _result = ShiftTips.FailureOf(e.Status, e.ErrorCode) switch
                {
                    TipDeclareFailure.Locked => "The timesheet of this period is locked.",
                    TipDeclareFailure.NotWorked => "The shift was not worked.",
                    TipDeclareFailure.Forbidden => "This shift is not yours to declare.",
                    _ => "The tips could not be declared.",
                };
            }
        }
        Draw();
    }
}
