using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Garvora.UI.Strings;
using Garvora.UI.Input;
namespace Garvora.UI.Controls;

public static partial class TouchKeyboard
{
    /// <summary>The keyboard glyph shown on the touch-keyboard button.</summary>
    public const string Glyph = "\uE765";

    [DllImport("user32.dll", EntryPoint = "GetDesktopWindow")]
    private static extern nint GetDesktopWindow();

    /// <summary>Sets the element's <c>InputScope</c> from the entry's kind (digits, email, …).</summary>
    public static void SetScope(FrameworkElement field, TextEntryKind kind)
    {
        // When the mapped name is not an InputScopeNameValue member (the parse is case-sensitive),
        // the field keeps whatever InputScope it already had.
        if (Enum.TryParse<InputScopeNameValue>(TouchKeyboardRules.ScopeName(kind), out var name))
        {
            field.InputScope = new InputScope { Names = { new InputScopeName(name) } };
        }
    }

    /// <summary>
    /// Optional fallback keyboard, used when no system touch keyboard is installed or
    /// <see cref="SystemBlocked"/> reports true. The host provides one.
    /// </summary>
    public static ITouchKeyboardFallback? Fallback { get; set; }

    /// <summary>
    /// Host-wide circumstances in which the system touch keyboard must not be shown.
    /// The fallback is used instead.
    /// </summary>
    public static Func<bool>? SystemBlocked { get; set; }

    /// <summary>True when TabTip or the On-Screen Keyboard is installed.</summary>
    public static bool IsSystemInstalled => File.Exists(Tip.ExePath) || Osk.Installed;

    /// <summary>
    /// Without a Fallback this is false, so Show still tries the system keyboard even when
    /// SystemBlocked reports true.
    /// </summary>
    private static bool UseFallback => Fallback is not null && (SystemBlocked?.Invoke() == true || !IsSystemInstalled);

    /// <summary>
    /// With no target, the keyboard's current focus is passed on; false when there is no fallback
    /// or it declines to show.
    /// </summary>
    private static bool ShowFallback(IInputElement? target) => Fallback?.Show(target ?? Keyboard.FocusedElement) == true;
    private const int S_OK = 0;

    /// <summary>
    /// Reports the height of an overlay the host raises over the window, so the insets
    /// tracked for that window keep content above it too.
    /// </summary>
    public static void ReportOverlay(Window window, double heightDip)
    {
        // For returns null while the window has no handle yet, and the report is then dropped.
        var watcher = Occlusion.For(window);
        if (watcher is not null)
        {
            watcher.SetOverlay(heightDip);
        }
    }

    public static bool IsVisible
    {
        get
        {
            if (Fallback?.IsVisible == true)
            {
                return true;
            }

            // Null when the input pane can't be created; a hidden keyboard gives Rect.Empty, whose
            // negative-infinity size fails the pattern.
            var location = Pane.Location();
            return location is { Width: > 0, Height: > 0 };
        }
    }

    /// <summary>
    /// Shows the touch keyboard. When the system touch keyboard is installed and not
    /// blocked, this drives the system keyboard (TabTip, then the On-Screen Keyboard);
    /// otherwise the host-provided <see cref="Fallback"/> keyboard is shown.
    /// </summary>
    public static bool Show(IInputElement? target = null)
    {
        // Focus moves even when the keyboard is already up, so a visible keyboard types into the
        // requested field.
        if (target is not null && !target.IsKeyboardFocusWithin)
        {
            Keyboard.Focus(target);
        }

        if (IsVisible)
        {
            return true;
        }

        if (UseFallback)
        {
            return ShowFallback(target);
        }

        // Tip.Show returns true once TabTip.exe is started, so the On-Screen Keyboard and fallback
        // run here only when TabTip can neither toggle nor start; otherwise its retry timer
        // reaches them later.
        return Tip.Show() || Osk.Start() || ShowFallback(target);
    }

    /// <summary>
    /// Hides the fallback keyboard if it is up, toggles the system keyboard off when it
    /// is visible, and shows the keyboard otherwise.
    /// </summary>
    public static bool Toggle(IInputElement? target = null)
    {
        // The fallback is closed on its own, so this press doesn't also open the system keyboard.
        if (Fallback is { } fallback && fallback.IsVisible)
        {
            fallback.Hide();
            return true;
        }

        // && binds first: a visible keyboard is toggled off; if that toggle fails, Show returns
        // true at once because IsVisible still holds.
        return IsVisible && Tip.TryToggle() || Show(target);
    }

