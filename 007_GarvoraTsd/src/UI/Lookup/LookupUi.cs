// Presentational helpers shared by the lookup screens: semantic colors (stated outside the theme),
// strings, and small factories. The screens own the domain; this file only paints.
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.Scan.Camera;
using Garvora.Scan.Windows.Camera;
using Garvora.Tsd.Lookup;
using Garvora.Tsd.Shell;
using Garvora.Tsd.UI.Common;
using Garvora.UI.Controls;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Lookup;

/// <summary>
/// Each member builds a fresh value or element per call and keeps no state. Screens call these
/// helpers to get their text and their controls.
/// </summary>
internal static class LookupUi
{
    // ---- semantic colors -------------------------------------------------------------------------------
    public const uint Success = 0xFF16A34A;
    public const uint Danger = 0xFFDC2626;
    public const uint Warning = 0xFFD97706;

    /// <summary>
    /// Runs a on d's UI thread. It runs inline when the caller is already on that thread; otherwise
    /// BeginInvoke queues it and returns at once. Background callers therefore must not expect a's
    /// effects to be visible when Ui returns.
    /// </summary>
    public static void Ui(this System.Windows.Threading.DispatcherObject d, Action a)
    {
        if (d.Dispatcher.CheckAccess())
        {
            a();
        }
        else
        {
            // Asynchronous: an exception thrown by a surfaces on the dispatcher thread, not in the
            // caller.
            d.Dispatcher.BeginInvoke(a);
        }
    }

    // ---- titles & formatting ---------------------------------------------------------------------------
    public static string OpTitle(TsdOperationKind k) => k switch
    {
        TsdOperationKind.PriceCheck => Strings.TsdShellStrings.OpPriceCheck,
        TsdOperationKind.BarcodeCollect => Strings.TsdShellStrings.OpBarcodeCollect,
        TsdOperationKind.Receipt => Strings.TsdShellStrings.OpReceipt,
        TsdOperationKind.Putaway => Strings.TsdShellStrings.OpPutaway,
        TsdOperationKind.TransferOut => Strings.TsdShellStrings.OpTransferOut,
        TsdOperationKind.TransferIn => Strings.TsdShellStrings.OpTransferIn,
        TsdOperationKind.Relocation => Strings.TsdShellStrings.OpRelocation,
        TsdOperationKind.Picking => Strings.TsdShellStrings.OpPicking,
        TsdOperationKind.Stocktake => Strings.TsdShellStrings.OpStocktake,
        TsdOperationKind.Writeoff => Strings.TsdShellStrings.OpWriteoff,
        TsdOperationKind.Return => Strings.TsdShellStrings.OpReturn,
        TsdOperationKind.Repricing => Strings.TsdShellStrings.OpRepricing,
        TsdOperationKind.LabelAudit => Strings.TsdShellStrings.OpLabelAudit,
        TsdOperationKind.MarkingAggregate => Strings.TsdShellStrings.OpMarkingAggregate,
        TsdOperationKind.MarkingDisaggregate => Strings.TsdShellStrings.OpMarkingDisaggregate,
        TsdOperationKind.MarkingIntroduce => Strings.TsdShellStrings.OpMarkingIntroduce,
        TsdOperationKind.Egais => Strings.TsdShellStrings.OpEgais,
        TsdOperationKind.PurchaseOrder => Strings.TsdShellStrings.OpPurchaseOrder,
        TsdOperationKind.Cutting => Strings.TsdShellStrings.OpCutting,
        _ => Strings.TsdShellStrings.OpVetis,
    };

    /// <summary>
    /// Matching is exact and case-sensitive: "kg" maps to the localized label, but "KG" or any
    /// unlisted code, an empty string included, comes back unchanged.
    /// </summary>
    public static string UnitLabel(string unit) => unit switch
    {
        "pcs" => Strings.LookupStrings.UnitPcs,
        "kg" => Strings.LookupStrings.UnitKg,
        "g" => Strings.LookupStrings.UnitG,
        "l" => Strings.LookupStrings.UnitL,
        "ml" => Strings.LookupStrings.UnitMl,
        _ => unit,
    };

    /// <summary>
    /// Appends the unit after a space only when unit is non-empty. For example, Qty(3, "") gives
    /// the bare QtyText(3), which is the form ProductCardView uses for reserved and available. unit
    /// must not be null, because Length is read.
    /// </summary>
    public static string Qty(double v, string unit) => CollectState.QtyText(v) + (unit.Length > 0 ? " " + unit : "");

