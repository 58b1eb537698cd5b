/*
 * Bundles the callbacks that CameraHttpServer invokes per request: token state, owner data, JSON
 * for recordings, status and config, config apply, restart and live availability. Clip is
 * optional; when it is null, /clip answers 503.
 */
using Garvora.Camera.Clips;
using Garvora.Camera.Data;

namespace Garvora.Camera.Server;

/// What the HTTPS server asks of the rest of the camera.
public sealed class CameraServerHooks
{
    public required Func<ProxyTokenState> ProxyTokens { get; init; }
    public required Func<OwnerProof.Own> Owner { get; init; }
    public required Func<string> RecordingsJson { get; init; }
    public required Func<string> StatusJson { get; init; }
    public required Func<string> ConfigJson { get; init; }
    public required Func<string, string> ApplyConfig { get; init; }
    public required Action Restart { get; init; }
    public required Func<bool> LiveAvailable { get; init; }
    public Func<ClipRequest, ClipQueue.EnqueueResult>? Clip { get; init; }
}
