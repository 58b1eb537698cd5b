using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Mail.UI.Core;
using Garvora.Mail.UI.Strings;
using Garvora.UI.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Garvora.Mail.UI.Screens;

/// <remarks>
/// Every call to <c>ShowAsync</c> starts a new generation; a load that completes
/// after a newer one has started is dropped.
/// </remarks>
public sealed class MailBodyView : Grid
{
    /// <summary>
    /// The task is cached for the whole process, including a null result. Once the runtime is found
    /// missing, no later view retries.
    /// </summary>
    private static Task<CoreWebView2Environment?>? _environment;
    /// <summary>
    /// This stays empty until Configure runs. Environment creation then uses a temp folder, and
    /// ClearProfile does nothing.
    /// </summary>
    private static string _profileRoot = "";

    private readonly WebView2CompositionControl _web;
    private readonly BodyHost _webHost;
    private readonly DockPanel _fallback;
    private readonly TextBox _text;
    private string _document = "";
    private bool _imagesAllowed;
    private MailInlineSource? _inline;
    private bool _ready;
    private bool _failed;
    private int _generation;

    /// Any link clicked in the message. Policy lives in the caller.
    public event Action<MailLink>? LinkRequested;

    public MailBodyView()
    {
        _web = new WebView2CompositionControl { DefaultBackgroundColor = System.Drawing.Color.White };
        _webHost = new BodyHost { Background = Brushes.White }.TestId("mail-message-body");
        _webHost.Child = _web;

        // A rendering failure must never prevent the user from reading the message.
        _fallback = new DockPanel { Visibility = Visibility.Collapsed };
        Panel notice = new StackPanel { Margin = new Thickness(16, 10, 16, 6) };
        notice.Children.Add(MailUx.Muted(MailStrings.MsgNoViewer, wrap: true));
        var install = new Hyperlink(new Run(MailStrings.WinInstallWebView));
        install.Click += (_, _) => LinkRequested?.Invoke(MailLinks.Classify(WebViewInstallUrl));
        notice.Children.Add(new TextBlock(install) { Margin = new Thickness(0, 4, 0, 0) });
        DockPanel.SetDock(notice, Dock.Top);
        _fallback.Children.Add(notice);
        _text = new TextBox
        {
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            BorderThickness = new Thickness(0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(16, 12, 16, 12),
            Background = Brushes.Transparent,
        }.TestId("mail-message-text").A11yName(MailStrings.MsgNoViewer);
        _fallback.Children.Add(_text);

        Children.Add(_webHost);
        Children.Add(_fallback);
        // Bumping the generation makes any ShowAsync still in flight drop its result when the view
        // unloads.
        Unloaded += (_, _) => _generation++;
    }

    private const string WebViewInstallUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    /// Sets the viewer profile folder under the given data directory.
    public static void Configure(string dataDirectory)
        => _profileRoot = Path.Combine(dataDirectory, MailViewerConfig.Locked.ProfileSubfolder);

    /// Whether the WebView2 Runtime is installed. Status only; performs no download.
    public static bool RuntimeAvailable()
    {
        try
        {
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// Deletes the viewer profile folder with its cache, cookies and local storage.
    public static void ClearProfile()
    {
        if (_profileRoot.Length == 0) return;
        try
        {
            if (Directory.Exists(_profileRoot)) Directory.Delete(_profileRoot, recursive: true);
        }
        catch (IOException)
        {
            // A locked file does not justify failing sign-out.
        }
        catch (UnauthorizedAccessException)
        {
            // A protected profile does not justify failing sign-out.
        }
    }

    /// Loads one message. If a newer call starts while this one waits for the
    /// viewer, this one does nothing further.
    public async Task ShowAsync(MailMessage message, MailInlineImages inlineImages, bool imagesAllowed, MailInlineSource? inline)
    {
        int gen = ++_generation;
        _imagesAllowed = imagesAllowed;
        _inline = inline;
        // The document is set before awaiting the viewer. Any request that arrives meanwhile is
        // served the newest message.
        _document = WithPrivacyHead(MailBodyDocument.Build(message, inlineImages, imagesAllowed));
        AutomationProperties.SetName(_webHost,
            string.IsNullOrWhiteSpace(message.Meta.Subject) ? MailStrings.ComposeBodyHint : message.Meta.Subject);
        _text.Text = MailQuote.BodyText(message.Text, message.Html);
        // A call that has been superseded shows nothing at all. Only the current generation may
        // switch to the fallback.
        if (!await EnsureReadyAsync().ConfigureAwait(true) || gen != _generation)
        {
            if (gen == _generation) ShowFallback();
            return;
        }

        // Navigate to the fixed document address; the resource handler serves
        // the body and its inline images.
        ShowWeb();
        // Every message uses the same address. The resource handler answers with whatever
        // _document holds when the request arrives.
        _web.CoreWebView2.Navigate("https://mail-body.invalid/");
    }

    public void Clear()
    {
        ++_generation;
        _document = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body></body></html>";
        _text.Text = "";
        // If the viewer is not ready, nothing navigates and the next ShowAsync replaces this
        // document.
        if (_ready) _web.CoreWebView2.Navigate("https://mail-body.invalid/");
    }

    /// Applies the zoom to the WebView2 composition control.
    public double Zoom
    {
        // This reads 1 before the viewer is ready. A value set before then is not kept. Values are
        // clamped, so 4 becomes 3 and 0.2 becomes 0.5.
        get => _ready ? _web.ZoomFactor : 1;
        set
        {
            if (_ready) _web.ZoomFactor = Math.Clamp(value, 0.5, 3);
        }
    }

    private void ShowWeb()
    {
        _webHost.Visibility = Visibility.Visible;
        _fallback.Visibility = Visibility.Collapsed;
    }

    private void ShowFallback()
    {
        _webHost.Visibility = Visibility.Collapsed;
        _fallback.Visibility = Visibility.Visible;
    }

    // The locked viewer disables the browser's DNS prefetch at environment
    // creation. A head-level hint covers the message document too,
    // without altering the sanitized body.
    private static string WithPrivacyHead(string doc)
    {
        const string head = "<head>";
        // The meta tag goes only after the first literal <head>. Documents without one are
        // returned unchanged.
        int at = doc.IndexOf(head, StringComparison.OrdinalIgnoreCase);
        return at < 0 ? doc : doc.Insert(at + head.Length,
            "<meta http-equiv=\"x-dns-prefetch-control\" content=\"off\">");
    }

    private async Task<bool> EnsureReadyAsync()
    {
        if (_ready) return true;
        // Once this view has failed, it never retries. ProcessFailed sets the same latch.
        if (_failed) return false;   // Latched for this view.
        try
        {
            var env = await SharedEnvironmentAsync().ConfigureAwait(true);
            if (env is null) { _failed = true; return false; }
            await _web.EnsureCoreWebView2Async(env).ConfigureAwait(true);
            // Another call may have finished initializing while this one waited.
            if (_ready) return true;
            // Lock runs before _ready is set. ShowAsync therefore never navigates in an unlocked
            // viewer.
            Lock(_web.CoreWebView2);
            _ready = true;
            return true;
        }
        catch (Exception)
        {
            _failed = true;
            return false;
        }
    }

    /// One environment with a fixed profile folder serves every view in the process.
    private static Task<CoreWebView2Environment?> SharedEnvironmentAsync()
        => _environment ??= CreateEnvironmentAsync();

    internal static async Task<CoreWebView2Environment?> CreateEnvironmentAsync()
    {
        // A null result here becomes the cached value of the shared environment task.
        if (!RuntimeAvailable()) return null;
        string root = _profileRoot.Length > 0
            ? _profileRoot : Path.Combine(Path.GetTempPath(), "Garvora", "mail-viewer");
        Directory.CreateDirectory(root);
        var options = new CoreWebView2EnvironmentOptions
        {
            // Speculative DNS probes cannot be switched off per request; the
            // environment-wide switches turn off the browser's own background requests.
            AdditionalBrowserArguments = "--dns-prefetch-disable --disable-background-networking "
                + "--disable-domain-reliability --disable-component-update --no-pings",
            AllowSingleSignOnUsingOSPrimaryAccount = false,
            IsCustomCrashReportingEnabled = true,
        };
        return await CoreWebView2Environment.CreateAsync(userDataFolder: root, options: options)
            .ConfigureAwait(true);
    }

    private void Lock(CoreWebView2 core)
    {
        var policy = MailViewerConfig.Locked;
        var settings = core.Settings;
        settings.IsScriptEnabled = policy.IsScriptEnabled;
        settings.IsWebMessageEnabled = policy.IsWebMessageEnabled;
        settings.AreHostObjectsAllowed = policy.AreHostObjectsAllowed;
        settings.AreDevToolsEnabled = policy.AreDevToolsEnabled;
        settings.AreDefaultScriptDialogsEnabled = policy.AreDefaultScriptDialogsEnabled;
        settings.IsStatusBarEnabled = policy.IsStatusBarEnabled;
        settings.IsGeneralAutofillEnabled = policy.IsGeneralAutofillEnabled;
        settings.IsPasswordAutosaveEnabled = policy.IsPasswordAutosaveEnabled;
        settings.AreBrowserAcceleratorKeysEnabled = policy.AreBrowserAcceleratorKeysEnabled;
        settings.IsSwipeNavigationEnabled = policy.IsSwipeNavigationEnabled;
        settings.IsZoomControlEnabled = policy.IsZoomControlEnabled;

        // The built-in error page runs its own script; message content must
        // never be shown inside it.
        settings.IsBuiltInErrorPageEnabled = false;

        // The browser menu must stay enabled for copy-only mode. ContextMenuRequested trims it to
        // the copy item, and disabling it would remove copy as well.
        settings.AreDefaultContextMenusEnabled = policy.AreDefaultContextMenusEnabled || policy.CopyOnlyContextMenu;

        // Message content is always rendered in the light color scheme.
        core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Light;
        // With "*" and All, every request from the page passes through OnResource first.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResource;
        core.NavigationStarting += (_, e) =>
        {
            var decision = MailViewerPolicy.Navigation(e.Uri, e.IsUserInitiated);
            if (decision.Action == MailNavigationAction.Allow) return;    // The single document only
            e.Cancel = true;
            var link = decision.Link;
            if (link is not null)
            {
                // Outside the navigation/event callback: the caller owns user intent.
                Dispatcher.BeginInvoke(() => LinkRequested?.Invoke(link));
            }
        };
        // Subframes never load. Only the top-level document is allowed.
        core.FrameNavigationStarting += (_, e) => e.Cancel = true;
        core.NewWindowRequested += (_, e) =>
        {
            // Setting Handled without supplying a new window suppresses the popup. The link is
            // still reported to the caller.
            e.Handled = true;
            var decision = MailViewerPolicy.Navigation(e.Uri, e.IsUserInitiated);
            var link = decision.Link;
            if (link is not null)
            {
                Dispatcher.BeginInvoke(() => LinkRequested?.Invoke(link));
            }
        };
        core.DownloadStarting += (_, e) => { e.Cancel = true; e.Handled = true; };
        core.PermissionRequested += (_, e) =>
        {
            e.State = CoreWebView2PermissionState.Deny;
            e.Handled = true;
        };

        // Context menu: copy only, and no other browser-provided command
        // (open-link, view source, inspect).
        core.ContextMenuRequested += (_, e) =>
        {
            var copy = e.MenuItems.Where(i => i.Name == "copy").ToList();
            e.MenuItems.Clear();
            foreach (var item in copy) e.MenuItems.Add(item);
            // With no copy item, the menu is suppressed rather than shown empty.
            if (copy.Count == 0) e.Handled = true;
        };
        core.ProcessFailed += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            // After a crash, this view shows the fallback for every later message. The shared
            // environment stays cached.
            _ready = false;
            _failed = true;
            ShowFallback();
        });
    }

    private void OnResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var env = _web.CoreWebView2.Environment;
        var decision = MailViewerPolicy.Resource(e.Request.Uri, e.Request.Method,
            e.ResourceContext.ToString(), _imagesAllowed);
        switch (decision.Action)
        {
            case MailResourceAction.Document:
                e.Response = env.CreateWebResourceResponse(
                    new MemoryStream(System.Text.Encoding.UTF8.GetBytes(_document)), 200, "OK",
                    MailViewerPolicy.DocumentHeaders(_imagesAllowed));
                break;
            case MailResourceAction.Inline:
                ServeInline(e, env, decision.InlineIndex);
                break;
            case MailResourceAction.Allow:
                // Left to WebView2 unchanged.
                break;
            // Anything the policy does not serve gets an empty 204 marked no-store, so it loads
            // nothing and is not cached.
            default:
                e.Response = env.CreateWebResourceResponse(null, 204, "No Content",
                    "Cache-Control: no-store");
                break;
        }
    }

