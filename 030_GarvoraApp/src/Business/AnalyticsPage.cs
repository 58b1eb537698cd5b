/*
 * Builds the finance page around one AnalyticsController. The period picker, location picker and
 * Refresh button forward to that controller. It loads finance data for every known location
 * through the repository and raises Changed. Each Changed rebuilds the body on the UI thread: a
 * loading or empty state until a summary exists, else KPI tiles, today's comparison and the
 * breakdown sections in one wrapping panel. The controller holds the selection state, and the page
 * only forwards picks and redraws.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Analytics;
using Garvora.Business.Data;
using Garvora.UI.Controls;

namespace Garvora.App.Business;

/// <summary>The analytics (finance) route: the owner's finance database (<see cref="FinanceRepository"/>) read by
/// <see cref="AnalyticsController"/> for all locations, summed for the period and location picked as the KPI tiles,
/// with today's comparison on the Today period, and beside them the summary's channels, payments, top dishes,
/// staff, daily series and discounts.</summary>
internal sealed class AnalyticsPage : DockPanel
{
    /// <summary>
    /// AnalyticsLabels takes its labels by position, so this order must follow its constructor; the
    /// two "Delivery" entries fill different slots.
    /// </summary>
    private static readonly AnalyticsLabels Labels = new("Revenue", "Orders", "Average check", "Cancelled", "Refunds", "Tips",
        "Delivery", "Purchases", "Gross profit", "Food cost", "Dine-in", "Delivery", "Pickup", "Glovo", "Wolt", "Other",
        "Cash", "Card", "Online", "Unknown");

    public AnalyticsPage(BusinessEnv env, FinanceRepository finance)
    {
        Margin = new Thickness(16);
        // The controller gets a loader delegate rather than the repository, called with the
        // location ids and a cancellation token on each refresh.
        var analytics = new AnalyticsController(async (ids, ct) => (await finance.LoadAsync(ids, ct))!);
        var period = new ComboBox { ItemsSource = Enum.GetValues<FinanceMath.Period>(), SelectedItem = analytics.Period, Margin = new Thickness(0, 0, 8, 0) };
        period.SelectionChanged += (_, _) => analytics.SetPeriod((FinanceMath.Period)period.SelectedItem);
        var locations = RoutePage.LocationPicker(env, async l =>
        {
            analytics.SetLocation(l.Id);
            // Refreshes with the ids of all known locations, not only the picked one; SetLocation
            // is called first so the controller knows the choice before the load.
            await analytics.RefreshAsync(RoutePage.Locations.Select(x => x.Id).ToList());
        });
        RoutePage.Bar(this, locations, period,
            RoutePage.Act("Refresh", () => analytics.RefreshAsync(RoutePage.Locations.Select(x => x.Id).ToList(), force: true)));
        var body = new ContentControl();
        Children.Add(body);
        void Render()
        {
            var now = TimeProvider.System.GetLocalNow();
            // A location id missing from RoutePage.Locations falls back to "GEL".
            string Currency(string id) => RoutePage.Locations.FirstOrDefault(l => l.Id == id)?.Currency ?? "GEL";
            var summary = analytics.Summary(DateOnly.FromDateTime(now.DateTime), Currency);
            // A null summary means there is nothing to show: Empty tells a failed load (empty
            // state) from one still running (spinner).
            if (summary is null)
            {
                body.Content = analytics.Empty ? new EmptyState { Title = "No figures", Message = "The finance data could not be loaded." } : new LoadingBox();
                return;
            }
            var tiles = new WrapPanel();
            foreach (var kpi in FinanceFormat.Kpis(summary, Labels))
                tiles.Children.Add(new GroupBox
                {
                    Header = kpi.Label, Margin = new Thickness(0, 0, 8, 8), MinWidth = 160,
                    Content = new TextBlock { Text = kpi.Value + (kpi.Delta is { } d ? "  " + FinanceFormat.Delta(d) : ""), FontSize = 18 },
                });
            // Passes the current hour as the cutoff; the result carries the cutoff it used, and
            // null skips the comparison line.
            if (analytics.TodayCompare(DateOnly.FromDateTime(now.DateTime), now.Hour, Currency) is { } today)
                tiles.Children.Add(RoutePage.Label($"Until {today.CutoffHour}:00 vs a week ago: {today.VsWeekPct:0.#} %, vs a year ago: {today.VsYearPct:0.#} %"));
            void Section(string title, IEnumerable<string> lines) => tiles.Children.Add(new GroupBox
            {
                Header = title, Margin = new Thickness(0, 0, 8, 8), MinWidth = 220,
                Content = new TextBlock { Text = string.Join("\n", lines.DefaultIfEmpty("—")) },
            });
            string Share(string label, FinanceMath.Share s) => $"{label}: {FinanceFormat.Fmt(s.Value)} · {s.Count:0}";
            Section("Channels", summary.Channels.Select(c => Share(FinanceFormat.ChannelLabel(c.Key, Labels), c)));
            Section("Payments", summary.Payments.Select(p => Share(FinanceFormat.PaymentLabel(p.Key, Labels), p)));
            Section("Top dishes", summary.TopDishes.Select(d => Share(d.Key, d)));
            // Rows whose Sub equals StaffNone show a dash in place of the name.
            Section("Staff", summary.Staff.Select(s => $"{(s.Sub == FinanceMath.StaffNone ? "—" : s.Name)}: {s.Orders} · "
                + $"{FinanceFormat.Fmt(s.Revenue)} · {Labels.AvgCheck} {FinanceFormat.Fmt(s.AvgCheck)}"));
            Section("By period", summary.Series.Select(b => $"{b.Key}: {FinanceFormat.Fmt(b.Value)}"));
            Section("Discounts", [$"{FinanceFormat.Money(summary.DiscountsByCurrency)} · {summary.DiscountedOrders} {Labels.Orders}"
                + (summary.DiscountPct is { } pct ? $" · {FinanceFormat.Fmt(pct)} %" : "")]);
            body.Content = new ScrollViewer { Content = tiles };
        }
        // OnUi routes every Changed to Render on the UI thread. Render is the only code that sets
        // body after construction.
        analytics.Changed += () => this.OnUi(Render);
    }
}
