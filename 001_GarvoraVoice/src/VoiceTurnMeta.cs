/*
 * Optional per-turn metadata; every positional parameter defaults to null.
 */
using System.Text.Json.Serialization;

namespace Garvora.Voice;

public sealed record VoiceTurnMeta(
    string? ConversationId = null,
    string? FocusToken = null,
    string? ResponseMode = null);
