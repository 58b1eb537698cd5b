using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;

namespace Garvora.App.Pos;

/// <summary>The kitchen's paper after a send: the stations whose printer the till prints for get their tickets over the
/// hardware relay (<see cref="PosKitchenPrints"/>).</summary>
internal sealed partial class PosMode
{
    public PosKitchenPrints KitchenPrints { get; private set; } = null!;

    private void ComposeKitchenPrint(IHardwareCommands relay, string screenId) =>
        KitchenPrints = new PosKitchenPrints(Controller, Monitor, relay, async ct => await Auth.Storage.DownloadTextAsync(
            Auth.Sessions.Brand.DataBucket, PosViewSettingsRepository.KdsPath(await Auth.Sessions.CurrentOwnerIdAsync(ct) ?? ""), ct), screenId);

    /// <summary>"Send to kitchen": the ticket is submitted, and a station ticket that did not print is flashed.</summary>
    public async Task<SubmitResult> SendToKitchenAsync()
    {
        var (sent, printed) = await KitchenPrints.SendAsync(_life.Token);
        _ = printed.ContinueWith(p =>
        {
            if (p.IsFaulted) Ports.Flash("Kitchen ticket: " + p.Exception!.InnerException!.Message);
            else if (p.IsCompletedSuccessfully && p.Result.Contains("failed")) Ports.Flash("A kitchen ticket was not printed.");
        }, TaskScheduler.Default);
        return sent;
    }

    /// <summary>The orders page's "To kitchen": the order is sent and its kitchen tickets printed, as a send from the ticket;
    /// a station ticket that did not print is flashed.</summary>
    public async Task SendOrderToKitchenAsync(OrderSummary o)
    {
        if ((await KitchenPrints.SendOrderAsync(o, _life.Token)).Contains("failed")) Ports.Flash("A kitchen ticket was not printed.");
    }
}
