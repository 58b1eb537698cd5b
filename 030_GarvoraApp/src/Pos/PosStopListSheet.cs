using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.App.Pos;

/// <summary>
/// The location's stop list (<see cref="PosStopList"/> over the menu's items): the stopped items and the available ones
/// found by name; an item stopped, stopped for today or returned (<see cref="PosItemStopWriter.SetAsync"/>), the write's
/// outcome shown on the sheet (<see cref="PosStopListUi"/>).
/// </summary>
internal sealed class PosStopListSheet : PosPage
{
    private readonly TextBox _query = new() { MinWidth = 200, Margin = new Thickness(4) };
    private PosStopListUi _ui = new PosStopListUi().Opened();

    public PosStopListSheet(PosMode till) : base(till)
    {
        _query.TextChanged += (_, _) => Draw();
        Draw();
    }

    protected override UIElement Render()
    {
        var rows = PosStopList.Rows(Till.Controller.Taking.Value.Categories);
        var (stopped, available) = PosStopList.Split(rows, _query.Text);
        var page = PosViews.Column(PosViews.Row([PosViews.Text("Find"), _query]));
        if (_ui.Error is { } error) page.Children.Add(PosViews.Text(error));
        page.Children.Add(PosViews.Text("Stopped"));
        foreach (var r in stopped) page.Children.Add(Row(r, PosStopMode.Return));
        page.Children.Add(PosViews.Text("Available"));
        foreach (var r in available) page.Children.Add(Row(r, PosStopMode.Stop, PosStopMode.StopToday));
        page.Children.Add(PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))));
        return new ScrollViewer { Content = page };
    }

    private UIElement Row(PosStopRow r, params PosStopMode[] modes) => PosViews.Row([
        PosViews.Text(r.Item.Name),
        .. modes.Select(mode => (UIElement)PosViews.Button(mode.ToString(), () => SetAsync(r, mode), Till,
            _ui.BusyItemId is null && Till.StopList is { Writable: true })),
    ]);

    private async Task SetAsync(PosStopRow r, PosStopMode mode)
    {
        _ui = _ui.Started(r.Item.Id);
        Draw();
        var (result, until) = await Till.StopList!.SetAsync(r.Item.Id, r.CategoryId, Till.LocationId, mode,
            Till.TillLocation?.PointRules?.Timezone ?? TimeZoneInfo.Local.Id);
        // The menu on the till shows the stop at once (PosItemStop.PatchMenu); the signal reaches the menu itself later.
        if (result is PosStopWrite.Accepted or PosStopWrite.Unpublished)
            Till.Controller.Taking.Value = PosItemStop.PatchMenu(Till.Controller.Taking.Value, r.Item.Id, mode != PosStopMode.Return);
        (_ui, var emit) = _ui.Finished(result switch
        {
            PosStopWrite.Accepted => $"{r.Item.Name}: {mode} {until}",
            PosStopWrite.Unpublished => $"{r.Item.Name}: {mode} saved; it is published when the till is online again",
            _ => $"{r.Item.Name}: the stop list was not changed",
        });
        if (emit is not null) Till.Ports.Flash(emit);
        Draw();
    }
}
