/*
 * Finds a sale from another location by receipt number, then refunds the chosen lines and
 * quantities at this till. The page state lives in fields. SearchAsync fills _matches and a status
 * line, and picking a match sets _match and clears the typed quantities. RefundAsync first checks
 * the block, then the refund form, then the approval, before it calls the refund saga. It then
 * searches again so the list shows what is left. Every change ends in Draw, which rebuilds the
 * page from those fields through Render. While the sheet is open, the till's PIN requests are
 * answered from its own PIN box.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Money;
using Garvora.Pos.Money.NetworkReturn;

namespace Garvora.App.Pos;

/// <summary>
/// A return of a purchase made at another location of the network: its receipt found by number among the other
/// locations' sales (<see cref="Garvora.Pos.Controller.PosOrderController.NetworkLookupAsync"/>), the lines and quantity
/// refunded here in cash or by card through the refund saga, unless <see cref="PosNetworkReturn.Block"/> refuses, with a
/// manager's PIN where the operator cannot approve; in <see cref="PosNetworkReturnTexts"/>' words.
/// </summary>
internal sealed class PosNetworkReturnSheet : PosPage
{
    /// <summary>
    /// The texts are picked once from the UI culture when the sheet is built, so a culture change
    /// while it is open does not show.
    /// </summary>
    private readonly PosNetworkReturnTexts _t = PosNetworkReturnTexts.ForLocale(CultureInfo.CurrentUICulture.Name);
    private readonly TextBox _query = new() { MinWidth = 160, Margin = new Thickness(4) };
    private readonly TextBox _reason = new() { MinWidth = 200, Margin = new Thickness(4) };
    private readonly PasswordBox _pin = new() { MinWidth = 100, Margin = new Thickness(4) };
    /// <summary>
    /// The quantity boxes are keyed by line index in the open match's receipt. They are kept across
    /// redraws so that typed text survives Draw, and they are cleared when another match is picked.
    /// </summary>
    private readonly Dictionary<int, TextBox> _qty = [];
    private IReadOnlyList<NetworkMatch> _matches = [];
    private NetworkMatch? _match;
    private ReceiptPayMethod _method = ReceiptPayMethod.Cash;
    /// <summary>
    /// This is the status line under the page; null shows nothing.
    /// </summary>
    private string? _result;

    public PosNetworkReturnSheet(PosMode till) : base(till)
    {
        // The till's previous PIN prompt is kept and put back when the page stops. Until then, any
        // PIN the approval flow asks for is read from _pin without a prompt, so the manager must
        // type it before Refund is pressed.
        var askPin = till.Ports.AskPin;
        till.Ports.AskPin = _ => Task.FromResult<string?>(_pin.Password);
        OnStop(() => till.Ports.AskPin = askPin);
        Draw();
    }

    /// <summary>
    /// This falls back to the unknown-location text when the id is not among the monitor's
    /// locations.
    /// </summary>
    private string NameOf(string locationId) =>
        Till.Monitor.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.DisplayName ?? _t.UnknownLocation;

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text(_t.Title), PosViews.Text(_t.Intro),
            PosViews.Row([PosViews.Text(_t.SearchLabel), _query, PosViews.Button(_t.Search, SearchAsync, Till)]));
        // With a match open, the page shows its lines and refund controls; otherwise it lists the
        // search results, each enabled only while something is left to refund.
        if (_match is { } m)
        {
            var sale = m.Receipt;
            page.Children.Add(PosViews.Text(PosNetworkReturnTexts.Fill(_t.OriginNote, "name", NameOf(m.LocationId))));
            page.Children.Add(PosViews.Text(_t.OriginRules));
            for (var i = 0; i < sale.Items.Count; i++)
            {
                // A line with no entry in Remaining shows the default value of 0 left. For
                // example, a line of quantity 3 would read "0 / 3".
                var left = m.Remaining.GetValueOrDefault(i);
                // The box for line i is created on the first render and reused after that.
                page.Children.Add(PosViews.Row([PosViews.Text($"{sale.Items[i].Name}  {left:0.##} / {sale.Items[i].Qty:0.##}  {sale.Items[i].UnitPrice:0.00}"),
                    _qty.TryGetValue(i, out var box) ? box : _qty[i] = new TextBox { MinWidth = 50, Margin = new Thickness(4) }]));
            }
            // A method button only sets _method and redraws; the chosen one carries a check mark.
            page.Children.Add(PosViews.Row([.. new[] { ReceiptPayMethod.Cash, ReceiptPayMethod.Card }.Select(x =>
                (UIElement)PosViews.Button((x == _method ? "✓ " : "") + x, () => { _method = x; Draw(); })),
                PosViews.Text("Reason"), _reason, PosViews.Text("Manager PIN"), _pin]));
            // Close drops the match but keeps _matches, so the list from the last search comes
            // back.
            page.Children.Add(PosViews.Row([PosViews.Button(_t.Refund, () => RefundAsync(m), Till), PosViews.Button(_t.Close, () => { _match = null; Draw(); })]));
        }
        else
            foreach (var match in _matches)
                page.Children.Add(PosViews.Button(PosNetworkReturnTexts.Fill(PosNetworkReturnTexts.Fill(_t.ReceiptOf, "number",
                        match.Receipt.Number.ToString(CultureInfo.InvariantCulture)), "name", NameOf(match.LocationId))
                    + "  " + (PosNetworkReturn.HasRemaining(match) ? PosNetworkReturnTexts.Fill(_t.RefundedSoFar, "amount", $"{match.Refunded:0.00}") : _t.FullyRefunded),
                    () => { _match = match; _qty.Clear(); _result = null; Draw(); }, PosNetworkReturn.HasRemaining(match)));
        // The status line shows under either view.
        if (_result is { } r) page.Children.Add(PosViews.Text(r));
        return page;
    }

    private async Task SearchAsync()
    {
        // Every location except this till's own, as SearchLocations picks them, is searched, and
        // the current online state is passed along with the ids.
        var here = Till.LocationId;
        var others = PosNetworkReturn.SearchLocations(Till.Monitor.Orders.Locations.Select(l => (l.Id, l.DisplayName)), here);
        // The open match is dropped before the lookup, so the page goes back to the list even when
        // the lookup throws.
        _match = null;
        try
        {
            var found = await Till.Controller.NetworkLookupAsync(here, _query.Text, [.. others.Select(o => o.Id)], Till.Network.IsOnline());
            _matches = found.Matches;
            // Failures come first, then truncation, then an empty result; a complete, non-empty
            // result leaves no status. For example, 2 failures with 5 matches still shows the
            // partial note with the count 2.
            _result = found.Failed.Count > 0 ? PosNetworkReturnTexts.Fill(_t.Partial, "count", found.Failed.Count.ToString(CultureInfo.InvariantCulture))
                : found.Truncated ? _t.Truncated : found.Matches.Count == 0 ? _t.NothingFound : null;
        }
        catch (NetworkLookupFailure f) { _result = PosNetworkReturn.LookupErrorText(_t, f.Reason); }
        // This redraw runs after a success and after a NetworkLookupFailure; any other exception
        // leaves the method before it.
        Draw();
    }

    /// <summary>The typed quantities refunded here through the saga, once the sale may be refunded from this till.</summary>
    private async Task RefundAsync(NetworkMatch m)
    {
        var sale = m.Receipt;
        // The block check sees the online state, the sale, the chosen method and this location's
        // currency, which is null when TillLocation is absent. Any block reason stops here, before
        // the quantities are read.
        if (PosNetworkReturn.Block(Till.Network.IsOnline(), sale, _method, Till.TillLocation?.Currency) is { } block)
        {
            _result = PosNetworkReturn.BlockText(_t, block);
            Draw();
            return;
        }
        // Both recorded refunds and claims on this match count as already taken, so the typed
        // quantities are measured against what truly remains.
        var form = RefundForm.Of(sale, [.. m.Refunds, .. m.Claims], _qty.ToDictionary(q => q.Key, q => q.Value.Text));
        if (!form.CanConfirm(false))
        {
            _result = form.ExceededLine is { } line ? $"Line {line + 1} has less left to refund." : "Enter the quantity to refund.";
            Draw();
            return;
        }
        var op = Till.Controller.ActiveOperator.Value;
        // Permissions come from the active operator when there is one, otherwise from the role of
        // the till's signed-in user.
        var perms = PosPermissions.ForOperator(op?.Role ?? Till.Me.Role, op?.Pos, await Till.Controller.LoadPosPermissionsAsync());
        ReceiptAudit? audit = null;
        if (PosNetworkReturn.NeedsApproval(perms.CanApprove))
        {
            // A null approval ends the refund with a message; a granted one becomes the audit that
            // is handed to the saga.
            if (await Till.Ports.RequestApprovalAsync(ApprovalKind.Refund, PosNetworkReturnTexts.Fill(_t.OriginNote, "name", NameOf(m.LocationId))) is not { } approval)
            {
                _result = "A manager's PIN is needed.";
                Draw();
                return;
            }
            audit = Till.Ports.Audit(approval);
        }
        // A reason that is blank after trimming is sent as null, and the saga runs with no
        // cancellation token.
        var outcome = await Till.Controller.RefundSaleAsync(Till.LocationId, Till.OpenShift.Value?.Id, sale.Id, sale, form.Wanted, form.Full,
            form.HadPriorRefunds, _reason.Text.Trim() is { Length: > 0 } reason ? reason : null, _method, form.Restock, audit, CancellationToken.None);
        // The refund total is shown without its sign, and a fiscal register error is appended when
        // the fiscal step did not succeed.
        var done = $"Refunded {Math.Abs(outcome.Refund.Total):0.00} {sale.Currency}" + (outcome.Fiscal.Ok ? "" : $" (fiscal register: {outcome.Fiscal.Error})");
        // The search runs again so the list shows the new refunded amounts. Because the search
        // sets _result itself, the refund message is written after it so that it stays.
        await SearchAsync();
        _result = done;
        Draw();
    }
}
