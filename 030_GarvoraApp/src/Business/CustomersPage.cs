/*
 * Lists the owner's customers from a CustomersController. Typing forwards the query as it changes,
 * and each Changed rebuilds the body on the UI thread. Loading runs on first show and again,
 * forced, on Refresh.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Business.Customers;
using Garvora.UI.Controls;

namespace Garvora.App.Business;

/// <summary>The customers route: the owner's customers (<see cref="CustomersController"/>), searched by name or
/// phone as one types, refreshed on demand.</summary>
internal sealed class CustomersPage : DockPanel
{
    private static readonly CustomersLabels Labels = new("orders", "spent", "cancelled", "Last order");

    public CustomersPage(CustomersController customers)
    {
        Margin = new Thickness(16);
        var search = RoutePage.Field(240);
        search.TextChanged += (_, _) => customers.SetQuery(search.Text);
        RoutePage.Bar(this, RoutePage.Label("Search"), search, RoutePage.Act("Refresh", () => customers.RefreshAsync(force: true)));
        var list = new ListBox();
        var body = new ContentControl();
        Children.Add(body);
        void Render()
        {
            // Order matters: a spinner only while loading with nothing loaded yet, then the
            // failure state, then an empty result titled by NothingFound, else the list.
            body.Content = customers.Loading && customers.All is null ? new LoadingBox()
                : customers.Empty ? new EmptyState { Title = "No customers", Message = "Nothing could be loaded." }
                : customers.Shown is { Count: 0 } ? new EmptyState { Title = customers.NothingFound ? "Nothing found" : "No customers yet" }
                : list;
            // Each item joins name-or-phone, stats and last order on separate lines, dropping
            // lines that are null.
            list.ItemsSource = customers.Shown?.Select(e => string.Join("\n",
                new[] { $"{e.DisplayName ?? e.Phone} · {e.Phone}", CustomersFormat.Stats(e, Labels), CustomersFormat.LastOrder(e, Labels) }
                    .Where(s => s is not null))).ToList();
        }
        customers.Changed += () => this.OnUi(Render);
        Loaded += async (_, _) => await customers.RefreshAsync();
    }
}
