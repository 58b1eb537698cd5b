using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Business.Analytics;
using Garvora.Business.Customers;
using Garvora.Business.Data;
using Garvora.Business.Enrollments;
using Garvora.Business.Leads;
using Garvora.Business.Locations;
using Garvora.Business.Menu;
using Garvora.Business.Reservations;
using Garvora.Business.Salon;
using Garvora.Business.ShiftTasks;
using Garvora.Business.Shop;
using Garvora.Business.Staff;
using Garvora.Core.Platform;
using Garvora.Orders.Hall;
using Garvora.Orders.Shift;
using Garvora.Orders.Signals;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace Garvora.App.Business;

/// <summary>
/// The pages of the back office's window routes (015 <c>AdminVoicePages.ForRoute</c>), each over the class
/// that does its work, created over the back office's <see cref="BusinessEnv"/> with its files under the app's
/// data folder; the owner's snapshot databases are read through the back office's <see cref="BusinessHostApis"/>. "mail", "mail-settings" and "tsd" open the app's own Mail and warehouse-terminal modes.
/// </summary>
internal sealed class BusinessRoutePages(BusinessEnv env, AuthServices auth, AppDataLayout layout,
    Func<string, Task<FrameworkElement>> openMode)
{
    private readonly HttpClient _http = new();

    private string Root => Path.Combine(layout.Root, "business");

    private HallRepository Hall => new(env.Storage, env.Sessions, env.Signals);

    /// <summary>The page of <paramref name="route"/>; null for a route that has none.</summary>
    public async Task<FrameworkElement?> OpenAsync(string route, BusinessHostApis host) => route switch
    {
        "customers" => new CustomersPage(new CustomersController(new CustomersRepository(env, host.DbReader, Root).LoadAsync)),
        "staff" => new StaffPage(new StaffController(new StaffRepository(env), () => TimeZoneInfo.Local, env.NowMs), await MyShiftAsync()),
        "analytics" => new AnalyticsPage(env, new FinanceRepository(env, host.DbReader, Root)),
        "shift-tasks" => new ShiftTasksPage(env, new ShiftTasksController(new ShiftTasksRepository(env),
            new FileShiftTasksStore(Path.Combine(Root, "shift-tasks")), env.Clock)),
        "guest-chat" => new GuestChatPage(env, _http),
        "leads" => new LeadsPage(env, new LeadsController(new LeadsRepository(env), env.Clock)),
        "reservations" => new ReservationsPage(env, new ReservationsController(Reservations(), ZoneOf, env.Clock)),
        "enrollments" => new EnrollmentsPage(env, new ClassEnrollmentsController(
            new StorageEnrollmentsBackend(env, Reservations()), ZoneOf, clock: env.Clock)),
        "salon" => new SalonPage(env, new SalonController(
            new AppointmentsRepository(env, new FileSalonLocalCache(Path.Combine(Root, "salon.json"))),
            (emit, ct) => SalonCatalog.LoadServicesAsync(new MenuRepository(env), emit, ct), null, env.Clock)),
        "shop" => new ShopPage(env, Shop(), new ShopScannerPrefs(Path.Combine(Root, ShopScannerPrefs.FileName))),
        "consultant" => new ConsultantPage(auth, _http, Root),
        "mail" or "mail-settings" => await openMode(route),
        "tsd" => await openMode("tsd"),
        _ => null,
    };

    /// <summary>Bookings over 026's hall: writes into the location's order folder, acks read from the
    /// brand's public orders base.</summary>
    private HallReservationsBackend Reservations() =>
        new(Hall, id => RoutePage.Locations.FirstOrDefault(l => l.Id == id)?.S3Prefix ?? id.ToUpperInvariant(),
            env.Storage, env.Brand.OrdersPublicBase, env.Clock);

    /// <summary>The signed-in user's own rota and clock (026's <see cref="ShiftController"/>) over the staff API's
    /// clock routes; the zone is the picked location's, the reminder's dismissal kept under the back office's folder.</summary>
    private async Task<ShiftController> MyShiftAsync()
    {
        var sessions = auth.Sessions;
        var me = new Garvora.Core.Models.StaffIdentity(await sessions.CurrentUserSubAsync() ?? "", await sessions.CurrentNameAsync() ?? "",
            await sessions.CurrentRoleAsync() ?? "owner");
        var api = new Garvora.Orders.Data.StaffApi(auth.Http, _ => Task.FromResult(env.Brand.ApiBase), async ct => await sessions.CurrentIdTokenAsync(ct) ?? "");
        return new ShiftController(new ShiftApi(api), () => me, () => new Garvora.Orders.State.OrdersUi(),
            (id, _) => Task.FromResult(RoutePage.Locations.FirstOrDefault(l => l.Id == id)?.Timezone ?? ""),
            new FileShiftPrefs(Path.Combine(Root, "shift-reminder.txt")), time: env.Clock);
    }

    private static TimeZoneInfo ZoneOf(string locationId) =>
        ReservationsBook.ZoneOf(RoutePage.Locations.FirstOrDefault(l => l.Id == locationId)?.Timezone, TimeZoneInfo.Local);

    private ShopController Shop()
    {
        var menu = new MenuRepository(env);
        return new ShopController(new OrderActionsRepository(env.Storage, () => env.Brand.OrdersBucket, env.Signals),
            (emit, ct) => ShopCatalog.LoadBarcodeIndexAsync(env, emit, ct),
            (emit, ct) => ShopCatalog.LoadItemsAsync(menu, emit, ct), () => GarvoraLanguage.Current);
    }
}

