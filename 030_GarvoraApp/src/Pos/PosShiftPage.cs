using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// The shift page: opens the cashier's shift with its float, closes it with the counted cash through
/// <see cref="Garvora.Pos.Controller.PosOrderController"/> (the shift journal when there is one; a close the location's
/// count policy refuses asks for a recount, then for one of the reasons the refusal holds, sent as its note), and shows the
/// closed shift's Z report the close answers (the staff backend's, or for a close made offline the till's
/// <see cref="ShiftLedger"/>, which the till's payments feed); the open shift's X report comes from the controller
/// (<see cref="Garvora.Pos.Controller.PosOrderController.XReportAsync"/>: the staff backend's, or the ledger's while offline).
/// </summary>
internal sealed class PosShiftPage : PosPage
{
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4) };
    private CashReport? _z;
    private ShiftWithReport? _x;
    private string? _diff;
    private CloseCountRefusal? _refused;
    private readonly TextBox _note = new() { MinWidth = 160, Margin = new Thickness(4) };

    public PosShiftPage(PosMode till, bool xReport = false) : base(till)
    {
        Listen(till.OpenShift);
        Listen(till.ShiftBusy);
        Draw();
        if (xReport) _ = Busy(XReportAsync);
    }

    private async Task XReportAsync()
    {
        _x = await Till.Controller.XReportAsync(Till.OpenShift.Value?.LocationId ?? Till.LocationId);
        Draw();
    }

    /// <summary>Runs a shift action with the till's shift marked busy; a failure shows as the till's flash.</summary>
    private async Task Busy(Func<Task> action)
    {
        Till.ShiftBusy.Value = true;
        try { await action(); }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
        finally { Till.ShiftBusy.Value = false; }
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column();
        if (Till.OpenShift.Value is not { } shift)
        {
            page.Children.Add(PosViews.Row([PosViews.Text("Opening float"), _amount, PosViews.Button("Open shift", () => Busy(async () =>
            {
                _z = null;
                Till.OpenShift.Value = await Till.Controller.OpenShiftAsync(Till.LocationId, Amount(), null, CancellationToken.None);
            }), Till, Till.LocationId != "" && !Till.ShiftBusy.Value)]));
        }
        else
        {
            page.Children.Add(PosViews.Text($"Shift open since {shift.OpenedAt} ({shift.Cashier.Name})"));
            page.Children.Add(PosViews.Button("X report", () => Busy(XReportAsync), Till, !Till.ShiftBusy.Value));
            foreach (var line in Till.ShiftClose.Checklist(shift.LocationId)) page.Children.Add(PosViews.Text(line));
            // A counted cash further from the expected than the location allows is closed only once confirmed.
            // A close the count policy refuses asks for a recount, then for one of the reasons it gives, sent as the note.
            Func<Task> close(bool confirmed, string? note = null) => () => Busy(async () =>
            {
                var counted = Amount();
                _diff = confirmed || _refused is not null ? null : await Till.ShiftClose.DiffAsync(shift.LocationId, counted);
                if (_diff is not null) { Draw(); return; }
                CashShiftRecord? closed;
                try { closed = await Till.ShiftClose.CloseAsync(shift, counted, Till.Ports.Location(shift.LocationId).Currency ?? "", note); }
                catch (CloseCountRefusedException refused)
                {
                    _refused = refused.Refusal;
                    Draw();
                    return;
                }
                _refused = null;
                if (closed is null) return;
                _z = closed.Report ?? ShiftLedger.CashReportOf(closed, Till.Ledger.Report(closed, counted), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _x = null;
                Till.OpenShift.Value = null;
            });
            page.Children.Add(PosViews.Row([PosViews.Text("Counted cash"), _amount,
                PosViews.Button("Close shift", close(false), Till, !Till.ShiftBusy.Value)]));
            if (_diff is { } d)
                page.Children.Add(PosViews.Column(PosViews.Text(Till.ShiftClose.Texts.DiffTitle), PosViews.Text(d), PosViews.Row([
                    PosViews.Button(Till.ShiftClose.Texts.DiffOk, close(true), Till, !Till.ShiftBusy.Value),
                    PosViews.Button(Till.ShiftClose.Texts.DiffBack, () => { _diff = null; Draw(); })])));
            string M(double? v) => v is { } m ? m.ToString("0.00", CultureInfo.CurrentCulture) : "?";
            if (_refused is CloseCountRefusal.RecountRequired recount)
                page.Children.Add(PosViews.Text($"Count the drawer again: the count is {M(recount.Discrepancy)} off, beyond the "
                    + $"tolerance of {M(recount.Tolerance)}. Enter the recounted cash and close the shift."));
            if (_refused is CloseCountRefusal.ReasonRequired reason)
            {
                page.Children.Add(PosViews.Text($"The count is {M(reason.Discrepancy)} off. Pick the reason to close the shift with:"));
                page.Children.Add(reason.Reasons.Count > 0
                    ? PosViews.Row([.. reason.Reasons.Select(r => PosViews.Button(r, close(true, r), Till, !Till.ShiftBusy.Value))])
                    : PosViews.Row([PosViews.Text("Reason"), _note, PosViews.Button("Close with this reason",
                        () => _note.Text.Trim() is { Length: > 0 } n ? close(true, n)() : Task.CompletedTask, Till, !Till.ShiftBusy.Value)]));
            }
        }
        if (_x is { } x)
            page.Children.Add(Report($"X report{(x.Provisional ? " (provisional)" : "")}", x.Report));
        if (_z is { } z) page.Children.Add(Report("Z report", z));
        return page;
    }

    private static UIElement Report(string title, CashReport z) =>
        PosViews.Text(string.Join(Environment.NewLine,
            $"{title}, shift {z.ShiftId}: {z.OpenedAt} – {z.ClosedAt}",
            $"Orders {z.OrdersCount}, gross sales {z.GrossSales:0.00}",
            $"Cash {z.Cash.Total:0.00} ({z.Cash.Count}), card {z.Card.Total:0.00} ({z.Card.Count}), other {z.Other.Total:0.00}",
            $"Float {z.OpeningFloat:0.00}, pay in {z.PayIn:0.00}, pay out {z.PayOut:0.00}, drops {z.Drops:0.00}",
            $"Expected cash {z.ExpectedCash:0.00}, counted {z.CountedCash:0.00}"));

    private double Amount() => double.TryParse(_amount.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : 0;
}