    /// <summary>
    /// Wires a toolbar button to <see cref="Toggle"/> for the given scope: remembers the
    /// last focused text input and collapses the button when the scope has no text
    /// input. Returns a delegate that refreshes the button's visibility, so the host
    /// can call it for immediate feedback.
    /// </summary>
    public static Action AttachButton(ButtonBase button, FrameworkElement scope)
    {
        // A focusable button would take focus from the field the keyboard is meant to type into.
        button.Focusable = false;
        button.IsTabStop = false;
        AutomationProperties.SetName(button, UiStrings.TouchKeyboard);
        button.ToolTip = UiStrings.TouchKeyboard;

        // Per button: the last text input focused inside the scope.
        IInputElement? last = null;

        void Refresh() => button.Visibility = FindInput(scope) is null ? Visibility.Collapsed : Visibility.Visible;

        // Only text inputs are remembered, but visibility is refreshed on every focus change.
        scope.PreviewGotKeyboardFocus += (_, e) =>
        {
            if (IsTextInput(e.NewFocus))
            {
                last = e.NewFocus;
            }

            Refresh();
        };
        // Before Loaded the tree may not be built, so the first Refresh can miss inputs that exist
        // afterwards.
        scope.Loaded += (_, _) => Refresh();

        button.Click += (_, _) =>
        {
            var focused = Keyboard.FocusedElement;
            // Order: the focused text input in scope, then the remembered one while still in scope
            // and visible, then the first one found. last only ever holds a TextBox or
            // PasswordBox, so the UIElement cast holds.
            var target = focused is not null && IsTextInput(focused) && IsWithin(scope, focused)
                ? focused
                : last is DependencyObject dependency && IsWithin(scope, last) && ((UIElement)dependency).IsVisible
                    ? last
                    : FindInput(scope);
            Toggle(target);
        };

        // Sets the initial visibility before the scope loads.
        Refresh();
        return Refresh;
    }

    /// <summary>
    /// Builds a standalone touch-keyboard button bound to <paramref name="scope"/>: the
    /// keyboard glyph as content, the given automation id and optional style, and
    /// <see cref="AttachButton"/> behaviour.
    /// </summary>
    public static Button CreateButton(FrameworkElement scope, string testId, Style? style = null)
    {
        var button = new Button { Content = new GarvoraIcon { Glyph = Glyph } };
        if (style is not null)
        {
            button.Style = style;
        }

        AutomationProperties.SetAutomationId(button, testId);
        AttachButton(button, scope);
        return button;
    }

    /// <summary>A text entry surface: an enabled, writable <see cref="TextBox"/> or an enabled <see cref="PasswordBox"/>.</summary>
    private static bool IsTextInput(object? element)
    {
        // A read-only TextBox is excluded because typing can't change it; PasswordBox has no
        // read-only state.
        return element switch
        {
            TextBox { IsReadOnly: false, IsEnabled: true } or PasswordBox { IsEnabled: true } => true,
            _ => false,
        };
    }

    private static bool IsWithin(DependencyObject scope, IInputElement element)
    {
        // The scope itself counts; an element that isn't a Visual counts only when it is the
        // scope.
        return element is DependencyObject candidate && (ReferenceEquals(scope, candidate) || candidate is Visual visual && visual.IsDescendantOf(scope));
    }

