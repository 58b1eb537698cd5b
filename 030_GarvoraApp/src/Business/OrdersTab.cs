/*
 * Builds the orders tab for the selected venue and keeps it live. The constructor wires one
 * controller per kind of action to buttons and starts a poll timer, and each tick may ring again
 * for unanswered arrivals and then reloads. LoadAsync resolves the owner once, refreshes the
 * venue's pause state, loads the history page, and shows each row with its refund and marketplace
 * state. It then feeds the rows to the arrival tracker, which picks out the new orders and decides
 * whether to sound. Every action acknowledges its order with the tracker, runs, writes the outcome
 * to the status text and reloads.
 */
using System.Windows.Controls;
using System.Windows.Threading;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Business.Data;
using Garvora.Business.Notify;
using Garvora.Business.Orders;
using Garvora.Business.Voice;

namespace Garvora.App.Business;

/// <summary>
/// The orders tab: the order history of <see cref="OrdersHistoryRepository"/> at the selected venue, an order refunded
/// (<see cref="RefundController"/>), a marketplace order accepted, rejected or marked ready
/// (<see cref="AggregatorActionsController"/>), the venue paused and resumed (<see cref="StorePauseController"/>), and
/// new orders announced as they arrive (<see cref="OrderArrivalTracker"/> with the arrival sound, the notice of
/// <see cref="PushPresenter"/>).
/// </summary>
internal sealed class OrdersTab : TabPage, IDisposable
{
    private readonly BusinessEnv _env;
    private readonly RepositoryVoiceHost _voice;
    private readonly OrdersHistoryRepository _history;
    private readonly RefundController _refunds;
    private readonly AggregatorActionsController _aggregator;
    private readonly StorePauseController _pause;
    private readonly OrderArrivalTracker _arrivals = new();
    /// <summary>
    /// The poll interval is the tracker's repeat interval, so a repeated ring and a reload happen
    /// on the same beat.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromMilliseconds(OrderArrivalTracker.RepeatIntervalMs) };
    private readonly ComboBox _range = new() { ItemsSource = Enum.GetValues<HistoryRange>(), SelectedIndex = 0 };
    private readonly ComboBox _sound = new() { ItemsSource = ArrivalSoundModes.All, SelectedItem = ArrivalSoundModes.Default };
    private readonly Label _venue = new();
    /// <summary>
    /// Owner id used for refunds. It stays null until it matches the signed-in user, and while it
    /// is null Refund does nothing.
    /// </summary>
    private string? _owner;

    public OrdersTab(BusinessEnv env, AuthServices auth, RepositoryVoiceHost voice)
    {
        _env = env;
        _voice = voice;
        _history = new OrdersHistoryRepository(new SessionOrdersListAuth(auth.Sessions), null, auth.Http);
        // The refund api gets lambdas rather than the value, so it sees the owner id that
        // LoadAsync sets later.
        _refunds = new RefundController(new SessionRefundApi(env, () => _owner is not null, () => _owner ?? ""), env.NowMs);
        _aggregator = new AggregatorActionsController(new SessionAggregatorApi(env), env.NowMs);
        _pause = new StorePauseController(new StorePauseRepository(env), env.Clock);
        Actions.Children.Add(_range);
        Action("Refresh", LoadAsync);
        // One reason field feeds both Reject and the pause, and the lambdas read its text at click
        // time.
        var reason = Field();
        Action("Refund", RefundAsync);
        Action("Accept", () => AggregatorAsync(AggregatorAction.Accept, null));
        Action("Reject", () => AggregatorAsync(AggregatorAction.Reject, reason.Text));
        Action("Ready", () => AggregatorAsync(AggregatorAction.Ready, null));
        Action("Pause venue 30 min", () => Venue(loc => _pause.ApplyAsync(StorePauseCodec.RequestFor(loc, PauseMode.Closed,
            new PauseTerm.CustomTerm(30), new HashSet<PauseChannel>(), 0, reason.Text, DateTimeOffset.Now))));
        Action("Resume venue", () => Venue(loc => _pause.ResumeAsync(loc)));
        Actions.Children.Add(_venue);
        Actions.Children.Add(new Label { Content = "New order sound" });
        Actions.Children.Add(_sound);
        _sound.SelectionChanged += (_, _) => _arrivals.OnModeChanged(SoundMode);
        _poll.Tick += async (_, _) =>
        {
            // The tracker decides whether unhandled arrivals ring again, and the reload follows on
            // every tick either way.
            if (_arrivals.OnTick(SoundMode, _env.NowMs())) Ring();
            await Run(LoadAsync);
        };
        // Polling starts at construction and runs until Dispose stops it.
        _poll.Start();
    }

    private ArrivalSoundMode SoundMode => _sound.SelectedItem is ArrivalSoundMode m ? m : ArrivalSoundModes.Default;

    /// <summary>
    /// If no range is selected the query falls back to Today, and if no venue is selected the
    /// location id is null.
    /// </summary>
    private HistoryQuery Query => new(_range.SelectedItem is HistoryRange r ? r : HistoryRange.Today, _voice.Selected?.Id);

