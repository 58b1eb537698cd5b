namespace Garvora.Voice;

/// <summary>
/// Port to the voice backend: sends a transcript or recorded audio together
/// with context and conversation history, and returns the parsed command.
/// </summary>
public interface IVoiceRepository
{
    /// <summary>
    /// History lets the backend resolve follow-up phrases against earlier turns.
    /// </summary>
    Task<VoiceCommand> SendTextAsync(string transcript, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default);

    /// <summary>
    /// Used when no recognizer is available and the listener received raw audio instead.
    /// </summary>
    Task<VoiceCommand> SendAudioAsync(string audioBase64, string mimeType, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default);
}
