/*
 * Registers the price-check and barcode-collect operations and provides their shared screen base.
 * The base swaps one content host among a create or attach sub-view, an optional overlay and a
 * main view that is built once, choosing by controller state on every Render. Controller and
 * network change events re-render through LookupUi.Ui with this control. The hub scan claim is
 * taken on Loaded and disposed on Unloaded, and claimed scans reach OnScan the same way. Derived
 * screens supply the main view, its refresh, scan handling and an optional overlay, and use the
 * helpers for the camera toggle, the pending-codes chip and notice text.
 */
namespace Garvora.Tsd.UI.Lookup;

using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Garvora.Scan;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

[TsdUiModule(0)]
public static class LookupScreens
{
    /// <summary>
    /// Both operation kinds are registered with the same "TSD-11" string, and each factory builds a
    /// new screen for the context it is given.
    /// </summary>
    public static void Register(OperationRegistry registry)
    {
        registry.Register(TsdOperationKind.PriceCheck, "TSD-11", ctx => new PriceCheckScreen(ctx));
        registry.Register(TsdOperationKind.BarcodeCollect, "TSD-11", ctx => new CollectScreen(ctx));
    }
}

/// <summary>
/// Общий экран поиска: основной вид, подменю создания и привязки товара, оверлей и камера.
/// </summary>
public abstract class LookupScreenBase : UserControl
{
    /// <summary>
    /// Non-null only between Loaded and Unloaded; the ??= on load keeps a repeated Loaded from
    /// claiming the hub a second time.
    /// </summary>
    private IDisposable? _claim;
    private readonly ContentControl _host = new ContentControl { IsTabStop = false, Focusable = false };
    private UIElement? _main;
    /// <summary>
    /// Compared by reference, so the create or attach view is rebuilt only when the controller
    /// hands out a different sub object, and repeated renders keep the view the user is working in.
    /// </summary>
    private LookupSub? _shownSub;
    /// <summary>
    /// Derived screens place this border through CameraHolder; CameraToggle switches its child
    /// between an inline camera and nothing.
    /// </summary>
    private readonly Border _camera = new Border();
    private UIElement? _overlay;

    private protected LookupScreenBase(TsdOperationContext ctx, LookupControllerBase controller)
    {
        Ctx = ctx;
        Controller = controller;

        IsTabStop = false;
        Content = _host;

        // Any controller change re-runs Render, so Render has to handle every combination of sub,
        // overlay and main state whenever it is called.
        controller.Changed += () => LookupUi.Ui(this, Render);

        Loaded += (_, _) =>
        {
            _claim ??= ctx.Hub.Claim(e => LookupUi.Ui(this, () => OnScan(e)));
            ctx.Runtime.Network.Changed += OnNetwork;
            Render();
        };
        Unloaded += (_, _) =>
        {
            _claim?.Dispose();
            _claim = null;
            // Loaded can fire again when the control is re-attached, which re-adds the handler
            // removed here and claims the hub anew.
            ctx.Runtime.Network.Changed -= OnNetwork;
        };
    }

    private protected TsdOperationContext Ctx { get; }
    private protected LookupControllerBase Controller { get; }
    private protected LookupEnv Env => Controller.Env;

    /// <summary>Обработка скана, пока экран открыт.</summary>
    private protected abstract void OnScan(ScanEvent e);

    /// <summary>Основной вид. Строится один раз.</summary>
    private protected abstract UIElement BuildMain();

    /// <summary>Содержимое основного вида — поля брать из контроллера на каждом вызове.</summary>
    private protected abstract void RenderMain();

    /// <summary>
    /// With the default null, the main view is shown whenever no sub is open.
    /// </summary>
    private protected virtual UIElement? Overlay() => null;

    private void OnNetwork() => LookupUi.Ui(this, Render);

