using Garvora.UiPersonalization;

namespace Garvora.Voice;

/// <summary>
/// A repository that can carry the answer to an input form the assistant asked for, and the
/// input-forms setting sent on every call.
/// </summary>
public interface IVoiceInputReplies
{
    /// <summary>1 or more turns input forms on; null leaves them off.</summary>
    int? InputForms { get; set; }

    Task<VoiceCommand> SendInputReplyAsync(InputReply reply, IVoiceContextProvider ctx,
        IReadOnlyList<ConversationTurn> history, CancellationToken ct = default);
}
