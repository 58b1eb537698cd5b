using Garvora.Core.Net;
using Garvora.Sync;

namespace Garvora.App.Pos;

/// <summary>
/// The till's network state: the OS's, and the backend's as the cloud socket sees it. The socket reconnects on its
/// own, so it is connected again once the backend answers.
/// </summary>
internal sealed class PosBackendSignals : INetworkSignals, IDisposable
{
    private readonly GarvoraWebSocketClient _ws;

    public PosBackendSignals(GarvoraWebSocketClient ws)
    {
        _ws = ws;
        SystemNetworkSignals.Instance.Changed += OnChanged;
        ws.StateChanged += _ => OnChanged();
    }

    public bool IsAvailable => SystemNetworkSignals.Instance.IsAvailable && _ws.State is WsState.Connected or WsState.AuthFailed;

    public event Action? Changed;

    private void OnChanged() => Changed?.Invoke();

    public void Dispose() => SystemNetworkSignals.Instance.Changed -= OnChanged;
}
