namespace Garvora.Tsd.Marking;

/// <summary>
/// The outcome of one step of a marking screen: what to say. <see cref="Error"/> picks the voice
/// (error versus hint).
/// </summary>
public sealed record MarkingMessage(MarkingMessageKind Kind, string? Arg = null, int Count = 0,
    bool Error = true);
