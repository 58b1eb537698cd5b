/*
 * Shows today's receipt summary for the operator or for the whole location. LoadAsync first works
 * out access from the active operator's role (or the signed-in user's), its POS permissions and
 * the location's blind-close setting. It then clears the previous load so Loading shows, and reads
 * receipts through a source that can fall back to the last stored copy and mark it stale. Render
 * computes the figures on every draw, so switching tabs recomputes without reloading. The scope
 * actually used is limited by access, and money can be masked.
 */
using System.Globalization;
using System.Net.Http;
using System.Windows;
using Garvora.Pos.DaySummary;
using Garvora.Pos.Money;

namespace Garvora.App.Pos;

/// <summary>
/// Today's summary of the location's receipts (<see cref="DaySummarySource"/> over the receipts mirror, the last copy
/// read when the till is offline, computed by <see cref="DaySummaryCalc"/>): sales, refunds, net, tips, the peak hour and
/// the top items, for the operator's own sales or the whole location as the role allows, in <see cref="DaySummaryTexts"/>' words.
/// </summary>
internal sealed class PosDaySummarySheet : PosPage
{
    private readonly DaySummaryTexts _t = DaySummaryTexts.ForLocale(CultureInfo.CurrentUICulture.Name);
    private readonly DaySummarySource _source;
    private DaySummaryScope _wanted = DaySummaryScope.Location;
    private DaySummaryLoad? _load;
    /// <summary>
    /// Grants nothing until LoadAsync works out the real access, so the tabs stay hidden on the
    /// first draw.
    /// </summary>
    private DaySummaryAccess _access = new(false, false);

    public PosDaySummarySheet(PosMode till) : base(till)
    {
        // The last delegate tells the source which exceptions count as network failures; only
        // HttpRequestException does.
        _source = new DaySummarySource(till.DayReceiptsAsync, till.LastDayReceiptsAsync, till.Network.IsOnline,
            ex => ex is HttpRequestException);
        _ = LoadAsync();
        Draw();
    }

    private async Task LoadAsync()
    {
        var op = Till.Controller.ActiveOperator.Value;
        var role = op?.Role ?? Till.Me.Role;
        var perms = PosPermissions.ForOperator(role, op?.Pos, await Till.Controller.LoadPosPermissionsAsync());
        _access = DaySummaryCalc.Access(DaySummaryCalc.IsManagerRole(role), perms.CanApprove, Till.Settings.BlindShiftCloseOf(Till.LocationId));
        // Cleared before the read so a refresh shows Loading rather than the old figures.
        _load = null;
        await Dispatcher.InvokeAsync(Draw);
        _load = await _source.LoadAsync(Till.LocationId);
        await Dispatcher.InvokeAsync(Draw);
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.NotReport));
        // The tabs appear only with location-wide access; otherwise EffectiveScope decides the
        // scope whatever _wanted holds.
        if (_access.CanLocation)
            page.Children.Add(PosViews.Row([
                PosViews.Button((_wanted == DaySummaryScope.Mine ? "✓ " : "") + _t.TabMine, () => { _wanted = DaySummaryScope.Mine; Draw(); }),
                PosViews.Button((_wanted == DaySummaryScope.Location ? "✓ " : "") + _t.TabLocation, () => { _wanted = DaySummaryScope.Location; Draw(); }),
            ]));
        // Refresh reruns all of LoadAsync, the access check included.
        page.Children.Add(PosViews.Button(_t.Refresh, LoadAsync, Till));
        if (_load is not { } load)
        {
            page.Children.Add(PosViews.Text(_t.Loading));
            return page;
        }
        if (load.Failed || load.Receipts is null)
        {
            page.Children.Add(PosViews.Text(_t.LoadError));
            return page;
        }
        if (load.Stale) page.Children.Add(PosViews.Text(_t.Stale));
        var scope = DaySummaryCalc.EffectiveScope(_wanted, _access);
        // Mine means the active operator's receipts, or the signed-in user's when no operator is
        // active.
        var me = Till.Controller.ActiveOperator.Value?.Sub ?? Till.Me.Sub;
        // Today is the local day at the current instant, from the local time zone.
        var s = DaySummaryCalc.Compute(new DaySummaryInput(load.Receipts, TimeZoneInfo.Local.Id, DateTimeOffset.Now, scope, me, Till.Me.Sub));
        if (!s.HasSales)
        {
            page.Children.Add(PosViews.Text(scope == DaySummaryScope.Mine ? _t.EmptyMine : _t.Empty));
            return page;
        }
        // With money hidden every amount shows as *** while counts, peak hour and quantities still
        // show; otherwise 1234.5 in EUR shows as 1234.50 EUR.
        string Money(double v) => _access.HideMoney ? "***" : $"{v:0.00} {s.Currency}";
        string Count(int n) => DaySummaryTexts.Fill(_t.Checks, "n", n.ToString(CultureInfo.InvariantCulture));
        if (_access.HideMoney) page.Children.Add(PosViews.Text(_t.Hidden));
        page.Children.Add(PosViews.Text($"{_t.Sales}: {Money(s.Sales.Total)} · {Count(s.Sales.Count)}"));
        if (s.AvgCheck is { } avg) page.Children.Add(PosViews.Text($"{_t.AvgCheck}: {Money(avg)}"));
        page.Children.Add(PosViews.Text($"{_t.Refunds}: {Money(s.Refunds.Total)} · {Count(s.Refunds.Count)}"));
        page.Children.Add(PosViews.Text($"{_t.Net}: {Money(s.Net)}"));
        page.Children.Add(PosViews.Text($"{_t.Tips}: {Money(s.Tips)}"));
        if (s.Prepayments.Count > 0) page.Children.Add(PosViews.Text($"{_t.Prepayments}: {Money(s.Prepayments.Total)}"));
        if (s.PeakHour is { } peak) page.Children.Add(PosViews.Text(DaySummaryTexts.Fill(_t.Peak, "h", $"{peak:00}:00")));
        page.Children.Add(PosViews.Text(_t.Top));
        foreach (var top in s.Top)
            page.Children.Add(PosViews.Text($"{top.Name}  {DaySummaryTexts.Fill(_t.Qty, "n", top.Qty.ToString("0.##", CultureInfo.InvariantCulture))}  {Money(top.Total)}"));
        if (s.LastAt is { } last) page.Children.Add(PosViews.Text(DaySummaryTexts.Fill(_t.Last, "t", last)));
        return page;
    }
}