    public static IInputElement? FindInput(DependencyObject root)
    {
        // IsVisible stays false until an element is shown, so the search continues for a Window or
        // an element not yet connected to a PresentationSource.
        if (root is UIElement { IsVisible: false } element && element is not Window && PresentationSource.FromDependencyObject(root) is not null)
        {
            return null;
        }

        // The visual tree is walked first; the logical tree only when there are no visual
        // children, such as before templates are applied.
        var visualCount = root is Visual ? VisualTreeHelper.GetChildrenCount(root) : 0;
        for (var i = 0; i < visualCount; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            // Hidden and Collapsed children are skipped along with their subtrees.
            if (child is UIElement { Visibility: not Visibility.Visible })
            {
                continue;
            }

            if (IsTextInput(child))
            {
                // Depth-first, so the first text input in tree order wins.
                return child as IInputElement;
            }

            var found = FindInput(child);
            if (found is not null)
            {
                return found;
            }
        }

        // Visual children were searched, so the logical tree isn't walked a second time.
        if (visualCount > 0)
        {
            return null;
        }

        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (child is UIElement { Visibility: not Visibility.Visible })
            {
                continue;
            }

            if (IsTextInput(child))
            {
                return child as IInputElement;
            }

            var found = FindInput(child);
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps a screen's content above the system touch keyboard by calling
    /// <paramref name="apply"/> with the keyboard's (or a reported overlay's) height,
    /// 0 when hidden, and brings the focused field into view.
    /// </summary>
    public static void TrackInset(FrameworkElement element, Action<double> apply)
    {
        // Reassigned on each Loaded, since the element may be loaded into a different window.
        Occlusion? watcher = null;
        void Apply()
        {
            // 0 when the window had no handle at load time.
            var height = watcher?.InsetFor() ?? 0;
            apply(height);
            if (height <= 0 || !element.IsKeyboardFocusWithin)
            {
                return;
            }

            // Loaded priority lets the layout change caused by apply settle before BringIntoView
            // measures.
            element.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                if (Keyboard.FocusedElement is FrameworkElement focused && focused.IsDescendantOf(element))
                {
                    focused.BringIntoView();
                }
            }));
        }
        element.Loaded += (_, _) =>
        {
            // Loaded can fire more than once, so the previous registration is removed before
            // adding a new one.
            watcher?.Remove(Apply);
            var window = Window.GetWindow(element);
            watcher = window is null ? null : Occlusion.For(window);
            watcher?.Add(Apply);
            Apply();
        };
        element.Unloaded += (_, _) =>
        {
            watcher?.Remove(Apply);
            watcher = null;
            // Content drops back to no inset once the element leaves the tree.
            apply(0);
        };
    }

    /// <summary>
    /// A per-window watcher of the system touch keyboard's occlusion. The window is
    /// registered with the input pane through <c>AdviseWithHWND</c>, which reports the
    /// keyboard's screen rect on Showing and an empty rect on Hiding.
    /// </summary>
    private sealed class Occlusion
    {
        /// <summary>
        /// One watcher per HWND; the entry is removed when the window closes.
        /// </summary>
        private static readonly Dictionary<nint, Occlusion> ByWindow = new();

        private readonly Window _window;
        private readonly InputPaneHandler _handler;
        private readonly List<Action> _listeners = new();
        private int _cookie;
        private bool _advised;
        private Rect _screen = Rect.Empty;   // empty: the system inset is unknown
        private double _overlay;

        private Occlusion(Window window)
        {
            _window = window;
            _handler = new InputPaneHandler(Changed);
        }

        public static Occlusion? For(Window window)
        {
            // Zero until the window's source is created, normally when it is first shown.
            var hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return null;
            }

            if (ByWindow.TryGetValue(hwnd, out var watcher))
            {
                return watcher;
            }

            watcher = new Occlusion(window);
            // Kept even when Advise fails, so reported overlays still produce an inset; _advised
            // gates Unadvise.
            watcher._advised = watcher.Advise(hwnd);
            ByWindow[hwnd] = watcher;
            window.Closed += (_, _) => { ByWindow.Remove(hwnd); watcher.Unadvise(); };
            return watcher;
        }

        public void Add(Action listener) => _listeners.Add(listener);

        public void Remove(Action listener) => _listeners.Remove(listener);

        /// <summary>
        /// An overlay the host raises over the window; its height counts as an inset.
        /// </summary>
        public void SetOverlay(double heightDip)
        {
            // Negative heights become 0, and changes under half a DIP are ignored: 300 then 300.2
            // notifies nobody.
            var height = Math.Max(0, heightDip);
            if (Math.Abs(height - _overlay) < 0.5)
            {
                return;
            }

            _overlay = height;
            Notify();
        }

        /// <summary>Keyboard inset or raised overlay, whichever is greater.</summary>
        public double InsetFor() => Math.Max(SystemInset(), _overlay);

        private double SystemInset()
        {
            // PointFromScreen needs content connected to a PresentationSource; without one the
            // inset is 0.
            if (_screen.IsEmpty || _window.Content is not FrameworkElement content || PresentationSource.FromVisual(content) is null)
            {
                return 0;
            }

            try
            {
                // Converts the keyboard's screen pixels into the content's DIPs, including DPI
                // scaling.
                var top = content.PointFromScreen(_screen.TopLeft);
                var bottom = content.PointFromScreen(_screen.BottomRight);
                return TouchKeyboardRules.BottomInset(content.ActualWidth, content.ActualHeight, top.X, top.Y, bottom.X, bottom.Y);
            }
            catch (InvalidOperationException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Registers the window with the input pane and reads the keyboard's current
        /// location. False when the input pane is unavailable or refuses the window.
        /// </summary>
        private bool Advise(nint hwnd)
        {
            try
            {
                var pane = Pane.Instance;
                if (pane is null)
                {
                    return false;
                }

                // PreserveSig returns the HRESULT; a negative value is failure.
                if (pane.AdviseWithHWND(hwnd, _handler, out _cookie) < 0)
                {
                    return false;
                }

                var location = Pane.Location();
                if (location is { Width: > 0, Height: > 0 })
                {
                    _screen = location.Value;   // current before first layout, not just on change
                }

                return true;
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException)
            {
                return false;
            }
        }

        private void Unadvise()
        {
            if (!_advised)
            {
                return;
            }

            try
            {
                // The cookie is the one AdviseWithHWND returned.
                Pane.Instance?.Unadvise(_cookie);
            }
            catch (COMException)
            {
            }
        }

        private void Changed(Rect screen)
        {
            _screen = screen;   // empty (hidden) yields a 0 inset
            Notify();
        }

        private void Notify()
        {
            // Listeners always run on the window's dispatcher thread, whatever thread raised the
            // change.
            _window.Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                // Snapshot, so a listener may add or remove listeners while this loop runs.
                foreach (var listener in _listeners.ToArray())
                {
                    listener();
                }
            }));
        }
    }

    private static class Pane
    {
        private static IFrameworkInputPane? _instance;
        /// <summary>
        /// Caches a failed creation so it isn't retried on every call.
        /// </summary>
        private static bool _failed;

        public static IFrameworkInputPane? Instance
        {
            get
            {
                if (_instance is not null || _failed)
                {
                    return _instance;
                }

                try
                {
                    _instance = (IFrameworkInputPane)new FrameworkInputPane();
                }
                catch (Exception ex) when (ex is COMException or InvalidCastException)
                {
                    _failed = true;
                }

                return _instance;
            }
        }

        public static Rect? Location()
        {
            try
            {
                var pane = Instance;
                // A negative HRESULT gives null; success with a hidden keyboard gives Rect.Empty.
                return pane is null || pane.Location(out var location) < 0 ? null : location.ToRect();
            }
            catch (COMException)
            {
                return null;
            }
        }
    }

    /// <summary>
    /// The system touch keyboard (TabTip), toggled through its invocation interface
    /// and started from TabTip.exe when that interface isn't available yet.
    /// </summary>
    private static class Tip
    {
        public static string ExePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "microsoft shared", "ink", "TabTip.exe");

        /// <summary>
        /// Toggles the system touch keyboard. False when the invocation interface is not
        /// available.
        /// </summary>
        public static bool TryToggle()
        {
            try
            {
                ((ITipInvocation)new UIHostNoLaunch()).Toggle(GetDesktopWindow());
                return true;
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException)
            {
                return false;
            }
        }

        /// <summary>
        /// Toggles the keyboard directly if possible; otherwise starts TabTip.exe and
        /// retries the toggle while it starts.
        /// </summary>
        public static bool Show()
        {
            if (TryToggle())
            {
                return true;
            }

            if (!File.Exists(ExePath))
            {
                return false;
            }

            // Fire and forget: start it, then retry the toggle while it spawns; only
            // after the retries elapse do the On-Screen Keyboard or the fallback take over.
            try
            {
                // Process.Start may return null; Dispose only releases the handle and doesn't wait
                // for the process.
                Process.Start(new ProcessStartInfo(ExePath) { UseShellExecute = true })?.Dispose();
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                return false;
            }

            var tries = 0;
            // 13 tries at 150 ms give about 1.95 s for TabTip to come up before the On-Screen
            // Keyboard or the fallback is tried.
            var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
            timer.Tick += (_, _) =>
            {
                tries++;
                // Stops once the keyboard appears on its own or a toggle succeeds.
                if (IsVisible || TryToggle())
                {
                    timer.Stop();
                    return;
                }

                if (tries >= 13)
                {
                    timer.Stop();
                    if (!Osk.Start())
                    {
                        ShowFallback(null);
                    }
                }
            };
            timer.Start();
            // True means TabTip was started, not that a keyboard is showing.
            return true;
        }
    }

    private static class Osk
    {
        private static string ExePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "osk.exe");

        public static bool Installed => File.Exists(ExePath);

        /// <summary>
        /// Starts Windows's On-Screen Keyboard when it exists on disk. True once the
        /// process is started, not once it shows.
        /// </summary>
        public static bool Start()
        {
            var path = ExePath;
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
                return true;
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
            {
                return false;
            }
        }
    }

