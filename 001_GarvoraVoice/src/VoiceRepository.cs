using System.Text.Json;
using Garvora.Core.Json;
using Garvora.Core.Net;
using Garvora.Core.Support;
using Garvora.UiPersonalization;

namespace Garvora.Voice;

/// <summary>
/// Calls the voice-assistant with a spoken sentence or a recorded audio, and gives back what it
/// should do. Uses the app's shared <see cref="GarvoraHttpClient"/>. Throws <see cref="VoiceException"/>
/// when it can't call, with the error code set for the call screen to show. The speaking part doesn't
/// go through this: it's local TTS.
/// </summary>
public sealed class VoiceRepository(IVoiceAuth auth, HttpClient http, ICoreLog? log = null) : IVoiceRepository, IVoiceInputReplies
{
    private readonly IVoiceAuth _auth = auth;
    private readonly GarvoraHttpClient _http = new(http, HttpRetryPolicy.None, log: log ?? NullCoreLog.Instance,
        // An assistant call is always intentional, so it waits long enough to collect; never retried.
        timeout: VoiceConstants.CallTimeout);
    private readonly ICoreLog _log = log ?? NullCoreLog.Instance;

    public Task<VoiceCommand> SendTextAsync(string transcript, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default) =>
        PostAsync(BuildRequest(ctx, history, InputForms) with { Transcript = Truncate(transcript, 400) }, ct);

    public Task<VoiceCommand> SendAudioAsync(string audioBase64, string mimeType,
        IVoiceContextProvider ctx, IReadOnlyList<ConversationTurn> history, CancellationToken ct = default) =>
        PostAsync(BuildRequest(ctx, history, InputForms) with { Audio = audioBase64, MimeType = mimeType }, ct);

    /// <summary>The input-forms setting from Settings, sent on every call; <c>null</c> leaves it unset.
    /// Mutable so the UI can set it after it picks up the settings.</summary>
    public int? InputForms { get; set; }

    public Task<VoiceCommand> SendInputReplyAsync(InputReply reply, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default) =>
        PostAsync(BuildReplyRequest(BuildRequest(ctx, history, InputForms), reply), ct);

    /// <summary>Puts a reply onto a request. The reply is parsed into a document the request can carry,
    /// so what goes over the wire is exactly what the lambda turns back into a reply.</summary>
    internal static VoiceRequest BuildReplyRequest(VoiceRequest request, InputReply reply) => request with
    {
        InputReply = JsonDocument.Parse(PrefJson.Write(reply.ToJson())).RootElement.Clone(),
        // A reply is how a question is answered, so the UI that asked is by definition there.
        InputForms = request.InputForms ?? 1,
    };

    /// <summary>Puts the app's current context together for the request. Internal, so the tests can check it.
    /// <paramref name="inputForms"/> is the conversation's Settings, sent on every call.</summary>
    internal static VoiceRequest BuildRequest(IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, int? inputForms = null) => new()
    {
        InputForms = inputForms,
        MenuData = [.. ctx.MenuData()],
        Locations = [.. ctx.Locations()],
        Locale = ctx.Locale(),
        CurrentPage = ctx.CurrentPage(),
        ConversationHistory = [.. history.TakeLast(5)],
        AppContext = ctx.AppContext(),
    };

    /// <summary>
    /// The token is fetched first, so without one no URL is built and no request is sent.
    /// </summary>
    private async Task<VoiceCommand> PostAsync(VoiceRequest request, CancellationToken ct)
    {
        string? token;
        // Any failure looking up the token counts as not signed in. Cancellation is still passed
        // through to the caller.
        try { token = await _auth.IdTokenAsync(ct).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException) { token = null; }
        if (string.IsNullOrEmpty(token))
            throw new VoiceException(VoiceException.NotSignedIn);

        // Trimming the trailing '/' keeps a base ending in a slash from producing
        // "//voice-assistant".
        var url = (await _auth.ApiBaseAsync(ct).ConfigureAwait(false)).TrimEnd('/') + "/voice-assistant";

        HttpResult result = await _http.PostJsonAsync(url, request, bearer: token, ct: ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            // Only the first 200 characters of the body are logged, so a large error page doesn't
            // flood the log.
            _log.Warn("voice", $"лямбда {result.StatusCode}: {Truncate(result.Text, 200)}");
            throw new VoiceException(VoiceException.Backend(result.StatusCode));
        }

        // Only JsonException becomes BadResponse. Any other exception from deserializing reaches
        // the caller unchanged.
        try { return GarvoraJson.Deserialize<VoiceCommand>(result.Body); }
        catch (JsonException e)
        {
            _log.Warn("voice", $"непонятный ответ: {Truncate(result.Text, 200)}");
            throw new VoiceException(VoiceException.BadResponse, e);
        }
    }

    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