    protected override async Task LoadAsync()
    {
        // The id is cached only when the owner id equals the current user's sub. On a mismatch it
        // stays null, and both lookups run again on the next load.
        _owner ??= await _env.OwnerIdAsync() is { } o && o == await _env.Sessions.CurrentUserSubAsync() ? o : null;
        // The pause entry is refreshed before it is read, so the label reflects the latest state.
        if (_voice.Selected is { } loc) await _pause.RefreshAsync([loc.Id]);
        var pause = _voice.Selected is { } l ? _pause.Entries.GetValueOrDefault(l.Id) : null;
        var said = StorePauseText.ForLocale(_voice.Locale);
        // The label is empty when the venue is neither paused nor failed, and a failure adds the
        // localized failed action and its reason.
        _venue.Content = (pause?.State.Paused == true ? "The venue is paused" : "")
            + (pause?.Failure is { } f ? "  " + StorePauseText.Fill(said.Failed, ("what", said.Action(pause.FailedAction))) + " — " + said.Failure(f) : "");
        var page = (await _history.LoadAsync(Query, _history.WindowFor(Query), null)).Page;
        // Each row line carries any refund state and, for marketplace orders, the applied status
        // or the failure.
        Show(page.Rows, r => $"#{r.OrderNumber}  {r.Status}  {r.Source}  {r.Total:0.00}  {r.CreatedAt}"
            + (_refunds.StateOf(r.OrderId) is { } s ? "  " + s : "")
            + (_aggregator.StateOf(r.OrderId) is { } a ? $"  {a.AppliedStatus ?? a.Failure?.ToString()}" : ""));
        // Arrivals are announced after the rows are shown, so a notice always points at a row
        // already listed.
        Announce(page.Rows);
    }

    /// <summary>The rows fed to the arrival tracker: each new order a notice, the sound as the mode says.</summary>
    private void Announce(IReadOnlyList<HistoryRow> rows)
    {
        // The tracker compares this feed with what it has seen and returns the ids of new orders
        // and whether to ring.
        var step = _arrivals.OnFeed(rows.Select(r => new ArrivalEntry(r.OrderId, r.Status, r.ItemsCount, r.Total)), SoundMode, _env.NowMs());
        foreach (var id in step.Arrived)
        {
            // Ids are matched without regard to case.
            var row = rows.First(r => string.Equals(r.OrderId, id, StringComparison.OrdinalIgnoreCase));
            // A non-numeric order number is passed to the alert as 0.
            var wire = BusinessPush.FromOrderAlert(row.OrderId, int.TryParse(row.OrderNumber, out var n) ? n : 0, row.LocationId,
                row.ItemsCount, row.Total);
            // Each notice overwrites the status, so when several orders arrive the last one stays
            // visible.
            if (PushPresenter.Present(wire, new NotifyLabels()) is { } notice) Status.Text = $"{notice.Title}: {notice.Body}";
        }
        // The sound plays at most once per feed, however many orders arrived.
        if (step.Ring) Ring();
    }

    private static void Ring() => System.Media.SystemSounds.Exclamation.Play();

    private async Task RefundAsync()
    {
        // With no selection or no confirmed owner id, the refund is skipped without a message.
        if (Selected<HistoryRow>() is not { } row || _owner is null) return;
        _arrivals.Acknowledge(row.OrderId);
        // Falls back to the GEL currency code when no venue is selected.
        var currency = _voice.Selected?.Currency ?? "GEL";
        // The whole order total is refunded. The amount is the total in minor units, and it is
        // also passed as the remaining amount and twice into the operation id.
        var amount = Refunds.ToMinor(row.Total, currency);
        var failure = await _refunds.RunAsync(new RefundRequest(_owner, row.LocationId, row.Domain, row.OrderId,
            Refunds.OpId(row.OrderId, amount, amount), amount, "refund", RemainingBefore: amount, Currency: currency));
        Status.Text = failure is { } f ? "Refund failed: " + f : "Refunded";
        // Reloading shows the refund state on the row.
        await LoadAsync();
    }

    private async Task AggregatorAsync(AggregatorAction action, string? reason)
    {
        if (Selected<HistoryRow>() is not { } row) return;
        // Only orders whose source maps to a marketplace channel can take these actions. Other
        // orders are not acknowledged.
        if (AggregatorActions.ChannelOf(row.Source) is not { } channel) { Status.Text = "Not a marketplace order"; return; }
        _arrivals.Acknowledge(row.OrderId);
        // The row's current status is handed to the controller along with the request.
        var failure = await _aggregator.RunAsync(new AggregatorRequest(channel, row.LocationId, row.OrderId, action, Reason: reason), row.Status);
        Status.Text = failure is { } f ? $"{action} failed: {f}" : $"{action} sent";
        await LoadAsync();
    }

    /// <summary>
    /// Runs a venue action for the selected location and then reloads; without a selection nothing
    /// happens.
    /// </summary>
    private async Task Venue(Func<string, Task> run)
    {
        if (_voice.Selected is not { } loc) return;
        await run(loc.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Stopping the timer ends the ticks that would otherwise keep reloading.
    /// </summary>
    public void Dispose() => _poll.Stop();
}