    private void ServeInline(CoreWebView2WebResourceRequestedEventArgs e, CoreWebView2Environment env, int index)
    {
        var source = _inline;
        if (source is null)
        {
            e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
            return;
        }
        // The deferral keeps the request open until the async read finishes. It is completed in
        // finally, so it always completes, even on failure.
        var deferral = e.GetDeferral();
        // The task is not awaited. Its exceptions are caught inside and turned into a 404.
        _ = Go();
        return;

        async Task Go()
        {
            try
            {
                var part = await source(index).ConfigureAwait(true);
                if (part is not null && File.Exists(part.Value.File))
                {
                    var bytes = await File.ReadAllBytesAsync(part.Value.File).ConfigureAwait(true);
                    // Non-image types are served as octet-stream with nosniff, so a part cannot be
                    // rendered as another content type.
                    string type = part.Value.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                        ? part.Value.ContentType : "application/octet-stream";
                    e.Response = env.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK",
                        "Content-Type: " + type + "\r\nX-Content-Type-Options: nosniff");
                }
                else
                {
                    e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
                }
            }
            catch (Exception)
            {
                e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "");
            }
            finally
            {
                deferral.Complete();
            }
        }
    }

    /// Body surface: reported to automation as a <c>Document</c> with the class
    /// name <c>MailBody</c>.
    private sealed class BodyHost : Border
    {
        private sealed class Peer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() =>
                AutomationControlType.Document;
            protected override string GetClassNameCore() => "MailBody";
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    }
}
