using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Courier.Core;
using Garvora.Delivery.Windows.Location;
using Garvora.Delivery.Windows.Map;
using Garvora.Sync;
using Garvora.UI.Controls;
using Garvora.UI.Navigation;

namespace Garvora.Delivery.Windows.Shell;

/// <summary>
/// The courier console on Windows: the composition from <see cref="CourierControllerFactory"/>
/// over the app's session and sync runtime, with this PC's GPS (<see cref="WindowsLocationSource"/>)
/// as the tracker's source. A session that is not a staff login first gets the staff sign-in;
/// then the controller signs in and goes online, and the view renders each
/// <see cref="CourierUiState"/> through the core's projections: the orders, the map, earnings and
/// settings tabs, the delivery flow of the open order and its proof of delivery
/// (<see cref="CourierOverlay"/>). Disposing it takes the courier offline and stops the composition.
/// </summary>
public sealed partial class CourierConsoleView : ContentControl, IAsyncDisposable, IDisposable
{
    private readonly AuthServices _auth;
    private readonly WindowsLocationSource _location = new();
    private readonly CourierComposition _composition;
    private readonly CourierController _controller;

    /// <summary>The console's controller: the courier's voice acts on it while the console is open.</summary>
    public CourierController Controller => _controller;
    private readonly CourierScreenNav _nav = new();
    private readonly CourierPrefs _prefs;
    private readonly string _version;
    private readonly NavigationShell _tabs = new();
    private readonly CourierMap _map = new() { AutoFit = true };
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly ContentControl _bar = new();
    private readonly ContentControl _body = new();
    private DockPanel? _root;
    private SignInFlow? _signIn;
    private string? _message;
    private bool _started, _signedIn, _renderQueued, _disposed;

    /// <summary>Builds the composition on the UI thread (the controller captures its context);
    /// the sign-in or the console starts when the view is first loaded.</summary>
    public CourierConsoleView(AuthServices auth, SyncRuntime sync, AppDataLayout layout, string version)
    {
        _auth = auth;
        _version = version;
        _composition = CourierControllerFactory.Create(auth, sync, new CourierPlatform
        {
            Location = _location,
            Network = new NetworkTrigger(),
        });
        _controller = _composition.Controller;
        _prefs = new CourierPrefs(System.IO.Path.Combine(layout.Root, "courier", "prefs.json"));
        _prefs.Load();
        _controller.Changed += _ => QueueRender();
        _prefs.Changed += (_, _) => QueueRender();
        foreach (var (id, label, concept) in new[]
                 { ("courier-orders", "Orders", "orders"), ("courier-map", "Map", "map"),
                   ("courier-earnings", "Earnings", "earnings"), ("courier-settings", "Settings", "settings") })
            _tabs.Items.Add(new NavItem(id, label, concept));
        _tabs.SelectedItem = _tabs.Items[0];
        _tabs.SelectionChanged += (_, _) => QueueRender();
        _map.StopClicked += OnStopClicked;
        _map.MyLocationRequested += _controller.EnsureTracking;
        _clock.Tick += (_, _) => QueueRender();
        Loaded += async (_, _) =>
        {
            if (_started) return;
            _started = true;
            await StartAsync();
        };
    }

    /// <summary>True when the arguments carry a <c>garvora-courier</c> deep link.</summary>
    public static bool IsLaunchLink(IEnumerable<string> args) => CourierLaunchLink.OrderIdsOf(args).Count > 0;

    /// <summary>Launch arguments: a social sign-in callback completes the staff sign-in; courier
    /// deep links go to the controller, which opens the order once the feed shows it.</summary>
    public void OnLaunchArgs(IEnumerable<string> args)
    {
        var list = args.ToList();
        foreach (var url in list.Where(_auth.Social.IsCallback))
            _ = _signIn?.CompleteSocialAsync(url);
        _controller.OnLaunchArgs(list);
    }

    private async Task StartAsync()
    {
        if (await IsStaffSessionAsync()) await SignedInAsync();
        else ShowSignIn();
    }

