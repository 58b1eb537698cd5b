namespace Garvora.Voice;

// Slim view of authentication as the Voice module sees it, so the host
// (or a test harness) wires whichever implementation it has.
public interface IVoiceAuth
{
    /// <summary>
    /// Both are awaited per request, so tokens can be refreshed by the host.
    /// </summary>
    Task<string> ApiBaseAsync(CancellationToken ct = default);
    Task<string> IdTokenAsync(CancellationToken ct = default);
}
