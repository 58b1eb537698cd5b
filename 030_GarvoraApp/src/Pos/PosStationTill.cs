using System.Windows;
using System.Windows.Controls;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Sync;
using Garvora.Sync.Autonomy;

namespace Garvora.App.Pos;

/// <summary>
/// The till a dormant account opens from the start, for the operator who unlocked the station: what works without
/// the owner's sign-in — the shift through the journal (its commands signed by the station for the operator, sent
/// when the cloud is back) and the offline order queue — and what needs the cloud, said on the page.
/// </summary>
internal sealed class PosStationTill : ContentControl
{
    private readonly PosStation _station;
    private readonly SyncRuntime _sync;
    private readonly ShiftJournal _shifts;
    private readonly OfflineOrderQueue _offline;
    private readonly Action _locked;
    private readonly TextBox _amount = new() { MinWidth = 100, Margin = new Thickness(4), Text = "0" };
    private string? _shiftId;
    private string? _result;

    public PosStationTill(PosStation station, SyncRuntime sync, ShiftJournal shifts, OfflineOrderQueue offline, Action locked)
    {
        _station = station;
        _sync = sync;
        _shifts = shifts;
        _offline = offline;
        _locked = locked;
        Draw();
    }

    private void Draw()
    {
        var location = _station.State.LocationId;
        var status = _sync.Status;
        Content = PosViews.Column(
            PosViews.Text($"Operator: {_station.Session?.Name} · location {location}"),
            PosViews.Button("Lock", () =>
            {
                _station.Lock();
                _locked();
            }),
            PosViews.Row([PosViews.Text(_shiftId is null ? "Opening float" : "Counted cash"), _amount,
                _shiftId is null
                    ? PosViews.Button("Open shift", () => Journal(_shifts.OpenAsync(location, Amount(), null), open: true))
                    : PosViews.Button("Close shift", () => Journal(_shifts.CloseAsync(location, _shiftId, Amount(), null), open: false))]),
            PosViews.Text($"Waiting to be sent: {status.Waiting} commands, {_offline.Count.Value} offline orders"),
            PosViews.Text(_result ?? ""),
            PosViews.Text("Orders, the menu, the hall, card payments and the reports need the cloud: sign in with the venue's account to open them."));
    }

    /// <summary>The amount as typed when the button is pressed.</summary>
    private double Amount() => double.TryParse(_amount.Text, out var a) ? a : 0;

    /// <summary>A shift command journaled (signed for the operator); an open's local shift id is kept for its close.</summary>
    private async void Journal(Task<ShiftJournal.Result> command, bool open)
    {
        var (op, said) = await command switch
        {
            ShiftJournal.Result.Applied a => (a.OperationId, "Done"),
            ShiftJournal.Result.Pending p => (p.OperationId, "Journaled; it is sent when the cloud is back"),
            ShiftJournal.Result.Failed f => (null, "Refused: " + f.Code),
            _ => (null, ""),
        };
        _result = said;
        if (op is not null) _shiftId = open ? ShiftJournal.LocalShiftId(op) : null;
        await _offline.RefreshAsync();
        Draw();
    }
}