    /// <summary>
    /// Whole values print as a long with no decimals, other values with exactly two decimals, both
    /// in the current culture and without group separators. For example, 12.0 gives "12" and 12.5
    /// gives "12.50".
    /// </summary>
    public static string Money(double v) => v % 1 == 0 ? ((long)v).ToString(CultureInfo.CurrentCulture) : v.ToString("F2", CultureInfo.CurrentCulture);

    /// <summary>Short local date and time — for stamps on offline cards and scan history.</summary>
    public static string DateTimeShort(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime.ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Kinds that carry a value pass n.Arg into the localized format. Any kind not listed falls
    /// through to SessionCreated(n.Arg).
    /// </summary>
    public static string NoticeText(LookupNotice n) => n.Kind switch
    {
        LookupNoticeKind.QueuedForLater => Strings.LookupStrings.QueuedForLater,
        LookupNoticeKind.LookupFailed => Strings.LookupStrings.LookupFailed(n.Arg),
        LookupNoticeKind.Created => Strings.LookupStrings.Created,
        LookupNoticeKind.CreatedNoMenu => Strings.LookupStrings.CreatedNoMenu,
        LookupNoticeKind.Attached => Strings.LookupStrings.Attached(n.Arg),
        LookupNoticeKind.UnknownCode => Strings.LookupStrings.UnknownTitle(n.Arg),
        LookupNoticeKind.SeveralProducts => Strings.TsdShellStrings.SeveralProducts(n.Arg),
        LookupNoticeKind.NotProductCode => Strings.TsdShellStrings.NotProductCode,
        LookupNoticeKind.BadScan => Strings.TsdShellStrings.BadScan,
        _ => Strings.LookupStrings.SessionCreated(n.Arg),
    };

    /// <summary>
    /// Unlisted error kinds, like the explicit ones that need detail, receive e.Arg; the fallback
    /// is SaveFailed(e.Arg).
    /// </summary>
    public static string CatalogErrorText(CatalogError e) => e.Kind switch
    {
        CatalogErrorKind.BarcodeTaken => Strings.LookupStrings.BarcodeTaken(e.Arg),
        CatalogErrorKind.NoRight => Strings.LookupStrings.NoRightCreate,
        CatalogErrorKind.Disabled => Strings.LookupStrings.CreateDisabled,
        CatalogErrorKind.NeedsNetwork => Strings.LookupStrings.NeedsNetwork,
        CatalogErrorKind.PhotoFailed => Strings.LookupStrings.PhotoFailed(e.Arg),
        _ => Strings.LookupStrings.SaveFailed(e.Arg),
    };

    // ---- element factories -----------------------------------------------------------------------------
    /// <summary>A status caption in a semantic color — NOT the theme's Accent role.</summary>
    public static TextBlock Colored(string text, uint argb, string? testId = null, bool bold = false)
    {
        // Body text style, with the color given explicitly instead of taken from a theme role.
        TextBlock v = TsdUx.Text(text, "Garvora.Text.Body", TsdUx.Argb(argb), bold);
        // Automation id and name are set only when a testId is given. The name copies text at
        // creation, so it does not follow later changes to the text.
        if (testId is not null)
        {
            AutomationProperties.SetAutomationId(v, testId);
            AutomationProperties.SetName(v, text);
        }

        return v;
    }

    /// <summary>A chip marking an offline (cached) card.</summary>
    public static System.Windows.UIElement OfflineChip(string text) => new StatusChip
    {
        Label = text,
        Tone = StatusTone.Danger,
        Margin = new System.Windows.Thickness(0, 0, 0, 4),
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
    };

    /// <summary>A captioned text field: every edit is reported, Enter runs <paramref name="onEnter"/> when
    /// given, and with a context the shell is told while the field holds keyboard focus.</summary>
    public static (StackPanel Panel, TextBox Box) Field(TsdOperationContext? ctx, string label, string testId, string value, Action<string> onChange, Action? onEnter = null)
    {
        // MinHeight 40, against 48 for the scan code box.
        var box = new TextBox
        {
            Text = value,
            MinHeight = 40,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        };
        AutomationProperties.SetAutomationId(box, testId);
        AutomationProperties.SetName(box, label);
        // Attached after Text is set in the initializer, so the starting value is not reported.
        // Every later change, including each keystroke, passes the full current text.
        box.TextChanged += (_, _) => onChange(box.Text);
        if (ctx is not null)
        {
            // The true/false pair keeps the shell's text-input flag in step with keyboard focus
            // entering and leaving the box.
            box.GotKeyboardFocus += (_, _) => ctx.SetTextInputActive(true);
            box.LostKeyboardFocus += (_, _) => ctx.SetTextInputActive(false);
        }

        if (onEnter is not null)
        {
            box.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                {
                    return;
                }

                // Marking Enter handled keeps it from bubbling to ancestor KeyDown handlers.
                e.Handled = true;
                onEnter();
            };
        }

        var panel = new StackPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
        panel.Children.Add(TsdUx.Caption(label));
        panel.Children.Add(box);
        // Both parts are returned so callers can place the panel and still read or focus the box.
        return (panel, box);
    }

