using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth;
using Garvora.Business.Common;
using Garvora.Business.Data;
using Garvora.Business.Voice;
using Garvora.Core.Platform;
using Garvora.UI.Controls;
using Garvora.UI.Navigation;
using Garvora.UI.Theme;

namespace Garvora.App.Business;

/// <summary>
/// The back office: 018's <see cref="NavigationShell"/> with one <see cref="NavItem"/> a tab of
/// <see cref="AdminVoicePages.ForTab"/> (icons by <see cref="GarvoraIcons.ForConcept"/>), the layout's own
/// window route after them (<see cref="AdminMode"/>: bookings, the salon board or the shop till) and the
/// other window routes under the list, each opened through <c>openRoute</c> into the content area, with the one
/// <see cref="BusinessHostApis"/> of the back office that the menu tab and the route pages share. Over the
/// same <see cref="BusinessEnv"/> and <see cref="RepositoryVoiceHost"/> as the voice assistant: the shell
/// follows <see cref="RepositoryVoiceHost.Navigated"/> and answers its <c>OpenSection</c>.
/// </summary>
internal sealed class BusinessMode : ContentControl, IDisposable
{
    /// <summary>The tabs, by <see cref="AdminVoicePages.ForTab"/> id.</summary>
    private static readonly (string Id, string Label)[] Tabs =
    [
        ("menu", "Menu"), ("labels", "Labels"), ("codes", "Codes"), ("locations", "Locations"),
        ("orders", "Orders"), ("phone", "Calls"), ("account", "Account"),
    ];

    /// <summary>The window routes of <see cref="AdminVoicePages.ForRoute"/>.</summary>
    private static readonly (string Id, string Label)[] Routes =
    [
        ("customers", "Customers"), ("staff", "Staff"), ("analytics", "Analytics"), ("shift-tasks", "Shift tasks"),
        ("guest-chat", "Guest chat"), ("leads", "Leads"), ("reservations", "Bookings"), ("enrollments", "Classes"),
        ("mail", "Mail"), ("mail-settings", "Mail settings"), ("tsd", "Warehouse"), ("salon", "Salon"),
        ("shop", "Shop"), ("consultant", "Consultant"),
    ];

    private readonly BusinessEnv _env;
    private readonly RepositoryVoiceHost _voice;
    private readonly AuthServices _auth;
    private readonly string _root;
    private readonly HttpClient _http = new();
    private readonly BusinessHostApis _host;
    private readonly Func<string, BusinessHostApis, Task<FrameworkElement?>> _openRoute;
    private readonly NavigationShell _shell = new();
    private readonly Dictionary<string, FrameworkElement> _pages = [];

    public BusinessMode(BusinessEnv env, RepositoryVoiceHost voice, AdminMode mode, Func<string, BusinessHostApis, Task<FrameworkElement?>> openRoute,
        AuthServices auth, AppDataLayout layout)
    {
        _env = env;
        _voice = voice;
        _auth = auth;
        _root = Path.Combine(layout.Root, "business");
        _host = new BusinessHostApis(env);
        _openRoute = openRoute;
        foreach (var (id, label) in Tabs) _shell.Items.Add(new NavItem(id, label, id));
        var own = mode switch { AdminMode.Salon => "salon", AdminMode.Shop => "shop", _ => "reservations" };
        _shell.Items.Add(new NavItem(own, Routes.First(r => r.Id == own).Label, mode == AdminMode.Shop ? "scan" : "tables"));
        var more = new WrapPanel { Margin = new Thickness(4) };
        foreach (var (id, label) in Routes.Where(r => r.Id != own))
        {
            var button = new Button { Content = label, Margin = new Thickness(2) };
            button.Click += async (_, _) => await ShowRouteAsync(id);
            more.Children.Add(button);
        }
        _shell.Footer = more;
        _shell.SelectionChanged += async (_, e) =>
        {
            if (e.New is not { } item) return;
            if (Tabs.Any(t => t.Id == item.TestId)) ShowTab(item.TestId);
            else await ShowRouteAsync(item.TestId);
        };
        _voice.Navigated += OnNavigated;
        _voice.SectionOpener = OpenSection;
        Content = _shell;
        _shell.Select("menu");
    }

    /// <summary>The assistant switched to a tab: select it (on the window's thread).</summary>
    private void OnNavigated(VoiceTab tab) => Dispatcher.BeginInvoke(() => _shell.Select(tab.ToString().ToLowerInvariant()));

    /// <summary>
    /// A page the assistant asks for: a tab by its page name ("calls" is the phone tab), else the window
    /// route whose page it is, on the asked tab where one route says so ("mail" + "settings").
    /// </summary>
    private bool OpenSection(string page, string? tab)
    {
        if (Tabs.FirstOrDefault(t => AdminVoicePages.ForTab(t.Id) == page) is { Id: not null } hit)
        {
            Dispatcher.BeginInvoke(() => _shell.Select(hit.Id));
            return true;
        }
        var routes = Routes.Where(r => AdminVoicePages.ForRoute(r.Id).Page == page).ToList();
        if (routes.Count == 0) return false;
        var route = routes.FirstOrDefault(r => AdminVoicePages.ForRoute(r.Id).DefaultTab == tab).Id ?? routes[0].Id;
        Dispatcher.BeginInvoke(async () => await ShowRouteAsync(route));
        return true;
    }

    private void ShowTab(string id)
    {
        if (!_pages.TryGetValue(id, out var page))
            _pages[id] = page = id switch
            {
                "menu" => new MenuTab(_env, _voice, _host, _root, _http),
                "labels" => new LabelsTab(_env),
                "codes" => new CodesTab(_env),
                "locations" => new LocationsTab(_env, _voice),
                "orders" => new OrdersTab(_env, _auth, _voice),
                "phone" => new CallsTab(_env, _voice),
                _ => new AccountTab(_env, _voice),
            };
        if (Enum.TryParse<VoiceTab>(id, true, out var tab)) _voice.Navigate(tab);
        _shell.Content = page;
    }

    /// <summary>A window route in the content area: the layout's own through its nav item, any other with no item
    /// selected, so that each tab's item opens it again.</summary>
    private async Task ShowRouteAsync(string route)
    {
        if (_shell.SelectedItem?.TestId != route)
        {
            if (_shell.Select(route)) return;
            _shell.SelectedItem = null;
        }
        // A route that can't open says why in its place.
        try { _shell.Content = await _openRoute(route, _host) ?? new TextBlock { Text = Routes.First(r => r.Id == route).Label, Margin = new Thickness(16) }; }
        catch (Exception ex) { _shell.Content = new ErrorBox { Message = ex.Message }; }
    }

    public void Dispose()
    {
        _voice.Navigated -= OnNavigated;
        _voice.SectionOpener = null;
        foreach (var page in _pages.Values.OfType<IDisposable>()) page.Dispose();
        _pages.Clear();
        _http.Dispose();
    }
}
