using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Service.OrderReady;

namespace Garvora.App.Pos;

/// <summary>
/// The location's orders waiting at the pickup (<see cref="PosOrderReady.Callable"/>): one still being prepared marked
/// ready (<see cref="PosOrderReady.ReadySignal"/> on the order) and called, a ready one called again, or a number typed
/// as printed on the receipt called; the call goes on the cloud socket to the order board
/// (<see cref="PosOrderReady.CallFrame"/>). A bad number, an offline socket or a failed mark is shown.
/// </summary>
internal sealed class PosOrderReadySheet : PosPage
{
    private readonly PosOrderReadyTexts _t = PosOrderReadyTexts.ForLocale("en");
    private readonly TextBox _number = new() { MinWidth = 120, Margin = new Thickness(4) };
    private string? _result;

    public PosOrderReadySheet(PosMode till) : base(till) => Draw();

    protected override UIElement Render()
    {
        var calls = PosOrderReady.Callable(Till.Monitor.Orders.Orders, Till.LocationId, DateTimeOffset.UtcNow, includeDelivery: false);
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.BoardHint));
        page.Children.Add(PosViews.Row([PosViews.Text(_t.NumberLabel), _number, PosViews.Button(_t.Call, () => CallAsync(_number.Text), Till)]));
        if (calls.Count == 0) page.Children.Add(PosViews.Text(_t.Empty));
        foreach (var group in calls.GroupBy(c => c.State))
        {
            page.Children.Add(PosViews.Text(group.Key == PosCallState.Ready ? _t.GroupReady : _t.GroupPreparing));
            foreach (var c in group)
                page.Children.Add(PosViews.Row([
                    PosViews.Text("#" + c.Number),
                    c.State == PosCallState.Ready
                        ? PosViews.Button(_t.CallAgain, () => CallAsync(c.Number), Till)
                        : PosViews.Button(_t.ReadyAndCall, () => ReadyAsync(c), Till),
                ]));
        }
        page.Children.Add(PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        return page;
    }

    private async Task ReadyAsync(PosCallOrder c)
    {
        var file = await Till.Controller.FetchCanonAsync(c.Order);
        var patch = file is null ? null : PosOrderReady.ReadySignal(file.Status, file.Items);
        if (file is null || patch is not null && !(await Till.Monitor.Actions.UpdateOrderFieldsAsync(Till.Monitor.OrderFolder(c.Order.LocationId),
                c.Order.OrderId, patch)).Success)
        {
            Say(PosOrderReadyTexts.Fill(_t.ReadyFailed, "n", c.Number));
            return;
        }
        if (await CallAsync(c.Number)) Say(PosOrderReadyTexts.Fill(_t.ReadyToast, "n", c.Number));
        await Till.Monitor.RefreshAsync();
    }

    private async Task<bool> CallAsync(string number)
    {
        if (PosOrderReady.NormalizeNumber(number) is null)
        {
            Say(_t.BadNumber);
            return false;
        }
        var called = PosOrderReady.CallFrame(Till.TillLocation?.S3Prefix, number) is { } frame && await Till.SendFrame(frame, default);
        Say(called ? PosOrderReadyTexts.Fill(_t.CalledToast, "n", PosOrderReady.NormalizeNumber(number)!) : _t.Offline);
        return called;
    }

    private void Say(string text)
    {
        _result = text;
        Draw();
    }
}
