/*
 * Builds a sheet of the venue's recent callers and turns a picked caller into a new ticket. The
 * constructor draws a loading message and starts LoadAsync in the background, and LoadAsync
 * redraws once the journal's answer and every caller's identity are in. Render reads _calls and
 * _result only. Each row's mode buttons lead to Start, which links the call to the ticket it
 * opens.
 */
using System.Windows;
using Garvora.Pos.Host;
using Garvora.Pos.Service.LastCaller;

namespace Garvora.App.Pos;

/// <summary>
/// The venue's callers of the last hours from the call center's journal (<see cref="LastCallerClient.LiveAsync"/>,
/// ranked by <see cref="PosCaller.Candidates"/>), each with the name and orders the venue knows for the number
/// (<see cref="LastCallerClient.IdentityAsync"/>); a caller picked starts a new ticket in the chosen mode
/// (<see cref="PosCaller.Modes"/>) named after the caller, linked to the call (<see cref="CallerLinks"/>) so that the
/// order it becomes is the call's outcome. A refused or unreachable journal is shown.
/// </summary>
internal sealed class PosLastCallerSheet : PosPage
{
    private readonly LastCallerTexts _t = LastCallerTexts.ForLocale("en");
    private IReadOnlyList<(CallerCandidate Call, CallerIdentity? Who)> _calls = [];
    /// <summary>
    /// The message shown above the rows. It stays null when calls loaded and at least one row
    /// remains.
    /// </summary>
    private string? _result;

    public PosLastCallerSheet(PosMode till) : base(till)
    {
        _result = _t.Loading;
        Draw();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        var outcome = await Till.CallsAsync();
        // A failed load does not clear _calls, so a failed retry shows the message above the rows
        // of the last good load.
        _result = outcome switch
        {
            CallerLiveOutcome.NoJournal => _t.NoJournal,
            CallerLiveOutcome.Unavailable => _t.LoadFailed,
            _ => null,
        };
        if (outcome is CallerLiveOutcome.Done done)
        {
            var calls = PosCaller.Candidates(done.Calls, DateTimeOffset.UtcNow, keepCallId: CallerLinks.Of(Till.Controller).Current?.CallId);
            var rows = new List<(CallerCandidate, CallerIdentity?)>();
            // Identities are looked up one at a time, and nothing is redrawn until all of them
            // have answered. LastCaller is assumed to be composed.
            foreach (var c in calls) rows.Add((c, await Till.LastCaller!.IdentityAsync(Till.LocationId, c.Phone)));
            _calls = rows;
            if (rows.Count == 0) _result = _t.Empty;
        }
        Draw();
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        // Both the till's option and the current ticket's view must allow the order type before
        // Modes is told it may offer a choice.
        var modes = PosCaller.Modes(TakingScreenOptions.Pos.OrderType && t.View.ShowOrderTypeToggle);
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.PcIntro));
        if (_result is { } result) page.Children.Add(PosViews.Text(result));
        foreach (var (call, who) in _calls)
        {
            var ago = PosCaller.MinutesAgo(call.StartedAt, DateTimeOffset.UtcNow);
            // Null and empty parts are dropped, so no double separators appear. An unknown caller
            // shows the phone, the first-call text and the time.
            var line = string.Join("  ", new[]
            {
                call.Phone, who?.Name, who is { TotalOrders: > 0 } w ? LastCallerTexts.Fill(_t.OrdersCount, "n", w.TotalOrders.ToString()) : _t.FirstCall,
                call.Active ? _t.Live : ago == 0 ? _t.JustNow : LastCallerTexts.Fill(_t.MinutesAgo, "n", ago.ToString()),
                call.Line is { } l ? LastCallerTexts.Fill(_t.Line, "line", l) : null,
                call.ClaimedByName is { } by ? LastCallerTexts.Fill(_t.TakenBy, "name", by) : null,
                call.Ordered ? _t.Ordered : null,
            }.Where(s => !string.IsNullOrEmpty(s)));
            page.Children.Add(PosViews.Row([
                PosViews.Text(line),
                .. modes.Select(mode => (UIElement)PosViews.Button(mode switch
                {
                    CallerTicketMode.Pickup => _t.ModePickup,
                    CallerTicketMode.Delivery => _t.ModeDelivery,
                    _ => _t.ModeAttach,
                }, () => Start(call, who, mode))),
            ]));
        }
        page.Children.Add(PosViews.Row([
            PosViews.Button(_t.Retry, LoadAsync, Till),
            PosViews.Button(_t.Close, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return page;
    }

    private void Start(CallerCandidate call, CallerIdentity? who, CallerTicketMode mode)
    {
        // If no new ticket can be opened, nothing is named or linked.
        if (!Till.Taking.NewTicket()) return;
        // Only pickup sets the order type here; the other modes keep the new ticket's default.
        if (mode == CallerTicketMode.Pickup) Till.Controller.SelectOrderType("pickup");
        // A caller without a known name is named by the phone number.
        var name = who?.Name ?? call.Phone;
        Till.Controller.SetTabName(name);
        CallerLinks.Of(Till.Controller).Start(call.CallId, Till.LocationId);
        Till.Ports.Flash(LastCallerTexts.Fill(_t.StartedToast, "name", name));
        Till.Show(new PosTakingPage(Till));
    }
}