#pragma warning disable CA1416 // Validate platform compatibility: the runtime is Windows-only

    /// <summary><c>IFrameworkInputPane</c>: registers windows for input pane notifications and reports its location.</summary>
    [ComImport, Guid("5752238B-24F0-495A-82F1-2FD593056796"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFrameworkInputPane
    {
        /// <summary>
        /// The vtable follows declaration order, so these methods must not be reordered or removed.
        /// </summary>
        [PreserveSig] int Advise([MarshalAs(UnmanagedType.IUnknown)] object window, IFrameworkInputPaneHandler? handler, out int cookie);
        [PreserveSig] int AdviseWithHWND(nint hwnd, IFrameworkInputPaneHandler? handler, out int cookie);
        [PreserveSig] int Unadvise(int cookie);
        [PreserveSig] int Location(out NativeRect location);
    }

    /// <summary>
    /// <c>IFrameworkInputPaneHandler</c>: the Showing/Hiding notifications of the input pane.
    /// </summary>
    [ComImport, Guid("226C537B-1E76-4D9E-A760-33DB29922F18"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public interface IFrameworkInputPaneHandler
    {
        /// <summary>
        /// Declared order is the vtable order; each returns an HRESULT to the caller.
        /// </summary>
        [PreserveSig] int Showing(ref NativeRect location, [MarshalAs(UnmanagedType.Bool)] bool ensureFocusedElementInView);
        [PreserveSig] int Hiding([MarshalAs(UnmanagedType.Bool)] bool ensureFocusedElementInView);
    }

    [ComImport, Guid("37c994e7-432b-4834-a2f7-dce1f13b834b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ITipInvocation
    {
        /// <summary>
        /// Without PreserveSig a failing HRESULT becomes a COMException, which TryToggle catches.
        /// </summary>
        void Toggle(IntPtr hwnd);
    }

    /// <summary>A native screen rectangle in physical pixels.</summary>
    [StructLayout(LayoutKind.Sequential)]
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public struct NativeRect
    {
        /// <summary>
        /// Field order matches the native RECT layout.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Zero-size or inverted rects become Rect.Empty; (0, 600, 1280, 1000) gives Rect(0, 600,
        /// 1280, 400).
        /// </summary>
        public readonly Rect ToRect() => Right <= Left || Bottom <= Top ? Rect.Empty : new Rect(Left, Top, Right - Left, Bottom - Top);
    }

    /// <summary>
    /// Receives the input pane's Showing/Hiding callbacks and forwards the keyboard's
    /// screen rect (empty when hidden).
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    [EditorBrowsableAttribute(EditorBrowsableState.Never)]
    public sealed class InputPaneHandler : IFrameworkInputPaneHandler
    {
        private readonly Action<Rect> _changed;

        internal InputPaneHandler(Action<Rect> changed)
        {
            _changed = changed;
        }

        public int Showing(ref NativeRect location, bool ensureFocusedElementInView)
        {
            _changed(location.ToRect());
            // S_OK tells the input pane the notification was handled.
            return S_OK;
        }

        public int Hiding(bool ensureFocusedElementInView)
        {
            _changed(Rect.Empty);
            return S_OK;
        }
    }

#pragma warning restore CA1416

    /// <summary>A host-provided keyboard shown when the system touch keyboard can't be used.</summary>
    public interface ITouchKeyboardFallback
    {
        /// <summary>
        /// False tells callers nothing was shown, so Show reports failure.
        /// </summary>
        bool Show(IInputElement target);
        void Hide();
        bool IsVisible { get; }
    }
}
