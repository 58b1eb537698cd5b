/*
 * Sends a voice request to the backend's /voice-assistant endpoint and turns the reply into a
 * VoiceCommand. Both send methods build the same request from the context provider and the last
 * five history turns, add a transcript or an audio payload, and pass it to one private post
 * routine. That routine requires a non-empty ID token, posts JSON without retries, and turns a
 * failed status or an unreadable body into a VoiceException with a short code.
 */
namespace Garvora.Voice;

using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Core.Support;

/// <summary>
/// Обращение к голосовой лямбде: POST /voice-assistant → <see cref="VoiceCommand"/>.
/// </summary>
public sealed class VoiceRepository : IVoiceRepository
{
    private readonly IVoiceAuth _auth;
    private readonly GarvoraHttpClient _http;
    private readonly ICoreLog _log;

    public VoiceRepository(IVoiceAuth auth, HttpClient http, ICoreLog? log = null)
    {
        _auth = auth;
        _log = log ?? NullCoreLog.Instance;
        // Повторов не делаем: лямбда выполняет действие на бэкенде, и слепой повтор мог бы его сделать дважды.
        _http = new GarvoraHttpClient(http, HttpRetryPolicy.None, log: _log, connectTimeout: VoiceConstants.CallTimeout);
    }

    /// <summary>
    /// The transcript is cut to its first 400 characters, so a 450-character phrase loses its last
    /// 50.
    /// </summary>
    public Task<VoiceCommand> SendTextAsync(string transcript, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default)
        => PostAsync(BuildRequest(ctx, history) with { Transcript = Truncate(transcript, 400) }, ct);

    public Task<VoiceCommand> SendAudioAsync(string audioBase64, string mimeType, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default)
        => PostAsync(BuildRequest(ctx, history) with { Audio = audioBase64, MimeType = mimeType }, ct);

    /// <summary>
    /// TakeLast(5) keeps only the final five entries of the history. With three turns all three are
    /// sent, and with none the list is empty.
    /// </summary>
    internal static VoiceRequest BuildRequest(IVoiceContextProvider ctx, IReadOnlyList<ConversationTurn> history)
        => new()
        {
            MenuData = ctx.MenuData().ToList(),
            Locations = ctx.Locations().ToList(),
            Locale = ctx.Locale(),
            CurrentPage = ctx.CurrentPage(),
            ConversationHistory = history.TakeLast(5).ToList(),
            AppContext = ctx.AppContext(),
        };

    private async Task<VoiceCommand> PostAsync(VoiceRequest request, CancellationToken ct)
    {
        string? token;
        // Any failure to get the token, except cancellation, counts as being signed out, so the
        // caller sees NotSignedIn instead of the raw error.
        try { token = await _auth.IdTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { token = null; }
        if (string.IsNullOrEmpty(token))
            throw new VoiceException(VoiceException.NotSignedIn);

        // Trailing slashes are trimmed so that a base address ending in '/' does not produce
        // '//voice-assistant'.
        var url = $"{(await _auth.ApiBaseAsync(ct).ConfigureAwait(false)).TrimEnd('/')}/voice-assistant";

        // Сообщения об ошибках здесь — технические, для диагностики; на экран идут только готовые локализованные тексты.
        var result = await _http.PostJsonAsync(url, request, token, null, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            _log.Warn("voice", $"лямбда {result.StatusCode}: {Truncate(result.Text, 200)}");
            // The code is "backend_" followed by the status, so a 503 gives backend_503.
            throw new VoiceException(VoiceException.Backend(result.StatusCode));
        }

        try { return GarvoraJson.Deserialize<VoiceCommand>(result.Body); }
        catch (JsonException e)
        {
            _log.Warn("voice", $"непонятный ответ: {Truncate(result.Text, 200)}");
            throw new VoiceException(VoiceException.BadResponse, e);
        }
    }

    private static string Truncate(string s, int max)
        => s.Length > max ? s[..max] : s;
}
