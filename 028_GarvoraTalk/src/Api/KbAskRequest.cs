/*
 * Holds the parameters of a knowledge-base question as an immutable record with nullable fields.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garvora.Talk.Api;

public sealed record KbAskRequest
{
    public string? Question { get; init; }
    public string? ChatId { get; init; }
    public string? CollectionId { get; init; }
    public bool? Routing { get; init; }
    /// <summary>
    /// Becomes "voice" only when an initializer leaves it unset. An explicit null stays null.
    /// </summary>
    public string? AnswerStyle { get; init; } = "voice";
    public bool? Tts { get; init; }
    public string? Lang { get; init; }
    public KbAskAudio? Audio { get; init; }
}