/// <summary>What the route pages share: the owner's locations, a picker over them, and action buttons.</summary>
internal static class RoutePage
{
    /// <summary>The locations last loaded by a picker (the bookings' folders and zones read them).</summary>
    public static IReadOnlyList<LocationInfo> Locations { get; private set; } = [];

    /// <summary>A picker of the owner's locations, loaded when it shows; <paramref name="selected"/> runs for
    /// the first one and for each one picked.</summary>
    public static ComboBox LocationPicker(BusinessEnv env, Func<LocationInfo, Task> selected)
    {
        var box = new ComboBox { DisplayMemberPath = nameof(LocationInfo.DisplayName), MinWidth = 180, Margin = new Thickness(0, 0, 8, 0) };
        box.SelectionChanged += async (_, _) => { if (box.SelectedItem is LocationInfo l) await selected(l); };
        box.Loaded += async (_, _) =>
        {
            if (box.Items.Count > 0) return;
            IReadOnlyList<LocationInfo> rows = [];
            await new LocationsRepository(env).LoadLocationsAsync(s => rows = s.Value);
            Locations = rows;
            box.ItemsSource = rows;
            box.SelectedItem = rows.FirstOrDefault(l => l.Active) ?? rows.FirstOrDefault();
        };
        return box;
    }

    /// <summary>A button that runs <paramref name="run"/>, disabled while it runs; a failure shows as the screen's status
    /// notice (its toast).</summary>
    public static Button Act(string text, Func<Task> run)
    {
        var button = new Button { Content = text, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10, 4, 10, 4) };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await run(); }
            catch (Exception ex) { GarvoraToasts.Show(button, ex.Message); }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    public static Button Act(string text, Action run) => Act(text, () => { run(); return Task.CompletedTask; });

    /// <summary>A row of controls docked at the top of a page.</summary>
    public static StackPanel Bar(DockPanel page, params UIElement[] children)
    {
        var bar = Row(children);
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
        return bar;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        foreach (var c in children) row.Children.Add(c);
        return row;
    }

    public static TextBlock Label(string text = "") =>
        new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), TextWrapping = TextWrapping.Wrap };

    public static TextBox Field(double width = 160) => new() { MinWidth = width, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };

    /// <summary>Shows <paramref name="rows"/> in <paramref name="list"/>, the row of the record selected before (by
    /// <paramref name="key"/> of its Tag) selected again.</summary>
    public static void Fill(ListBox list, IEnumerable<ListBoxItem> rows, Func<object, string> key)
    {
        var picked = (list.SelectedItem as ListBoxItem)?.Tag is { } tag ? key(tag) : null;
        var items = rows.ToList();
        foreach (var row in items)
            if (picked is not null && row.Tag is { } t && key(t) == picked) row.IsSelected = true;
        list.ItemsSource = items;
    }

    /// <summary>Runs <paramref name="render"/> on the page's thread (the classes raise their events from any).</summary>
    public static void OnUi(this FrameworkElement page, Action render) => page.Dispatcher.BeginInvoke(render);
}
