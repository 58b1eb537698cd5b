using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Scale;

namespace Garvora.App.Pos;

/// <summary>The weigh sheet of an item sold by weight (<see cref="PosScaleWeigh"/>): the scale's reading while it is
/// open, its stable weight added to the ticket by a tap or, when this device is set so, by itself; without a scale
/// the weight is typed in. It closes back to the order.</summary>
internal sealed class PosWeighSheet : PosPage
{
    private readonly PosScaleWeigh _weigh;
    private readonly PosWeighTexts _t = PosWeighTexts.For("en");
    private readonly TextBox _kg = new() { MinWidth = 100, Margin = new Thickness(4) };
    private readonly CancellationTokenSource _open = new();

    public PosWeighSheet(PosMode till, PosScaleWeigh weigh) : base(till)
    {
        _weigh = weigh;
        OnStop(_open.Cancel);
        _kg.TextChanged += (_, _) => _weigh.Session.ManualTouched = true;
        Draw();
        _ = PollAsync(_open.Token);
    }

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await _weigh.ReadAsync(ct); }
            catch (OperationCanceledException) { return; }
            if (_weigh.ConfirmDue()) { await Dispatcher.BeginInvoke(Close); return; }
            await Dispatcher.BeginInvoke(Draw);
            try { await Task.Delay(_weigh.Session.NextPollMs(), ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void Close() => Till.Show(new PosTakingPage(Till));

    protected override UIElement Render()
    {
        var s = _weigh.Session;
        var now = PosScaleWeigh.NowMs;
        var page = PosViews.Column(PosViews.Text($"{_t.Title}: {_weigh.Request.Name}  {_weigh.Request.PricePerKg:0.00}/kg"));
        page.Children.Add(PosViews.Text(s.Link(now) switch
        {
            ScaleLink.Live => $"{s.Grams(now)} g  {(s.Stable(now) ? _t.Reading : _t.Unstable)}",
            ScaleLink.Searching => _t.Unstable,
            _ => _t.NoScale,
        }));
        if (s.AutoArmed(now)) page.Children.Add(PosViews.Text(_t.AutoPending));
        var auto = new CheckBox { Content = _t.Auto, ToolTip = _t.AutoHint, IsChecked = s.Auto, Margin = new Thickness(4) };
        auto.Click += (_, _) =>
        {
            s.Auto = auto.IsChecked == true;
            PosWeighDevicePrefs.SaveAuto(s.Auto);
        };
        page.Children.Add(auto);
        page.Children.Add(PosViews.Button(_t.Confirm, () => { if (_weigh.ConfirmScale()) Close(); }, s.CanConfirm(now)));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.Manual), _kg,
            PosViews.Button(_t.Add, () => { if (_weigh.ConfirmTyped(_kg.Text)) Close(); })]));
        page.Children.Add(PosViews.Button(_t.Cancel, Close));
        return page;
    }
}
