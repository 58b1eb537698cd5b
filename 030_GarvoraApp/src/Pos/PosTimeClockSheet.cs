/*
 * Shows the staff clock for one route by drawing whatever PosTimeClockFlow holds in its Ui state.
 * The flow is built from the till's clock, the people source, the online check, the local time
 * zone and a PIN rule based on the signed-in role and the active operator's role. Whenever its
 * state moves the flow raises Changed, and the sheet redraws on the dispatcher. Taps, PIN entry
 * and the leave-anyway confirmation all call back into the flow, which raises Changed again. The
 * handler and the flow are both released when the page stops.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Orders.Shift;
using Garvora.Pos.TimeClock;

namespace Garvora.App.Pos;

/// <summary>
/// The staff clock (<see cref="PosTimeClockFlow"/> over <see cref="PosTimeClockClient"/>): the day's roster with each
/// person's clock actions (arrival, break, leaving), the PIN a colleague confirms with when the route asks for one,
/// and the result or refusal of the last mark, in <see cref="PosTimeClockTexts"/>' words.
/// </summary>
internal sealed class PosTimeClockSheet : PosPage
{
    private readonly PosTimeClockFlow _flow;
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly PosTimeClockTexts _t = PosTimeClockTexts.ForLocale(CultureInfo.CurrentUICulture.Name);

    public PosTimeClockSheet(PosMode till, PosClockRoute route, Func<CancellationToken, Task<IReadOnlyList<ClockPerson>>> people)
        : base(till)
    {
        _flow = new PosTimeClockFlow(till.Clock, people, till.Network.IsOnline, () => TimeZoneInfo.Local,
            () => PosTimeClock.PinRequired(till.Me.Role, till.Controller.ActiveOperator.Value?.Role));
        // The redraw is queued with BeginInvoke so a Changed raised off the UI thread still draws
        // on it.
        Action changed = () => Dispatcher.BeginInvoke(Draw);
        _flow.Changed += changed;
        // Unsubscribing and closing on stop keep a flow that is still working from redrawing a
        // page that is gone.
        OnStop(() => _flow.Changed -= changed);
        OnStop(_flow.Close);
        // OpenAsync is not awaited; the first Draw shows the flow's initial state, and later
        // states arrive through Changed.
        _ = _flow.OpenAsync(route);
        Draw();
    }

    protected override UIElement Render()
    {
        var ui = _flow.Ui;
        // The self route switches the title, the hint and the in and out button texts.
        var self = ui.Route == PosClockRoute.Self;
        var page = PosViews.Column(PosViews.Text(self ? _t.TitleSelf : _t.TitleHall), PosViews.Text(self ? _t.HintSelf : _t.HintHall),
            PosViews.Text(_t.NotCashShift));
        if (ui.Offline) page.Children.Add(PosViews.Text(_t.Offline));
        if (ui.Loading) page.Children.Add(PosViews.Text(_t.Loading));
        if (ui.LoadFailed) page.Children.Add(PosViews.Row([PosViews.Text(_t.LoadFailed), PosViews.Button(_t.Retry, _flow.RefreshAsync, Till)]));
        // The empty notice shows only when loading finished without failing and gave no rows.
        if (!ui.Loading && !ui.LoadFailed && ui.Rows.Count == 0) page.Children.Add(PosViews.Text(_t.Empty));
        foreach (var row in ui.Rows)
            page.Children.Add(PosViews.Row([
                PosViews.Text($"{row.Name}: {Bucket(row.Bucket)}"),
                .. row.Actions.Select(a => (UIElement)PosViews.Button(ActionText(a, self), () => _flow.TapAsync(row, a), Till, ui.BusySub is null)),
            ]));
        if (ui.PinFor is { } who)
        {
            page.Children.Add(PosViews.Text(PosTimeClockTexts.Fill(_t.PinHint, "name", who.Name)));
            // The PIN box is cleared before the PIN is submitted, so the typed PIN leaves the
            // screen whatever the outcome.
            page.Children.Add(PosViews.Row([PosViews.Text(_t.Pin), _pin,
                PosViews.Button(_t.Confirm, () => { var pin = _pin.Password; _pin.Clear(); return _flow.SubmitPinAsync(pin); }, Till),
                PosViews.Button(_t.Cancel, _flow.CancelPin)]));
        }
        // Any action other than In, Out and BreakStart reads as a break end.
        if (ui.Done is { } done) page.Children.Add(PosViews.Text(PosTimeClockTexts.Fill(done.Action switch
        {
            ClockAction.In => _t.DoneIn, ClockAction.Out => _t.DoneOut, ClockAction.BreakStart => _t.DoneBreakStart, _ => _t.DoneBreakEnd,
        }, "name", done.Name)));
        if (ui.DoneReview is { } review) page.Children.Add(PosViews.Text(review == "pending" ? _t.ReviewPending : _t.ReviewNoted));
        if (ui.Error is { } error)
        {
            page.Children.Add(PosViews.Text((ui.ErrorName is { } n ? n + ": " : "") + ErrorText(error)));
            // Leave anyway is offered only for an open-checks refusal that can be confirmed and
            // only when a roster row has the name the error names; the first such row is used.
            if (error is ClockError.OpenChecks { CanConfirm: true } && ui.Rows.FirstOrDefault(r => r.Name == ui.ErrorName) is { } r)
                page.Children.Add(PosViews.Button(_t.LeaveAnyway, () => _flow.ConfirmOutAsync(r), Till));
        }
        return page;
    }

    private string Bucket(ClockBucket b) => b switch
    {
        ClockBucket.Active => _t.Active, ClockBucket.Break => _t.OnBreak, ClockBucket.Unclosed => _t.Unclosed,
        ClockBucket.Expected => _t.Expected, ClockBucket.Done => _t.Done, _ => _t.Unscheduled,
    };

    private string ActionText(ClockAction a, bool self) => a switch
    {
        ClockAction.In => self ? _t.SelfIn : _t.In, ClockAction.Out => self ? _t.SelfOut : _t.Out,
        ClockAction.BreakStart => _t.BreakStart, _ => _t.BreakEnd,
    };

    /// <summary>
    /// For open checks, a needed approver replaces the list. Otherwise each order shows its number,
    /// or its id when it has none, and an open cash shift adds one more entry, so order 12, one
    /// unnumbered order and an open shift give "12, &lt;id&gt;, &lt;cash shift text&gt;".
    /// </summary>
    private string ErrorText(ClockError e) => e switch
    {
        ClockError.AlreadyIn => _t.ErrAlreadyIn, ClockError.NotIn => _t.ErrNotIn, ClockError.AlreadyOnBreak => _t.ErrAlreadyOnBreak,
        ClockError.NotOnBreak => _t.ErrNotOnBreak, ClockError.BreakLimit => _t.ErrBreakLimit, ClockError.TerminalRequired => _t.ErrTerminalRequired,
        ClockError.InvalidTerminal => _t.ErrInvalidTerminal, ClockError.TerminalLocationMismatch => _t.ErrTerminalMismatch,
        ClockError.OutsideLocation => _t.ErrOutside, ClockError.TimesheetLocked => _t.ErrLocked, ClockError.InvalidPin => _t.ErrInvalidPin,
        ClockError.PinLocked => _t.ErrPinLocked, ClockError.EmployeesOnly => _t.ErrEmployeesOnly, ClockError.Busy => _t.ErrBusy,
        ClockError.Network => _t.ErrNetwork, ClockError.SignedOut => _t.ErrSignedOut,
        ClockError.OpenChecks o => o.ApproverNeeded ? _t.ErrOpenChecksLead
            : PosTimeClockTexts.Fill(_t.ErrOpenChecks, "list", string.Join(", ", o.Orders.Select(x => x.OrderNumber ?? x.OrderId).Append(o.CashShift ? _t.CashShiftOpen : null).OfType<string>())),
        ClockError.Unknown u => PosTimeClockTexts.Fill(_t.ErrUnknown, "code", u.Code),
        _ => e.ToString(),
    };
}
