using System.Windows;
using Garvora.Pos.Offline;

namespace Garvora.App.Pos;

/// <summary>
/// The till's offline queue (<see cref="OfflineOrderQueue"/>): the orders written while the backend was away, each
/// with its offline number, tries and last error or quarantine, and Send now, which drains the queue as order signals
/// (<see cref="PosMode.DrainOfflineAsync"/>) and tells what was delivered and what still waits.
/// </summary>
internal sealed class PosOfflineQueuePage : PosPage
{
    private IReadOnlyList<PendingOrder>? _orders;
    private string? _note;

    public PosOfflineQueuePage(PosMode till) : base(till)
    {
        Listen(till.Offline.Count);
        Draw();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            await Till.Offline.RefreshAsync();
            _orders = await Till.Offline.SnapshotAsync();
        }
        catch (Exception ex) { Till.Ports.Flash(ex.Message); }
        Draw();
    }

    protected override UIElement Render()
    {
        var page = PosViews.Column(PosViews.Text($"{Till.Offline.Count.Value} orders wait to be sent"
            + (Till.Offline.Quarantined.Value > 0 ? $", {Till.Offline.Quarantined.Value} set aside" : "")));
        if (_note is { } note) page.Children.Add(PosViews.Text(note));
        if (_orders is null) page.Children.Add(PosViews.Text("Loading the queue…"));
        else
            foreach (var o in _orders)
                page.Children.Add(PosViews.Text($"{o.OfflineRef}  {DateTimeOffset.FromUnixTimeMilliseconds(o.CreatedAtMs).ToLocalTime():HH:mm}"
                    + (o.CreateDelivered ? "  (sent, payment waits)" : "") + (o.Attempts > 0 ? $"  tries {o.Attempts}" : "")
                    + ((o.Quarantine ?? o.LastError) is { } why ? "  " + why : "")));
        page.Children.Add(PosViews.Row([
            PosViews.Button("Send now", async () =>
            {
                var r = await Till.DrainOfflineAsync();
                _note = $"Sent {r.Delivered}, waiting {r.Remaining}" + (r.Quarantined > 0 ? $", set aside {r.Quarantined}" : "");
                await LoadAsync();
            }, Till, Till.Network.IsOnline() && _orders is { Count: > 0 }),
            PosViews.Button("Close", () => Till.Show(new PosTakingPage(Till))),
        ]));
        return page;
    }
}
