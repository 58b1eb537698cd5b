using System.Windows;
using Garvora.Pos.Service.Training;

namespace Garvora.App.Pos;

/// <summary>
/// Training mode's confirm (<see cref="PosTrainingTexts"/>): turns the till's <see cref="PosTrainingMode"/> on or off
/// (on once the ticket, a saved bill and the payment form are clear, <see cref="PosTrainingRules.Blocker"/>); off, it
/// tells the training sales that are thrown away and clears the training ticket.
/// </summary>
internal sealed class PosTrainingSheet : PosPage
{
    private readonly PosTrainingTexts _t;
    private string? _note;

    public PosTrainingSheet(PosMode till) : base(till)
    {
        _t = PosTrainingTexts.ForLocale(till.Locale);
        Draw();
    }

    protected override UIElement Render()
    {
        var training = Till.Training;
        var t = Till.Controller.Taking.Value;
        var sheet = PosViews.Column();
        if (_note is { } note) sheet.Children.Add(PosViews.Text(note));
        else if (training.State is { } on)
        {
            var sales = PosTrainingRules.Summary(on);
            sheet.Children.Add(PosViews.Text(_t.DisableTitle));
            sheet.Children.Add(PosViews.Text(PosTrainingRules.FillSales(_t.DisableBody, sales, m => m.ToString("0.00"))));
        }
        else
        {
            sheet.Children.Add(PosViews.Text(_t.EnableTitle));
            sheet.Children.Add(PosViews.Text(_t.EnableBody));
        }
        // Turning training off is never blocked; turning it on needs an empty ticket and no payment.
        var blocker = training.Active ? PosTrainingBlocker.None
            : PosTrainingRules.Blocker(Till.Checkout.IsPaying, t.TargetOrder is not null, t.Lines.Count > 0);
        if (_note is null && blocker != PosTrainingBlocker.None) sheet.Children.Add(PosViews.Text(PosTrainingRules.BlockerText(_t, blocker)));
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(training.Active ? _t.DisableOk : _t.EnableOk, Toggle, _note is null && blocker == PosTrainingBlocker.None),
            PosViews.Button(_t.Exit, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    private void Toggle()
    {
        var training = Till.Training;
        if (training.Active)
        {
            _note = training.Disable() is { } ended
                ? _t.Disabled + " · " + PosTrainingRules.FillSales(_t.BannerSales, ended, m => m.ToString("0.00")) : _t.Disabled;
            // The training ticket on screen is cleared: the next sale is real.
            Till.Controller.DiscardTicket();
        }
        else _note = training.Enable(new PosTrainingBy(Till.Me.Sub, Till.Me.Name)) ? _t.Enabled : _t.Blocked;
        Draw();
    }
}
