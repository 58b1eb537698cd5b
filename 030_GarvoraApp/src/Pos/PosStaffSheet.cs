/*
 * Signs ticket lines with an employee, or takes the signature off. The scope is either all lines
 * or one line id. On each render, the target lines are worked out from the current taking state,
 * and a summary counts providers and sellers by the menu item's type. Employees are loaded once in
 * the background; "Loading" shows until the list arrives, and a failed load leaves an empty list
 * and shows the error. Candidates are filtered by the query on every keystroke. The sheet redraws
 * whenever the taking state changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Garvora.Core.Models;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking.LineStaff;

namespace Garvora.App.Pos;

/// <summary>
/// Who did a line (<see cref="PosLineStaff"/>): one line or the whole ticket, the location's active employees
/// searched by name (the signed-in operator first as "me"), and the one picked signs the lines as provider or seller
/// (<see cref="PosOrderController.AssignLineStaffAsync"/>); Remove takes the signature off.
/// </summary>
internal sealed class PosStaffSheet : PosPage
{
    private readonly PosLineStaffTexts _texts = new();
    private readonly TextBox _query = new() { MinWidth = 160, Margin = new Thickness(4) };
    private IReadOnlyList<EmployeeEntry>? _employees;
    /// <summary>
    /// Either PosLineStaff.All or the id of a single line picked from the ticket.
    /// </summary>
    private string _route = PosLineStaff.All;
    private string? _result;

    public PosStaffSheet(PosMode till) : base(till)
    {
        Listen(till.Controller.Taking);
        // Every keystroke redraws, so the candidate filter follows the query live.
        _query.TextChanged += (_, _) => Draw();
        _ = LoadAsync();
        Draw();
    }

    private async Task LoadAsync()
    {
        try { _employees = await Till.Employees(CancellationToken.None); }
        catch (Exception ex) { _employees = []; _result = ex.Message; }
        // Draw goes through the dispatcher once the list or the error has been set.
        await Dispatcher.InvokeAsync(Draw);
    }

    protected override UIElement Render()
    {
        var t = Till.Controller.Taking.Value;
        var targets = PosLineStaff.Targets(t.Lines, _route, PosLineStaff.IsActive);
        // Each line's role comes from its menu item's type; a line with no matching menu item
        // passes an empty type.
        var summary = PosLineStaff.Summary(t.Lines, targets, l => PosLineStaff.Role(l, Till.Controller.MenuItem(l.ItemId)?.ItemType ?? ""));
        var sheet = PosViews.Column(PosViews.Text(_texts.Title),
            PosViews.Row([PosViews.Button((_route == PosLineStaff.All ? "✓ " : "") + _texts.ScopeAll, () => { _route = PosLineStaff.All; Draw(); }),
                PosLinePick.Lines(t, _route, id => { _route = id; Draw(); })]),
            PosViews.Text(PosLineStaffTexts.Fill(_texts.TargetsProviders, "n", $"{summary.Providers}") + "  " +
                PosLineStaffTexts.Fill(_texts.TargetsSellers, "n", $"{summary.Sellers}")),
            PosViews.Row([PosViews.Text(_texts.Search), _query]));
        if (_employees is null) sheet.Children.Add(PosViews.Text(_texts.Loading));
        else
        {
            var candidates = PosLineStaff.Filter(PosLineStaff.Candidates(_employees, t.Location?.Id, CultureInfo.CurrentCulture,
                [(Till.Me.Sub, Till.Me.Name)]), _query.Text);
            if (candidates.Count == 0) sheet.Children.Add(PosViews.Text(_texts.None));
            sheet.Children.Add(PosViews.Row(candidates.Select(c => (UIElement)PosViews.Button(
                (c.Sub == Till.Me.Sub ? _texts.Me + ": " : "") + c.Name + (c.Master ? $" ({_texts.MasterTag})" : ""),
                () => AssignAsync(targets, c.Sub, c.Name), Till, targets.Count > 0))));
        }
        if (_result is not null) sheet.Children.Add(PosViews.Text(_result));
        sheet.Children.Add(PosViews.Row([
            PosViews.Button(_texts.Clear, () => AssignAsync(targets, null, null), Till, summary.Assigned.Count > 0),
            PosViews.Button(_texts.Close, () => Till.Show(new PosTakingPage(Till))),
        ]));
        return sheet;
    }

    private async Task AssignAsync(IReadOnlySet<string> targets, string? sub, string? name)
    {
        // Done reports the count of target lines; PartlyPaid blocks the change; Nothing shows the
        // empty notice only when the summary counts no target lines. Any other result shows the
        // taking error, or the connection message.
        _result = await Till.Controller.AssignLineStaffAsync(targets, sub) switch
        {
            LineStaffApplyResult.Done => sub is null
                ? PosLineStaffTexts.Fill(_texts.Cleared, "n", $"{targets.Count}")
                : PosLineStaffTexts.Fill(PosLineStaffTexts.Fill(_texts.Assigned, "name", name ?? sub), "n", $"{targets.Count}"),
            LineStaffApplyResult.PartlyPaid => _texts.BlockedPaid,
            LineStaffApplyResult.Nothing => PosLineStaff.Summary(Till.Controller.Taking.Value.Lines, targets, _ => LineStaffRole.Seller).Count == 0
                ? _texts.BlockedEmpty : null,
            _ => Till.Controller.Taking.Value.Error ?? "Not saved — check the connection.",
        };
        Draw();
    }
}