    /// <summary>The code field plus [Add]; while it holds keyboard focus the shell is told a text entry is
    /// active.</summary>
    public static System.Windows.UIElement CodeInput(TsdOperationContext ctx)
    {
        // Manual entry path for codes. Enter and Add both trim the text, clear the box and submit
        // to ctx.Hub.SubmitManual only when something remains, so whitespace-only input is cleared
        // and dropped.
        var box = new TextBox
        {
            MinHeight = 48,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = Strings.TsdShellStrings.ScanHint,
        };
        AutomationProperties.SetAutomationId(box, "tsd-scan-input");
        AutomationProperties.SetName(box, Strings.TsdShellStrings.CodeField);
        box.GotKeyboardFocus += (_, _) => ctx.SetTextInputActive(true);
        box.LostKeyboardFocus += (_, _) => ctx.SetTextInputActive(false);
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            string code = box.Text.Trim();
            // Cleared before submitting, so the box is empty for the next code whatever
            // SubmitManual does.
            box.Text = "";
            if (code.Length > 0)
            {
                ctx.Hub.SubmitManual(code);
            }
        };
        // Repeats the Enter handler's steps; the two copies must stay identical.
        var add = TsdUx.Button(Strings.TsdShellStrings.Add, "tsd-scan-submit", () =>
        {
            string code = box.Text.Trim();
            box.Text = "";
            if (code.Length > 0)
            {
                ctx.Hub.SubmitManual(code);
            }
        }, enabled: true);
        add.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        var panel = new StackPanel { Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        panel.Children.Add(TsdUx.Caption(Strings.TsdShellStrings.CodeField));
        panel.Children.Add(TsdUx.Split(box, add));
        return panel;
    }

    /// <summary>On-demand capture: a fixed-height camera view in Single mode, without the mode picker.</summary>
    public static FrameworkElement InlineCamera(TsdOperationContext ctx)
    {
        // Single mode, fixed 260 height and no mode picker. The view shares ctx.Hub with
        // CodeInput.
        var view = new global::Garvora.Scan.Windows.Camera.CameraScannerView
        {
            Hub = ctx.Hub,
            Mode = CameraScanMode.Single,
            Height = 260,
            ShowModePicker = false,
        };
        return view;
    }

    /// <summary>
    /// Vertical scrolling appears only when needed. With horizontal scrolling disabled, the content
    /// is measured to the viewport width and cannot scroll sideways.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };

    /// <summary>A plain text button — flat, no theme background, so the host decides color.</summary>
    public static Button TextButton(string label, string testId, Action onClick, bool enabled = true)
    {
        // Starts from the standard TsdUx button, with label, id, click and enabled state passed
        // through, then clears its background and border.
        var b = TsdUx.Button(label, testId, onClick, enabled: enabled);
        b.Background = System.Windows.Media.Brushes.Transparent;
        b.BorderThickness = new System.Windows.Thickness(0);
        return b;
    }

    /// <summary>A screen's shared frame is ScreenScaffold — its own Back bar and topbar Actions.
    /// Back is an ICommand on the contract — the presenter owns no event handlers.</summary>
    public static ScreenScaffold Scaffold(string title, Action back, UIElement content, params UIElement[] actions)
    {
        // The back action is wrapped in a RelayCommand for BackCommand.
        var frame = new ScreenScaffold
        {
            Title = title,
            BackCommand = new RelayCommand(back),
            Content = content,
        };
        // Actions is assigned only when at least one action is given; otherwise the scaffold keeps
        // its default.
        if (actions.Length != 0)
        {
            frame.Actions = TsdUx.Row(actions);
        }

        return frame;
    }
}