    /// <summary>
    /// Priority is sub-view, then overlay, then main view: while Controller.Sub is set, Overlay()
    /// is not consulted at all, and _shownSub is reset once it clears, so the same sub object shown
    /// again later is rebuilt.
    /// </summary>
    private protected void Render()
    {
        switch (Controller.Sub)
        {
            case { } sub:
                if (!ReferenceEquals(sub, _shownSub))
                {
                    _shownSub = sub;
                    // Clearing _overlay makes the overlay, even the same instance, go back onto
                    // the host after the sub closes.
                    _overlay = null;
                    // A Create sub passes its Code and Hint to CreateProductView; any other sub
                    // opens AttachView with only the Code. Both get CloseSub and a completion
                    // callback into the controller for that code.
                    _host.Content = sub is LookupSub.Create create
                        ? new CreateProductView(Ctx, Env, create.Code, create.Hint,
                            Controller.CloseSub, done => Controller.OnCreatedAsync(create.Code, done))
                        : new AttachView(Ctx, Env, sub.Code, Controller.CloseSub,
                            done => Controller.OnAttachedAsync(sub.Code, done));
                }
                return;

            default:
                _shownSub = null;
                if (Overlay() is { } overlay)
                {
                    // The same overlay instance is left in place; only a new instance replaces the
                    // host content.
                    if (!ReferenceEquals(overlay, _overlay))
                    {
                        _host.Content = _overlay = overlay;
                    }
                    return;
                }
                _overlay = null;
                // The main view is created on first need and reused, while RenderMain refreshes
                // its fields on every Render, including when the host already shows it.
                _main ??= BuildMain();
                if (!ReferenceEquals(_host.Content, _main))
                {
                    _host.Content = _main;
                }
                RenderMain();
                return;
        }
    }

    /// <summary>
    /// The first press creates an inline camera and the next press removes it.
    /// </summary>
    private protected Button CameraToggle() => TsdUx.IconButton("\uE722", TsdShellStrings.Camera,
        "tsd-camera-toggle", () => _camera.Child = _camera.Child is null ? LookupUi.InlineCamera(Ctx) : null);

    private protected Border CameraHolder => _camera;

    /// <summary>
    /// Returns null when nothing is pending, so callers can skip it; the label carries the count at
    /// the time it was built.
    /// </summary>
    private protected UIElement? PendingChip(Action<string> onPick)
    {
        var count = Controller.State.Pending.Count;
        if (count == 0)
        {
            return null;
        }
        var b = LookupUi.TextButton(LookupStrings.PendingTitle(count), "tsd-lookup-pending",
            async () => await ShowPendingAsync(onPick));
        b.Foreground = TsdUx.Argb(0xFFD97706);
        b.FontWeight = FontWeights.SemiBold;
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    private async Task ShowPendingAsync(Action<string> onPick)
    {
        var list = new StackPanel();
        // The title holds the pending count at opening and is not updated when entries are
        // discarded while the dialog is open.
        var dialog = new GarvoraDialog
        {
            Title = LookupStrings.PendingTitle(Controller.State.Pending.Count),
            Content = list,
            ShowSecondary = false,
            PrimaryText = LookupStrings.Close,
        };
        // Rebuilds the rows from the current pending list, and Discard calls it again so the open
        // dialog drops the row. The online state is read once per fill and passed to every Sort
        // out button; Sort out closes the dialog before handing the code to onPick.
        void Fill()
        {
            list.Children.Clear();
            var online = Env.Online();
            if (!online)
            {
                list.Children.Add(LookupUi.Colored(LookupStrings.NeedsNetwork, 0xFFD97706, bold: false));
            }
            foreach (var c in Controller.State.Pending)
            {
                var sort = LookupUi.TextButton(LookupStrings.SortOut, null, () => { dialog.RequestClose(false); onPick(c); }, online);
                var drop = LookupUi.TextButton(LookupStrings.Discard, null, () => { Controller.DiscardPending(c); Fill(); });
                list.Children.Add(TsdUx.Split(TsdUx.Text(c, "Garvora.Text.Body", null, false, true), TsdUx.Row(sort, drop)));
            }
        }
        Fill();
        await GarvoraDialogs.ShowAsync(this, dialog);
    }

    /// <summary>
    /// A null notice collapses the block; otherwise its text is set and coloured by the Error flag.
    /// </summary>
    private protected static void SetMessage(TextBlock t, LookupNotice? n)
    {
        t.Visibility = n is null ? Visibility.Collapsed : Visibility.Visible;
        if (n is null)
        {
            return;
        }
        t.Text = LookupUi.NoticeText(n);
        t.Foreground = TsdUx.Argb(n.Error ? 0xFFDC2626 : 0xFF16A34A);
        // Объявляет элемент только по получении фокуса, а контроллер говорит без фокуса: сообщение молчало бы.
        AutomationProperties.SetName(t, t.Text);
    }
}
