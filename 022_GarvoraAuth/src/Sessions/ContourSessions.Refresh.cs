using Garvora.Auth.Aws;
using Garvora.Auth.Net;
using Garvora.Auth.Tokens;
using Garvora.Auth.Yc;
using Garvora.Core.Support;

namespace Garvora.Auth.Sessions;

public sealed partial class ContourSessions
{
    /// <summary>
    /// Refreshes an added contour's slot through the cloud port, one refresh per contour at a time.
    /// A terminal refusal erases the slot; a network failure or throttling pauses the contour
    /// (<see cref="NetworkPauseMs"/> / <see cref="ThrottlePauseMs"/>). Any failure gives null.
    /// </summary>
    private async Task<AuthTokens?> RefreshSlotAsync(string contour, AuthTokens slot, CancellationToken ct)
    {
        var gate = _gates.GetOrAdd(contour, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_pausedUntil.TryGetValue(contour, out var until) && _nowMs() < until) return null;
            var fresh = (await _port.RefreshAsync(slot, ct).ConfigureAwait(false)).KeepingSessionLabelsOf(slot);
            SaveSlot(contour, fresh);
            _pausedUntil.TryRemove(contour, out _);
            return fresh;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (IsTerminal(e)) ClearSlot(contour);
            else if (AuthHttp.IsNetwork(e)) _pausedUntil[contour] = _nowMs() + NetworkPauseMs;
            else if (e is CognitoApiException { ErrorType: "TooManyRequestsException" or "LimitExceededException" }
                     or YcAuthException { Code: "too_many_requests" })
                _pausedUntil[contour] = _nowMs() + ThrottlePauseMs;
            _log.Info("auth", $"доп. контур {contour}: обновление не прошло ({AuthGateway.Describe(e)})");
            return null;
        }
        finally
        {
            gate.Release();
        }
    }
}
