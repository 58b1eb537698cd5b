/*
 * Builds a three-tab WPF desk (tasks, shift diary, reports) inside a scaffold with a refresh
 * button. Every Render call clears and rebuilds the tab chips and the body from the controller
 * state and the panel's own fields. Controller, push, network and session events each reach Render
 * through LookupUi.Ui. The push, network and client handlers are attached on Loaded and detached
 * on Unloaded. Task actions go through the controller, and their outcome becomes one message line
 * above the list. Reports read the context snapshot, and the stocktake reports load open
 * stocktakes lazily from the command journal and cache them until the next refresh.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows;
using Garvora.Sync;
using Garvora.Tsd;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.Tsd.Tasks;
using Garvora.Tsd.UI.Common;
using Garvora.Tsd.UI.Lookup;
using Garvora.Tsd.UI.Session;
using Controls = System.Windows.Controls;

namespace Garvora.Tsd.UI.Tasks;

/// <summary>
///     The task desk: worklist, shift diary and shift reports.
/// </summary>
public sealed class TasksPanel : UserControl
{
    /// <summary>
    /// Context shared with the rest of the app: snapshot, sessions client, settings, scan feedback
    /// and session opening all come from it.
    /// </summary>
    private readonly TsdOperationContext _ctx;
    private readonly TasksController _c;
    private readonly Controls.StackPanel _tabs;
    private readonly Controls.StackPanel _body;
    /// <summary>
    /// The selected tab, diary window, report and search text live in fields because Render
    /// rebuilds every element and would otherwise lose them.
    /// </summary>
    private Tab _tab = Tab.Tasks;
    private ShiftWindow _window = ShiftWindow.Today;
    private Report _report = Report.Stock;
    private string _query = "";
    /// <summary>
    /// Outcome of the last task action. Null shows nothing, and Bad picks red over dark text. Each
    /// new action clears it before awaiting.
    /// </summary>
    private (string Text, bool Bad)? _message;
    /// <summary>
    /// Cache of open stocktakes for the Uncounted and Diff reports. While the flag is false,
    /// rendering either report starts a load instead of drawing.
    /// </summary>
    private IReadOnlyList<OpenStocktake> _stocktakes = [];
    private bool _stocktakesLoaded;
    /// <summary>
    /// Host kept across renders so a search keystroke rebuilds only the stock list, not the search
    /// field above it.
    /// </summary>
    private readonly Controls.StackPanel _stockHost = new();

    /// <summary>
    /// Convenience constructor that builds the controller from the same context.
    /// </summary>
    public TasksPanel(TsdOperationContext ctx) : this(ctx, TasksController.For(ctx)) { }

    public TasksPanel(TsdOperationContext ctx, TasksController controller)
    {
        _ctx = ctx;
        _c = controller;
        // The control itself takes no keyboard focus; only its inner buttons and fields do.
        IsTabStop = false;

        _tabs = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal };
        _tabs.Margin = new Thickness(16, 8, 16, 4);
        _body = new Controls.StackPanel();
        _body.Margin = new Thickness(16, 4, 16, 16);

        // The refresh task is discarded; any outcome shows up through the state that Render reads.
        var refresh = TsdUx.IconButton("\uE72C", MovesStrings.Refresh, "tsd-tasks-refresh",
            () => _ = RefreshAsync());
        var panel = new DockPanel();
        DockPanel.SetDock(_tabs, Dock.Top);
        panel.Children.Add(_tabs);
        panel.Children.Add(LookupUi.Scroll(_body));
        // Scaffold receives the title, the close callback, the docked content and the extra header
        // button.
        Content = LookupUi.Scaffold(TsdShellStrings.Tasks, ctx.Close, panel, refresh);

        // Controller changes are handed to LookupUi.Ui with this panel, the same path every
        // handler here uses, rather than calling Render directly.
        _c.Changed += () => LookupUi.Ui(this, Render);
        // On load, a pending deep link is adopted before the first Render, so the Tasks tab and
        // the focused task show at once, and then a refresh starts.
        Loaded += (_, _) =>
        {
            TsdTaskPush.Arrived += OnArrived;
            ctx.Runtime.Network.Changed += OnNetwork;
            ctx.Client.Changed += OnSessions;
            TakeLink();
            Render();
            _ = RefreshAsync();
        };
        // TsdTaskPush.Arrived is a static event, so detaching here stops it holding a reference to
        // this panel after it leaves the tree.
        Unloaded += (_, _) =>
        {
            TsdTaskPush.Arrived -= OnArrived;
            ctx.Runtime.Network.Changed -= OnNetwork;
            ctx.Client.Changed -= OnSessions;
        };
    }

    private void OnNetwork()
    {
        LookupUi.Ui(this, Render);
    }

    /// <summary>
    /// Only the diary and reports tabs read client sessions, so session changes are ignored while
    /// the Tasks tab is shown; the string argument is unused.
    /// </summary>
    private void OnSessions(string _)
    {
        if (_tab != Tab.Tasks)
            LookupUi.Ui(this, Render);
    }

    /// <summary>
    /// A pushed link is adopted and a refresh is started, both on the UI path.
    /// </summary>
    private void OnArrived(TsdTaskLink link)
    {
        LookupUi.Ui(this, () =>
        {
            TakeLink();
            _ = RefreshAsync();
        });
    }

    /// <summary>Adopts a pending deep link, and only one meant for this
    /// warehouse.</summary>
    private void TakeLink()
    {
        // A link from the hosting shell comes first; when there is no shell or it yields null, the
        // static push queue is tried.
        var link = Shell()?.ConsumeTaskLink() ?? TsdTaskPush.Consume();
        // A link without a warehouse id applies anywhere; one for another warehouse is dropped
        // without changing the view.
        if (link == null
            || (link.WarehouseId != null && link.WarehouseId != _ctx.Who.WarehouseId))
        {
            return;
        }

        // The view switches to Tasks and turns off the "mine" filter so the linked task is not
        // hidden by it, then asks the controller to focus that id.
        _tab = Tab.Tasks;
        if (_c.State.Mine) _c.SetMine(false);
        _c.Focus(link.TaskId);
    }

    private Garvora.Tsd.Shell.TsdShellController? Shell()
    {
        // Walks up to the hosting shell view. It uses the visual parent for Visual and Visual3D
        // nodes and the logical parent otherwise, because VisualTreeHelper.GetParent rejects
        // non-visual elements.
        for (DependencyObject? o = this; o != null;
             o = o is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(o)
                 : System.Windows.LogicalTreeHelper.GetParent(o))
        {
            // The nearest TsdShellView ancestor wins; when none is found the result is null.
            if (o is Garvora.Tsd.UI.Shell.TsdShellView v) return v.Controller;
        }

        return null;
    }

    private async System.Threading.Tasks.Task RefreshAsync()
    {
        // Clears the stocktake cache first so the next Uncounted or Diff render reloads it with
        // fresh journal data.
        _stocktakesLoaded = false;
        await _c.RefreshAsync();
        // Renders once the controller has finished, so the final loading and error state is drawn.
        LookupUi.Ui(this, Render);
    }

    private void Render()
    {
        // The tab chips are recreated on each render, so the highlight always follows _tab.
        _tabs.Children.Clear();
        _tabs.Children.Add(TsdUx.Chip(TsdShellStrings.Tasks, _tab == Tab.Tasks,
            "tsd-tasks-tab-tasks", () => Select(Tab.Tasks)));
        _tabs.Children.Add(TsdUx.Chip(TasksStrings.TabJournal, _tab == Tab.Journal,
            "tsd-tasks-tab-journal", () => Select(Tab.Journal)));
        _tabs.Children.Add(TsdUx.Chip(TasksStrings.TabReports, _tab == Tab.Reports,
            "tsd-tasks-tab-reports", () => Select(Tab.Reports)));

        _body.Children.Clear();
        switch (_tab)
        {
            case Tab.Tasks: RenderTasks(); break;
            case Tab.Journal: RenderJournal(); break;
            // Reports is the only value left for the default branch.
            default: RenderReports(); break;
        }
    }

    private void Select(Tab t)
    {
        _tab = t;
        Render();
    }

    private void RenderTasks()
    {
        var st = _c.State;

        _body.Children.Add(TsdUx.Row(
            TsdUx.Chip(TasksStrings.FilterMine, st.Mine, "tsd-tasks-filter-mine",
                () => SetMine(true)),
            TsdUx.Chip(TasksStrings.FilterAll, !st.Mine, "tsd-tasks-filter-all",
                () => SetMine(false))));

        // When the state carries a saved timestamp, an amber note with that time is shown above
        // the list.
        if (st.SavedAtMs is { } savedAt)
        {
            _body.Children.Add(LookupUi.Colored(TasksStrings.SavedCopy(TasksScreens.Time(savedAt)), 0xFFD97706,
                "tsd-tasks-saved-copy"));
        }
        if (st.Error != null)
        {
            // The "offline_empty" code gets the needs-network text; any other error code is passed
            // to ActionFailed.
            _body.Children.Add(LookupUi.Colored(
                st.Error == "offline_empty"
                    ? TasksStrings.NeedsNetwork
                    : TasksStrings.ActionFailed(st.Error), 0xFFDC2626, "tsd-tasks-error"));
        }
        if (_message is { } msg)
        {
            _body.Children.Add(LookupUi.Colored(msg.Text, msg.Bad ? 0xFFDC2626 : 0xFF1F2937,
                "tsd-tasks-message"));
        }

        var visible = st.Visible;
        // The empty text appears only when nothing is loading and there is no error. For example,
        // zero tasks while loading renders an empty list group instead.
        if (visible.Count == 0 && !st.Loading && st.Error == null)
        {
            var empty = TsdUx.Muted(st.Mine ? TasksStrings.TasksEmpty : TasksStrings.TasksEmptyAll);
            AutomationProperties.SetAutomationId(empty, "tsd-tasks-empty");
            _body.Children.Add(empty);
        }
        else
        {
            var rows = new Controls.StackPanel();
            foreach (var t in visible) rows.Children.Add(TaskCard(t, st));
            _body.Children.Add(TsdUx.Group("tsd-tasks-list", rows));
        }
    }

    /// <summary>
    /// Does nothing when the filter is unchanged, so a tap on the active chip starts no refresh.
    /// </summary>
    private void SetMine(bool mine)
    {
        if (_c.State.Mine == mine) return;
        _c.SetMine(mine);
        _ = RefreshAsync();
    }

    private UIElement TaskCard(TsdTaskItem t, TasksState st)
    {
        // The current user's identity, used both for the "taken by me" labels and for choosing
        // which actions the card offers.
        var me = _c.MySub;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        var stack = new Controls.StackPanel { Margin = new Thickness(0, 6, 0, 6) };
        stack.Children.Add(LookupUi.Colored(TasksScreens.KindLabel(t.Kind), 0xFF2563EB));
        stack.Children.Add(TsdUx.Text(t.Title, "Garvora.Text.Body", bold: true));
        if (t.Note is { Length: > 0 } note) stack.Children.Add(TsdUx.Muted(note));

        // New keeps its own label, and Taken is split by whether the taker is me. Every other
        // status reads as in progress, prefixed with "taken by me" when mine.
        var status = t.Status switch
        {
            TsdTaskStatus.New => TasksStrings.TaskNew,
            TsdTaskStatus.Taken => t.TakenBy(me) ? TasksStrings.TakenByMe : TasksStrings.TakenByOther,
            _ => t.TakenBy(me) ? TasksStrings.TakenByMe + " · " + TasksStrings.TaskInProgress
                : TasksStrings.TaskInProgress,
        };
        // The status pill is blue for New and green for every other status, with a per-task
        // automation id.
        var badges = TsdUx.Wrap(TsdUx.Pill(status,
            t.Status == TsdTaskStatus.New ? 0xFF2563EB : 0xFF16A34A, "tsd-task-status-" + t.Id));
        // Only the "urgent" and "high" priorities get a pill; any other value shows none.
        if (t.Priority == "urgent")
            badges.Children.Add(TsdUx.Pill(TasksStrings.PrioUrgent, 0xFFDC2626));
        else if (t.Priority == "high")
            badges.Children.Add(TsdUx.Pill(TasksStrings.PrioHigh, 0xFFD97706));
        if (t.DueAtMs is { } due)
        {
            // A past due time replaces the date pill with a red overdue pill.
            badges.Children.Add(t.Overdue(now)
                ? TsdUx.Pill(TasksStrings.Overdue, 0xFFDC2626)
                : TsdUx.Pill(TasksStrings.DueAt(TasksScreens.DateTime(due)), 0xFF6B7280));
        }
        if (t.ItemsCount > 0)
            badges.Children.Add(TsdUx.Pill(TasksStrings.ItemsCount(t.ItemsCount), 0xFF6B7280));
        stack.Children.Add(badges);

        // While any task has a command in flight, the buttons on every card are disabled, not only
        // those on the busy task.
        var busy = st.BusyId != null;
        var actions = TaskRouting.Actions(t, me, st.CanAssign);
        var row = TsdUx.Row();
        foreach (var a in actions)
        {
            // Take and Open go through GoAsync; Release and any other action go through
            // CommandAsync, and every other action is labelled Done.
            row.Children.Add(a switch
            {
                TaskAction.Take => TsdUx.Button(TasksStrings.Take, "tsd-task-take-" + t.Id,
                    () => _ = GoAsync(_c.TakeAsync(t)), ButtonKind.Primary, enabled: !busy),
                TaskAction.Open => TsdUx.Button(TasksStrings.Open, "tsd-task-open-" + t.Id,
                    () => _ = GoAsync(_c.OpenAsync(t)), ButtonKind.Primary, enabled: !busy),
                TaskAction.Release => TsdUx.Button(TasksStrings.Release, "tsd-task-release-" + t.Id,
                    () => _ = CommandAsync(t, a), ButtonKind.Normal, enabled: !busy),
                _ => TsdUx.Button(TasksStrings.Done, "tsd-task-done-" + t.Id,
                    () => _ = CommandAsync(t, a), ButtonKind.Normal, enabled: !busy),
            });
        }
        // When a task can be opened but not marked done, a caption explains that it closes on
        // posting.
        if (actions.Contains(TaskAction.Open) && !actions.Contains(TaskAction.Done))
            stack.Children.Add(TsdUx.Caption(TasksStrings.ClosesOnPost));
        if (row.Children.Count > 0) stack.Children.Add(row);

        // The focused task, set for example by a deep link, gets a 2-pixel blue border instead of
        // the 1-pixel grey one.
        var card = new Controls.Border
        {
            Child = stack,
            Padding = new Thickness(12, 4, 12, 4),
            Margin = new Thickness(0, 4, 0, 4),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(st.FocusId == t.Id ? 2 : 1),
            BorderBrush = st.FocusId == t.Id ? TsdUx.Argb(0xFF2563EB) : TsdUx.Argb(0xFFD1D5DB),
        };
        return TsdUx.Group("tsd-task-" + t.Id, card, t.Title);
    }

    /// <summary>
    /// Awaits a take or open call from the controller, turns the outcome into navigation or a
    /// message, then re-renders.
    /// </summary>
    private async System.Threading.Tasks.Task GoAsync(System.Threading.Tasks.Task<TakeOutcome> pending)
    {
        _message = null;
        var outcome = await pending;
        LookupUi.Ui(this, () =>
        {
            switch (outcome)
            {
                case TakeOutcome.Open open:
                    _ctx.Feedback(TsdScanEventClass.Ok);
                    // A returned session id opens that session directly. Without one, the
                    // context's operation picker is used for the kind. With neither, only a
                    // "taken" message is shown.
                    if (open.SessionId is { } sid)
                        _ctx.OpenSession(open.Kind, sid);
                    else if (_ctx.OpenOperation is { } pick)
                        pick(open.Kind);
                    else
                        _message = (TasksStrings.Taken, false);
                    break;
                // The task was taken but no session came with it, so an error message is shown.
                case TakeOutcome.TakenNoSession:
                    _message = (TasksStrings.SessionOpenFailed, true);
                    break;
                case TakeOutcome.Refused r:
                    _ctx.Feedback(TsdScanEventClass.Blocked);
                    // The two known refusal codes get their own text, and any other code is shown
                    // through ActionFailed.
                    _message = (r.Code switch
                    {
                        "task_taken" => TasksStrings.TakenByAnother,
                        "forbidden" or "scope_forbidden" => TasksStrings.TakeForbidden,
                        _ => TasksStrings.ActionFailed(r.Code),
                    }, true);
                    break;
                case TakeOutcome.Offline:
                    _message = (TasksStrings.NeedsNetwork, true);
                    break;
                default: // NoScreen
                    _message = (TasksStrings.NoScreen, true);
                    break;
            }

            Render();
        });
    }

    /// <summary>
    /// Runs a release or done command through the controller and reports only failures.
    /// </summary>
    private async System.Threading.Tasks.Task CommandAsync(TsdTaskItem t, TaskAction a)
    {
        _message = null;
        var r = await _c.CommandAsync(t, a);
        LookupUi.Ui(this, () =>
        {
            // Network, Failed and Unauthorized results become red messages; any other result
            // clears the message.
            _message = r switch
            {
                TsdApiResult<JsonObject>.Network => (TasksStrings.NeedsNetwork, true),
                TsdApiResult<JsonObject>.Failed f => (TasksStrings.ActionFailed(f.Code), true),
                TsdApiResult<JsonObject>.Unauthorized => (TsdShellStrings.SignInRequired, true),
                _ => null,
            };
            Render();
        });
    }

    /// <summary>
    /// Shift diary built from the client's locally held sessions and their lines for the current
    /// user.
    /// </summary>
    private void RenderJournal()
    {
        _body.Children.Add(TsdUx.Row(
            TsdUx.Chip(TasksStrings.Today, _window == ShiftWindow.Today, "tsd-journal-today",
                () => { _window = ShiftWindow.Today; Render(); }),
            TsdUx.Chip(TasksStrings.Yesterday, _window == ShiftWindow.Yesterday, "tsd-journal-yesterday",
                () => { _window = ShiftWindow.Yesterday; Render(); })));

        var client = _ctx.Client;
        // The builder receives the sessions, a per-session line lookup, the user's sub and the
        // time range for the chosen window measured from now.
        var journal = ShiftJournal.Build(
            client.Sessions(_ctx.Who), id => client.Lines(_ctx.Who, id), _ctx.Who.Sub,
            ShiftWindows.Range(_window, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

        if (journal.Entries.Count == 0)
        {
            var empty = TsdUx.Muted(TasksStrings.JournalEmpty);
            AutomationProperties.SetAutomationId(empty, "tsd-journal-empty");
            _body.Children.Add(empty);
            return;
        }

        var summary = new Controls.StackPanel();
        summary.Children.Add(TsdUx.Text(
            TasksStrings.JournalStats(journal.Entries.Count, journal.Lines), "Garvora.Text.Body", bold: true));
        // The hourly rate is optional and shown rounded to a whole number in the current culture.
        if (journal.PerHour is { } perHour)
            summary.Children.Add(TsdUx.Muted(TasksStrings.PerHour(Math.Round(perHour).ToString(System.Globalization.CultureInfo.CurrentCulture))));
        // Pending lines are shown as an amber count after an hourglass.
        if (journal.Pending > 0)
            summary.Children.Add(LookupUi.Colored("⏳ " + journal.Pending.ToString(System.Globalization.CultureInfo.CurrentCulture), 0xFFD97706));
        if (journal.Rejected > 0)
            summary.Children.Add(LookupUi.Colored(TasksStrings.NotAccepted(journal.Rejected), 0xFFDC2626));
        _body.Children.Add(TsdUx.Group("tsd-journal-summary", summary));

        var rows = new Controls.StackPanel();
        foreach (var e in journal.Entries)
        {
            var entry = new Controls.StackPanel { Margin = new Thickness(0, 6, 0, 6) };
            // Uses the operation title when the entry's kind is known, otherwise the session's raw
            // kind string.
            var title = e.Kind is { } kind ? LookupUi.OpTitle(kind) : e.Session.Kind;
            entry.Children.Add(TsdUx.Text(title, "Garvora.Text.Body", bold: true));
            entry.Children.Add(TsdUx.Muted(TasksScreens.Time(e.FirstAtMs) + "–" + TasksScreens.Time(e.LastAtMs)
                + " · " + e.Lines.Count
                + (e.Rejected > 0 ? " · " + TasksStrings.NotAccepted(e.Rejected) : "")));

            // Lists at most ScreensEntryLimit lines per entry; the header above still shows the
            // full line count.
            foreach (var l in e.Lines.Take(ScreensEntryLimit))
            {
                entry.Children.Add(TsdUx.Caption(TasksScreens.Time(l.AtMs) + "  " + l.Name + "  "
                                                + LookupUi.Qty(l.QtyDelta, LookupUi.UnitLabel(l.Unit ?? ""))));
            }

            // Only a session that is still open can be continued.
            if (e.Kind is { } kind0 && e.Status is { } status && !TsdSessionStatuses.IsClosed(status))
            {
                // Continuing reopens the session with its kind and id.
                entry.Children.Add(TsdUx.Button(TasksStrings.Open,
                    "tsd-journal-continue-" + e.Session.Id,
                    () => _ctx.OpenSession(kind0, e.Session.Id), ButtonKind.Normal, enabled: true));
            }

            rows.Children.Add(TsdUx.Group("tsd-journal-" + e.Session.Id, entry, title));
        }
        _body.Children.Add(TsdUx.Group("tsd-journal-list", rows));
    }

    /// <summary>
    /// Cap on the lines listed under one diary entry.
    /// </summary>
    private const int ScreensEntryLimit = 20;

    private enum Tab
    {
        Tasks,
        Journal,
        Reports,
    }

    private enum Report
    {
        Stock,
        Uncounted,
        Diff,
        Expiry,
    }

    private void RenderReports()
    {
        _body.Children.Add(TsdUx.Wrap(
            TsdUx.Chip(TasksStrings.RepStock, _report == Report.Stock, "tsd-report-stock",
                () => SelectReport(Report.Stock)),
            TsdUx.Chip(TasksStrings.RepUncounted, _report == Report.Uncounted, "tsd-report-uncounted",
                () => SelectReport(Report.Uncounted)),
            TsdUx.Chip(TasksStrings.RepDiff, _report == Report.Diff, "tsd-report-diff",
                () => SelectReport(Report.Diff)),
            TsdUx.Chip(TasksStrings.RepExpiry, _report == Report.Expiry, "tsd-report-expiry",
                () => SelectReport(Report.Expiry))));

        // Products and stock rows are read once per render for the current scope and shared by the
        // report branches.
        var products = _ctx.Snapshot.Products(_ctx.Scope);
        var rows = _ctx.Snapshot.StockRows(_ctx.Scope);

        switch (_report)
        {
            case Report.Stock:
                // The returned text box is not used here. Each query change stores the text and
                // rebuilds only the stock list.
                var (fieldRow, search) = LookupUi.Field(_ctx, TasksStrings.Search, "tsd-report-search", _query,
                    q => { _query = q; LookupUi.Ui(this, RenderStockList); });
                _body.Children.Add(fieldRow);
                _body.Children.Add(_stockHost);
                RenderStockList();
                break;

            case Report.Uncounted or Report.Diff:
                // On first display nothing is drawn below the chips. The load then sets the flag
                // and calls Render again.
                if (!_stocktakesLoaded)
                {
                    _ = LoadStocktakesAsync();
                    break;
                }

                if (_stocktakes.Count == 0)
                {
                    Panel("tsd-report-no-stocktake", TasksStrings.NoOpenStocktake);
                    break;
                }

                foreach (var st in _stocktakes)
                {
                    _body.Children.Add(TsdUx.Section(LookupUi.OpTitle(TsdOperationKind.Stocktake)
                                                     + " · " + TasksScreens.DateTime(st.Session.CreatedAtMs)));
                    // Counts still waiting to be sent are flagged in amber, since the reports
                    // below cannot include them yet.
                    if (st.Unsent > 0)
                        _body.Children.Add(LookupUi.Colored(TasksStrings.UnsentCounts(st.Unsent), 0xFFD97706));

                    if (_report == Report.Uncounted)
                    {
                        var list = TsdReports.Uncounted(st, products, rows);
                        if (list.Count == 0)
                        {
                            Panel("tsd-report-all-counted", TasksStrings.AllCounted);
                            continue;
                        }

                        _body.Children.Add(TsdUx.Muted(TasksStrings.UncountedHint));
                        _body.Children.Add(TsdUx.Group("tsd-report-uncounted-list",
                            Lines(list.Select(l => (l.Name, LookupUi.Qty(l.Qty, LookupUi.UnitLabel(l.Unit)), 0xFF1F2937u)))));
                    }
                    else if (_ctx.Settings.Bool("stocktake.blind", true))
                    {
                        _body.Children.Add(LookupUi.Colored(TasksStrings.BlindHidden, 0xFF6B7280,
                            "tsd-report-blind"));
                    }
                    else
                    {
                        var diff = TsdReports.Discrepancies(st, products, rows);
                        if (diff.Count == 0)
                        {
                            Panel("tsd-report-diff-list", TasksStrings.NoDiff);
                            continue;
                        }

                        _body.Children.Add(TsdUx.Group("tsd-report-diff-list",
                            Lines(diff.Select(l => (l.Name,
                                TasksStrings.DiffRow(LookupUi.Qty(l.Counted, LookupUi.UnitLabel(l.Unit)),
                                    LookupUi.Qty(l.Expected, LookupUi.UnitLabel(l.Unit))),
                                l.Diff < 0 ? 0xFFDC2626 : 0xFF16A34A)))));
                    }
                }

                break;

            default:
                // The lots JSON comes from the context metadata and may be null.
                var expiring = TsdReports.Expiring(_ctx.Meta()?.LotsJson, products,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 3);
                if (expiring.Count == 0)
                {
                    Panel("tsd-report-no-expiry", TasksStrings.NoExpiry);
                    break;
                }

                _body.Children.Add(TsdUx.Group("tsd-report-expiry-list",
                    Lines(expiring.Select(l =>
                    {
                        var name = l.Name + (l.LotCode is { } code ? " · " + TasksStrings.Lot(code) : "");
                        // A negative DaysLeft reads "expired", zero reads "expires today", and
                        // more reads "expires in" that many days. For example, 2 days shows amber,
                        // while 0 or less shows red.
                        var days = l.DaysLeft < 0 ? TasksStrings.Expired
                            : l.DaysLeft == 0 ? TasksStrings.ExpiresToday
                            : TasksStrings.ExpiresIn(l.DaysLeft);
                        var amount = l.Qty is { } q ? " · " + LookupUi.Qty(q, LookupUi.UnitLabel(l.Unit ?? "")) : "";
                        return (name, days + amount, l.DaysLeft <= 0 ? 0xFFDC2626 : 0xFFD97706);
                    }))));
                break;
        }
    }

    /// <summary>
    /// The summary counts every match and the negative ones, but the list shows at most
    /// TsdReportMaterializationLimit rows.
    /// </summary>
    private void RenderStockList()
    {
        _stockHost.Children.Clear();
        var stock = TsdReports.Stock(_ctx.Snapshot.Products(_ctx.Scope), _ctx.Snapshot.StockRows(_ctx.Scope), _query);
        _stockHost.Children.Add(TsdUx.Muted(TasksStrings.StockSummary(stock.Count,
            stock.Count(l => l.Qty < 0))));
        _stockHost.Children.Add(TsdUx.Group("tsd-report-stock-list",
            Lines(stock.Take(TsdReportMaterializationLimit).Select(l => (l.Name,
                LookupUi.Qty(l.Qty, LookupUi.UnitLabel(l.Unit)),
                l.Qty < 0 ? 0xFFDC2626 : 0xFF1F2937)))));
    }

    /// <summary>
    /// Cap on the rows built for the stock list.
    /// </summary>
    private const int TsdReportMaterializationLimit = 500;

    private void SelectReport(Report r)
    {
        _report = r;
        Render();
    }

    private async System.Threading.Tasks.Task LoadStocktakesAsync()
    {
        // With no journal, or when reading it fails with an IO or invalid-operation error, the
        // load continues with an empty record list.
        IReadOnlyList<CommandRecord> all = Array.Empty<CommandRecord>();
        try
        {
            var journal = _ctx.Runtime.Journal;
            if (journal != null) all = await journal.SnapshotAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException)
        {
            all = Array.Empty<CommandRecord>();
        }

        // Open stocktakes come from the client's sessions, and each session id is matched to its
        // queued records in the journal snapshot.
        var open = TsdReports.OpenStocktakes(_ctx.Client.Sessions(_ctx.Who),
            id => TsdReports.Queued(all, id));
        LookupUi.Ui(this, () =>
        {
            // The cache and flag are set on the UI path before rendering, so the report branch
            // finds them ready.
            _stocktakes = open;
            _stocktakesLoaded = true;
            Render();
        });
    }

    /// <summary>
    /// Adds a muted line of text with an automation id, for empty or informational states.
    /// </summary>
    private void Panel(string testId, string text)
    {
        var block = TsdUx.Muted(text);
        AutomationProperties.SetAutomationId(block, testId);
        _body.Children.Add(block);
    }

    /// <summary>
    /// Each tuple becomes a split row with the name on one side and the colored value on the other,
    /// followed by a divider.
    /// </summary>
    private static Controls.StackPanel Lines(IEnumerable<(string Name, string Value, uint Color)> rows)
    {
        var panel = new Controls.StackPanel();
        foreach (var (name, value, color) in rows)
        {
            panel.Children.Add(TsdUx.Split(TsdUx.Text(name, "Garvora.Text.Body"),
                LookupUi.Colored(value, color)));
            panel.Children.Add(TsdUx.Divider());
        }

        return panel;
    }
}
