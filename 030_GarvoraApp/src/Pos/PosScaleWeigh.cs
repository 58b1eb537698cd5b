using System.Net.Http;
using Garvora.Pos.Controller;
using Garvora.Pos.Scale;
using Garvora.Pos.Service.PrintQueue;

namespace Garvora.App.Pos;

/// <summary>
/// One weighing of an item sold by weight (<see cref="PosWeighRequest"/>): the bridge's scale read
/// (<c>GET /scale/weight</c>, <see cref="ScaleRead"/>) and its device list (<c>GET /api/devices</c>,
/// <see cref="ScaleRoster"/>) fed to <see cref="PosWeighSession"/>, and the weight confirmed on the ticket
/// (<see cref="PosOrderController.ConfirmWeigh"/>), from the scale or typed in.
/// </summary>
internal sealed class PosScaleWeigh(PosOrderController controller, IBridgeJobsTransport bridge, PosWeighRequest request)
{
    private long _rosterAt = long.MinValue;

    public PosWeighRequest Request => request;

    public PosWeighSession Session { get; } = new() { Auto = PosWeighDevicePrefs.LoadAuto() };

    public static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Reads the scale, and the device list every <see cref="PosWeighSession.RosterMs"/>.</summary>
    public async Task ReadAsync(CancellationToken ct = default)
    {
        var weight = await bridge.SendAsync(HttpMethod.Get, "/scale/weight", ct);
        Session.OnRead(weight is { } w ? ScaleRead.FromHttp(w.Status, w.Body) : new ScaleRead.NoBridge("bridge"), NowMs);
        if (NowMs - _rosterAt < PosWeighSession.RosterMs) return;
        _rosterAt = NowMs;
        if (await bridge.SendAsync(HttpMethod.Get, "/api/devices", ct) is { } roster)
            Session.OnRoster(ScaleRoster.ScaleState(roster.Status, roster.Body)!);
    }

    /// <summary>The scale's stable weight put on the ticket; false when there is none or the ticket refused it.</summary>
    public bool ConfirmScale() => Session.ConfirmKg(NowMs) is { } kg && controller.ConfirmWeigh(request, kg);

    /// <summary>A typed weight (kg) put on the ticket; false when it is no weight or the ticket refused it.</summary>
    public bool ConfirmTyped(string text) => PosWeighInput.ParseKg(text) is { } kg && controller.ConfirmWeigh(request, kg);

    /// <summary>The automatic confirm, once the scale has held a steady weight long enough.</summary>
    public bool ConfirmDue() => Session.AutoDue(NowMs) is { } kg && controller.ConfirmWeigh(request, kg);
}
