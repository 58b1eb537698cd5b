using Garvora.UI.Controls;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Garvora.Scan;
using Garvora.Tsd.Pricing;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.UI.Theme;

namespace Garvora.Tsd.UI.Pricing;

/// <summary>
/// The shared pricing page: repricing and audit over one <see cref="PricingController"/>.
/// Repricing lists the priced items and applies them; audit lists the checked shelf labels, wrong
/// ones first, and prints the controller's labels to print now or later. Both modes show the
/// labels waiting to be printed later.
/// </summary>
public sealed partial class PricingScreen : UserControl
{
    private readonly TsdOperationContext _ctx;
    private readonly PricingController _c;
    private readonly bool _audit;
    private readonly StackPanel _banners = new();
    private readonly Border _camera = new();
    private readonly StackPanel _card = new();
    private readonly TextBlock _message = TsdUx.Text("", "Garvora.Text.Body", null, false, true);
    private readonly TextBlock _summary = TsdUx.Text("", "Garvora.Text.Body", null, true, true);
    private readonly TextBlock _mismatches = TsdUx.Text("", "Garvora.Text.Body", null, true, true);
    private readonly StackPanel _rows = new();
    private readonly StackPanel _printRow = new()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        Margin = new System.Windows.Thickness(12, 4, 12, 4),
    };
    private readonly StackPanel _later = new()
    {
        Margin = new System.Windows.Thickness(16, 8, 16, 8),
    };
    private readonly CheckBox _printToggle = new()
    {
        IsChecked = true,
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        Margin = new System.Windows.Thickness(12, 0, 0, 0),
    };
    private readonly StackPanel _footer = new()
    {
        Orientation = System.Windows.Controls.Orientation.Horizontal,
        Margin = new System.Windows.Thickness(12),
    };
    /// <summary>
    /// The one action button: "Apply" in repricing, "Finish" in audit; disabled until there is
    /// something to take.
    /// </summary>
    private readonly Garvora.UI.Controls.LoadingButton _main = new() { MinHeight = 48 };
    private System.IDisposable? _claim;
    private string? _cardFor;
    private TextBox? _scan;
    private TextBox? _priceBox;

    /// <summary>Builds the page over the operation's own controller and printer.</summary>
    public PricingScreen(TsdOperationContext ctx)
        : this(ctx, PricingController.For(ctx, PricingScreens.Printer(ctx))) { }

    /// <summary>Builds the page over the given controller, kept for the lifetime of this view.</summary>
    public PricingScreen(TsdOperationContext ctx, PricingController controller)
    {
        _ctx = ctx;
        _c = controller;
        // The mode is fixed when the view is built and picks which controls exist, so one instance
        // never switches between repricing and audit.
        _audit = ctx.Kind == Tsd.TsdOperationKind.LabelAudit;
        // Scans reach the page through the hub — never a tab stop of the page.
        IsTabStop = false;
        Content = Build();
        // Controller changes can arrive from any thread, so every re-render is marshalled onto
        // this view's UI thread before it touches controls.
        _c.Changed += () => LookupUi.Ui(this, Render);
        Loaded += (_, _) =>
        {
            // The page holds the hub only while it is on screen.
            _claim ??= ctx.Hub.Claim(e => LookupUi.Ui(this, () => _c.OnScan(e)));
            ctx.Runtime.Network.Changed += OnNetwork;
            Render();
        };
        Unloaded += (_, _) =>
        {
            // Releasing the claim on Unloaded frees the hub for whatever page is shown next.
            // Nulling it lets the next Loaded claim again.
            _claim?.Dispose();
            _claim = null;
            // This pairs with the subscription in Loaded, so a page that is off screen does not
            // re-render on network changes.
            ctx.Runtime.Network.Changed -= OnNetwork;
        };
    }

    private void OnNetwork() => LookupUi.Ui(this, Render);

    private UIElement Build()
    {
        var banner = new StackPanel { Margin = new System.Windows.Thickness(16, 8, 16, 0) };
        banner.Children.Add(_banners);
        banner.Children.Add(_camera);
        banner.Children.Add(ScanBar());
        banner.Children.Add(_card);
        // The answer line and the mismatch count are automation-visible.
        AutomationProperties.SetAutomationId(_message, "tsd-pricing-message");
        _message.Margin = new System.Windows.Thickness(0, 4, 0, 4);
        banner.Children.Add(_message);
        _summary.Margin = new System.Windows.Thickness(0, 4, 0, 4);
        AutomationProperties.SetAutomationId(_mismatches, "tsd-audit-mismatches");
        // Audit shows the checked count and the mismatch count side by side. Repricing shows only
        // the item count.
        banner.Children.Add(_audit ? (UIElement)TsdUx.Split(_summary, _mismatches) : _summary);
        banner.Children.Add(TsdUx.Divider());

        var bottom = new StackPanel();
        bottom.Children.Add(TsdUx.Divider());
        if (_audit)
        {
            // The print-now or later row exists only in audit. It is filled on every audit render.
            bottom.Children.Add(_printRow);
        }
        bottom.Children.Add(TsdUx.Group("tsd-pricing-later", _later, PricingStrings.LaterTitle));
        bottom.Children.Add(TsdUx.Divider());
        // The printing preference is repricing's only.
        if (!_audit)
        {
            AutomationProperties.SetAutomationId(_printToggle, "tsd-repricing-print-toggle");
            AutomationProperties.SetName(_printToggle, PricingStrings.PrintOnApply);
            // ContentControl.Content, not TextBlock.Text — a string silently becomes a text block
            // child the UIA content name walk may not find.
            _printToggle.Content = PricingStrings.PrintOnApply;
            // These handlers fire only on later changes of the toggle, because the initial
            // IsChecked is set before they are attached.
            _printToggle.Checked += (_, _) => _c.PrintOnApply = true;
            _printToggle.Unchecked += (_, _) => _c.PrintOnApply = false;
            bottom.Children.Add(_printToggle);
        }
        _main.Label = _audit ? PricingStrings.FinishAudit : PricingStrings.Apply;
        AutomationProperties.SetAutomationId(_main, _audit ? "tsd-audit-finish" : "tsd-repricing-apply");
        AutomationProperties.SetName(_main, _main.Label);
        _main.Click += async (_, _) =>
        {
            if (_audit)
            {
                await _c.FinishAsync();
            }
            else
            {
                await _c.ApplyAsync();
            }
        };
        bottom.Children.Add(_footer);

        var page = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(banner, Dock.Top);
        DockPanel.SetDock(bottom, Dock.Bottom);
        page.Children.Add(banner);
        page.Children.Add(bottom);
        _rows.Margin = new System.Windows.Thickness(16, 0, 16, 0);
        page.Children.Add(LookupUi.Scroll(_rows));

        var camera = TsdUx.IconButton(
            "\uE722", TsdShellStrings.Camera, "tsd-camera-toggle", () =>
                _camera.Child = _camera.Child == null && !_c.Closed
                    ? LookupUi.InlineCamera(_ctx) : null);
        return LookupUi.Scaffold(
            _audit ? PricingStrings.AuditTitle : PricingStrings.RepricingTitle,
            _ctx.Close, page, camera);
    }

    private UIElement ScanBar()
    {
        var box = new TextBox
        {
            MinHeight = 48,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = PricingStrings.ScanHint,
        };
        AutomationProperties.SetAutomationId(box, "tsd-scan-input");
        AutomationProperties.SetName(box, PricingStrings.CodeField);
        // The on-screen keyboard follows the code field's focus.
        box.GotKeyboardFocus += (_, _) => _ctx.SetTextInputActive(true);
        box.LostKeyboardFocus += (_, _) => _ctx.SetTextInputActive(false);
        void Submit()
        {
            var code = box.Text.Trim();
            // The field is cleared before the code is submitted. Whitespace-only input is trimmed
            // to nothing and never reaches the hub.
            box.Text = "";
            if (code.Length > 0)
            {
                _ctx.Hub.SubmitManual(code);
            }
        }
        // A terminal code-entry field — Enter submits, never a newline.
        box.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
            {
                return;
            }
            // Marking Enter handled stops it from being processed further as input after the
            // submit.
            e.Handled = true;
            Submit();
        };
        // Two focusable steps, not one panel — every element the label describes is operable
        // from the keyboard, and a panel is not.
        var addButton = TsdUx.Button(PricingStrings.Find, "tsd-scan-add", Submit, ButtonKind.Normal, enabled: true);
        addButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        _scan = box;
        var panel = new StackPanel { Margin = new System.Windows.Thickness(0, 4, 0, 8) };
        panel.Children.Add(TsdUx.Caption(PricingStrings.CodeField));
        panel.Children.Add(TsdUx.Split(box, addButton));
        return panel;
    }

    /// <summary>What a note says, in the operator's words.</summary>
    private static string NoteText(PricingNote n) => n.Kind switch
    {
        PricingNoteKind.SavedOffline => PricingStrings.SavedOffline,
        PricingNoteKind.PostFailed => PricingStrings.PostFailed(n.Arg),
        PricingNoteKind.NoRight => PricingStrings.NoRight,
        PricingNoteKind.Applied => PricingStrings.Applied(n.Arg),
        PricingNoteKind.LabelsSent => PricingStrings.LabelsSent(n.Arg),
        PricingNoteKind.LabelsLater => PricingStrings.LabelsLater(n.Arg),
        PricingNoteKind.AuditFinished => PricingStrings.AuditFinished(n.Arg),
        PricingNoteKind.PriceInvalid => PricingStrings.PriceInvalid,
        PricingNoteKind.SeveralProducts => PricingStrings.SeveralProducts(n.Arg),
        PricingNoteKind.NotInCatalog => PricingStrings.NotInCatalog(n.Arg),
        PricingNoteKind.NotProduct => PricingStrings.NotProduct,
        _ => n.Arg ?? "",
    };

    // Prices are formatted in the controller's currency.
    private string Money(double? v) => PricingLabels.Money(v, _c.Currency);
    private string MoneyMinor(long? m) => PricingLabels.MoneyMinor(m, _c.Currency);

    private void Render()
    {
        var closed = _c.Closed;
        // The banners are rebuilt from scratch on each render, so a chip disappears as soon as its
        // condition clears.
        _banners.Children.Clear();
        // "Disconnected" is the server-unreachable condition, not an input block — a chip.
        if (!_c.Online)
        {
            _banners.Children.Add(LookupUi.OfflineChip(TsdShellStrings.Offline));
        }
        // A damaged session file says so — it never masquerades as "no work yet".
        if (_c.Session?.Error is { } sessionError)
        {
            _banners.Children.Add(new StatusChip
            {
                Label = TsdShellStrings.SessionErrorText(sessionError),
                Tone = StatusTone.Warning,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            });
        }
        // A closed operation is read-only: the camera closes and the code field is disabled.
        if (closed)
        {
            // Closing drops any open camera even if it was opened before the operation closed.
            _camera.Child = null;
        }
        if (_scan != null)
        {
            _scan.IsEnabled = !closed;
        }
        RenderCard();

        // Without a message the line is collapsed. Its old text is left as it was, but it is
        // hidden.
        _message.Visibility = _c.Message == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        if (_c.Message is { } m)
        {
            // Several notes render one per line, in the controller's order.
            _message.Text = string.Join("\n", m.Notes.Select(NoteText));
            // An error answer renders in the error colour; otherwise the theme's colour.
            if (m.Error)
            {
                _message.Foreground = TsdUx.Argb(ErrorRed, 1);
            }
            else
            {
                // Clearing the local value hands the colour back to the style or theme, rather
                // than pinning a fixed non-error colour.
                _message.ClearValue(TextBlock.ForegroundProperty);
            }
            // The material message is read wholesale by the maintained automation.
            AutomationProperties.SetName(_message, _message.Text);
        }

        // All rows are rebuilt on every render. No row control outlives a single render.
        _rows.Children.Clear();
        if (_audit)
        {
            RenderAudit(closed);
        }
        else
        {
            RenderRepricing(closed);
        }
        RenderLater();

        // A cancelled operation offers only a fresh start.
        _footer.Children.Clear();
        // A cancelled session returns early. The main button leaves the footer, so its loading and
        // enabled state are not refreshed here.
        if (_c.Status == TsdSessionStatus.Cancelled)
        {
            _footer.Children.Add(TsdUx.Button(PricingStrings.StartOver,
                _audit ? "tsd-audit-new" : "tsd-repricing-new", _c.StartOver, enabled: true));
            return;
        }
        // The loading state follows the controller's Busy flag on every render, including the
        // render that follows the click's own await.
        _main.IsLoading = _c.Busy;
        // Enabled only with a session id, an open operation and at least one entry: checked labels
        // in audit, priced items in repricing.
        _main.IsEnabled = _c.SessionId != null && !closed
            && (_audit ? _c.Checked.Count > 0 : _c.Items.Count > 0);
        _footer.Children.Add(_main);
    }

    /// <summary>
    /// These are opaque ARGB colours (alpha FF), used for error, agreeing and warning text.
    /// </summary>
    private const uint ErrorRed = 0xFFDC2626u, OkGreen = 0xFF16A34Au, WrongAmber = 0xFFD97706u;

    /// <summary>
    /// Commits the typed price: repricing sets it, audit checks it; an empty entry does nothing.
    /// </summary>
    private Task Commit() => string.IsNullOrWhiteSpace(_c.PriceText)
        ? Task.CompletedTask
        : _audit ? _c.CheckTypedAsync() : _c.SetPriceAsync();

    private void RenderRepricing(bool closed)
    {
        // The repricing workspace: what this operation priced, the change, which rows are
        // sending right now, which one the server turned down, and one way back out.
        var items = _c.Items;
        var rejected = _c.Rejected;
        var pending = _c.PendingIds;
        _summary.Text = PricingStrings.ItemsCount(items.Count);
        if (items.Count == 0)
        {
            // The empty-state text appears only when there are no items. The count line above
            // still reads zero.
            _rows.Children.Add(TsdUx.Muted(PricingStrings.EmptyRepricing));
        }
        foreach (var it in items)
        {
            var text = new StackPanel();
            text.Children.Add(TsdUx.Text(it.Name, "Garvora.Text.Body", null, false, true));
            text.Children.Add(TsdUx.Text(
                PricingStrings.Change(Money(it.FromPrice), MoneyMinor(it.ToMinor))
                    + (!Repricing.Changes(it) ? " · " + PricingStrings.NoChange : ""),
                "Garvora.Text.Body", null, true, true));
            if (it.Overridden)
            {
                text.Children.Add(LookupUi.Colored(
                    PricingStrings.OverrideNote(Money(it.FromPrice)), WrongAmber));
            }
            // Only the item's last line operation is looked up for a rejection, so a rejection
            // stays shown only until a newer operation is made for that item. Pending, by
            // contrast, matches any of the item's operation ids.
            var rejectionId = it.LineOpIds.LastOrDefault();
            if (rejectionId != null && rejected.TryGetValue(rejectionId, out var why))
            {
                text.Children.Add(LookupUi.Colored(PricingStrings.Rejected(why), ErrorRed));
            }
            else if (it.LineOpIds.Any(pending.Contains))
            {
                text.Children.Add(LookupUi.Colored(PricingStrings.Pending, WrongAmber));
            }

            // A closed operation gets an empty Border instead of the remove button, so the row
            // keeps its two-part layout with nothing operable on the right.
            System.Windows.UIElement removeButton = closed
                ? new Border()
                : LookupUi.TextButton(PricingStrings.Remove,
                    "tsd-repricing-remove-" + it.ProductId, () => _c.RemoveAsync(it));
            var row = TsdUx.Split(text, removeButton);
            row.Margin = new System.Windows.Thickness(0, 6, 0, 6);
            // The visible block, read whole: name + both prices is the thing the operator checks.
            _rows.Children.Add(TsdUx.Group("tsd-repricing-row-" + it.ProductId, row, it.Name));
            _rows.Children.Add(TsdUx.Divider());
        }
    }

    private void RenderAudit(bool closed)
    {
        var checkedItems = _c.Checked;
        var wrong = _c.Wrong;
        _summary.Text = PricingStrings.Checked(checkedItems.Count);
        // RED is the reviewer's signal, not decoration: a zero count reads as clean, never as
        // an alarm nobody is watching. The same words are the control's accessibility name.
        _mismatches.Text = PricingStrings.Mismatches(wrong.Count);
        // A count of zero is shown green and any other count red, with the same words as its name.
        _mismatches.Foreground = TsdUx.Argb(wrong.Count == 0 ? OkGreen : ErrorRed, 1);
        AutomationProperties.SetName(_mismatches, _mismatches.Text);
        if (checkedItems.Count == 0)
        {
            // In audit the empty-state text appears only when nothing has been checked.
            _rows.Children.Add(TsdUx.Muted(PricingStrings.EmptyAudit));
        }
        // The wrong labels head the list, then the agreeing ones follow.
        foreach (var e in wrong.Concat(checkedItems.Where(x => !x.Mismatch)))
        {
            var text = new StackPanel { Margin = new System.Windows.Thickness(0, 6, 0, 6) };
            text.Children.Add(TsdUx.Text(e.Name, "Garvora.Text.Body", null, false, true));
            // A label mark is never colour-alone: every row says its outcome in words too.
            text.Children.Add(!e.Mismatch
                ? LookupUi.Colored(PricingStrings.LabelOk + " · " + MoneyMinor(e.ShelfMinor), OkGreen)
                : LookupUi.Colored(PricingStrings.LabelWrong(MoneyMinor(e.ShelfMinor),
                    e.SystemPrice is double sys ? Money(sys) : PricingStrings.NoPrice), ErrorRed));
            _rows.Children.Add(TsdUx.Group("tsd-audit-row-" + e.ProductId, text, e.Name));
            _rows.Children.Add(TsdUx.Divider());
        }

        // The labels to print: print them now or put them on the later list. Both buttons read
        // the same count.
        _printRow.Children.Clear();
        var toPrint = _c.ToPrint;
        // With nothing to print the row stays empty, because it was cleared above and gets no
        // buttons.
        if (toPrint.Count > 0)
        {
            _printRow.Children.Add(TsdUx.Button(PricingStrings.PrintMismatches(toPrint.Count), "tsd-audit-print",
                () => _c.PrintMismatchesAsync(false), ButtonKind.Primary));
            var laterButton = TsdUx.Button(PricingStrings.ToLater(toPrint.Count), "tsd-audit-later", () => _c.PrintMismatchesAsync(true));
            laterButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            _printRow.Children.Add(laterButton);
        }
    }

    /// <summary>The labels waiting to be printed later: a link to the printer setup, the newest
    /// five entries, and actions to print them all or clear the list.</summary>
    private void RenderLater()
    {
        // The later list is rebuilt on each render, in both modes.
        _later.Children.Clear();
        var later = _c.Later;
        var head = (UIElement)TsdUx.Text(PricingStrings.LaterTitle, "Garvora.Text.Body", null, true, true);
        // The printer link appears only when the context offers a panel opener.
        if (_ctx.OpenPanel is { } panel)
        {
            head = TsdUx.Split(head, LookupUi.TextButton(PricingStrings.Printer,
                "tsd-pricing-open-printer", () => panel("printer")));
        }
        _later.Children.Add(head);
        if (later.Count == 0)
        {
            // An empty list shows only its caption, with no print or clear actions.
            _later.Children.Add(TsdUx.Caption(PricingStrings.LaterEmpty));
            return;
        }
        // Newest first, the cap is five entries.
        foreach (var l in later.TakeLast(5).Reverse())
        {
            _later.Children.Add(TsdUx.Caption(l.Name + " · " + MoneyMinor(l.PriceMinor)));
        }
        if (later.Count > 5)
        {
            _later.Children.Add(TsdUx.Caption("…"));
        }
        // The count and the action cover the whole later list, not just the five entries shown.
        var printButton = TsdUx.Button(PricingStrings.PrintAll(later.Count), "tsd-pricing-later-print",
            () => _c.PrintLaterAsync(), ButtonKind.Primary);
        var clearButton = TsdUx.Button(PricingStrings.ClearLater, "tsd-pricing-later-clear", _c.ClearLater);
        clearButton.Margin = new System.Windows.Thickness(8, 0, 0, 0);
        var actions = TsdUx.Row(printButton, clearButton);
        actions.Margin = new System.Windows.Thickness(0, 4, 0, 0);
        _later.Children.Add(actions);
    }
}