    /// <summary>The courier is a staff login: the session's owner differs from its user.</summary>
    private async Task<bool> IsStaffSessionAsync()
    {
        try
        {
            return await _auth.Sessions.IsSignedInAsync()
                   && await _auth.Sessions.CurrentIdTokenAsync() is { } token && SessionClaims.IsStaff(token);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    private void ShowSignIn()
    {
        _signIn = new SignInFlow(new AuthServicesSignInBackend(_auth), SignInOptions.Staff);
        _signIn.SignedIn += _ => Dispatcher.BeginInvoke(async () => await SignedInAsync());
        Content = new SignInView(_signIn, "Courier");
    }

    private async Task SignedInAsync()
    {
        if (_signedIn || _disposed) return;
        _signedIn = true;
        _signIn = null;
        Render();
        await _controller.OnSignedInAsync();
        if (_prefs.ShareLocation) _controller.GoOnline();
        _clock.Start();
    }

    private void QueueRender()
    {
        if (_renderQueued || !_signedIn || _disposed) return;
        _renderQueued = true;
        Dispatcher.BeginInvoke(() =>
        {
            _renderQueued = false;
            if (!_disposed) Render();
        });
    }

    private static long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The top layer the screen navigation names for this state: the tabs, the open
    /// order's flow, or its proof of delivery, under the courier's status bar.</summary>
    private void Render()
    {
        var ui = _controller.Ui;
        var now = NowMs();
        if (_nav.Sync(ui, now) is { } lost) _message = CourierTextKeys.Notice(lost);
        if (ui.DeepLinkEffect is not null && _nav.PresentDeepLink(_controller) is { } reason)
            _message = CourierTextKeys.DeepLinkUnavailable(reason);
        _bar.Content = StatusBar(ui);
        Place(_body, _nav.Overlay(ui, now) switch
        {
            CourierOverlay.Pod => PodPage(ui, now),
            CourierOverlay.Flow => FlowPage(ui, now),
            _ => TabsPage(ui, now),
        });
        if (_root is null)
        {
            _root = new DockPanel();
            DockPanel.SetDock(_bar, Dock.Top);
            _root.Children.Add(_bar);
            _root.Children.Add(_body);
        }
        if (!ReferenceEquals(Content, _root)) Content = _root;
    }

    /// <summary>Puts a page in its host, leaving a page that stays (a map, the camera) in place.</summary>
    private static void Place(ContentControl host, FrameworkElement page)
    {
        if (!ReferenceEquals(host.Content, page)) host.Content = Detach(page);
    }

    /// <summary>Who is signed in, online and SOS, the live feed, and the notices the state holds.</summary>
    private StackPanel StatusBar(CourierUiState ui)
    {
        var panel = Column();
        panel.Margin = new Thickness(12, 8, 12, 4);
        panel.Children.Add(Row(
            Text(ui.MyName, "Garvora.Text.Section"),
            Text(ui.Online ? "Online" : "Offline"),
            Text(ui.Socket == Garvora.Core.Net.WsState.Connected ? "Live" : ""),
            Text(ui.Loading ? "Loading…" : ""),
            Button(ui.Online ? "Go offline" : "Go online", () =>
            {
                if (ui.Online) _controller.GoOffline();
                else _controller.GoOnline();
            }),
            ui.Sos?.Active == true ? Button("Clear SOS", _controller.ClearSos) : Button("SOS", _controller.TriggerSos),
            Button("Refresh", () => _controller.Refresh())));
        if (ui.Error is { } error) panel.Children.Add(Text(CourierTextKeys.Error(error)));
        if (ui.TrackingBlocked)
            panel.Children.Add(Row(Text("Location is off for this app"),
                Button("Open settings", () => WindowsLocationSource.OpenLocationSettings()),
                Button("Try again", _controller.EnsureTracking)));
        if (ui.PublishState.NeedsAttention) panel.Children.Add(Text(CourierTextKeys.TrackPublish(ui.PublishState.Status)));
        if (ui.Notice is { } notice)
            panel.Children.Add(Row(Text(CourierTextKeys.Notice(notice)), Button("OK", _controller.ConsumeNotice)));
        if (_message is { } message)
            panel.Children.Add(Row(Text(message), Button("OK", () => { _message = null; Render(); })));
        return panel;
    }

    /// <summary>The four tabs; the selected one's page fills the shell.</summary>
    private NavigationShell TabsPage(CourierUiState ui, long now)
    {
        Place(_tabs, _tabs.SelectedItem?.TestId switch
        {
            "courier-map" => MapPage(ui),
            "courier-earnings" => Scroll(EarningsPage(ui)),
            "courier-settings" => Scroll(SettingsPage(ui)),
            _ => Scroll(OrdersPage(ui, now)),
        });
        return _tabs;
    }

    private static ScrollViewer Scroll(FrameworkElement page) =>
        new() { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>Opens the first navigation link the OS takes: the chosen app, then the web map.</summary>
    private void Navigate(CourierNavTarget target)
    {
        foreach (var uri in target.Candidates(_prefs.NavApp))
            if (Open(uri)) return;
    }

    private static bool Open(string uri)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Leaving the mode: the courier goes offline (presence cleared), then the
    /// controller, tracker and live socket stop.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _clock.Stop();
        _controller.GoOffline();
        await _composition.DisposeAsync();
        _location.Dispose();
    }

    public void Dispose() => _ = DisposeAsync().AsTask();

    private static T Detach<T>(T el) where T : FrameworkElement
    {
        switch (el.Parent)
        {
            case Panel p: p.Children.Remove(el); break;
            case ContentControl c when c.Content == el: c.Content = null; break;
            case Decorator d when d.Child == el: d.Child = null; break;
        }
        return el;
    }

    private static StackPanel Column(params UIElement[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static WrapPanel Row(params UIElement[] children)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    private static TextBlock Text(string? text, string style = "Garvora.Text.Body")
    {
        var block = new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center };
        block.SetResourceReference(StyleProperty, style);
        return block;
    }

    private static Button Button(string label, Action click, bool enabled = true, bool primary = false)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 4, 8, 4), Padding = new Thickness(12, 4, 12, 4),
            IsEnabled = enabled };
        if (primary) button.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        button.Click += (_, _) => click();
        return button;
    }
}
