using Garvora.Pos.Scale;
using Garvora.Pos.Service.PrintQueue;

namespace Garvora.App.Pos;

/// <summary>The till's weigh screen: attached while the till is open, so a tap on an item sold by weight asks for its
/// weight (<see cref="PosWeighSheet"/> over the bridge's scale) instead of adding one.</summary>
internal sealed partial class PosMode
{
    private void ComposeWeigh()
    {
        var scale = new BridgeLinkJobsTransport(BridgeAsync);
        Action<PosWeighRequest> asked = request => Dispatcher.BeginInvoke(() =>
            Show(new PosWeighSheet(this, new PosScaleWeigh(Controller, scale, request))));
        Controller.WeighRequested += asked;
        var attached = Controller.AttachWeighScreen();
        _stop.Add(() =>
        {
            attached.Dispose();
            Controller.WeighRequested -= asked;
        });
    }
}
