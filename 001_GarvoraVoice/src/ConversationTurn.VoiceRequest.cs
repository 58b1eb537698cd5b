namespace Garvora.Voice;

/// <summary>
/// A single prior conversation turn. Used to let the server-side LLM tool
/// prompt resolve pronouns and short follow-ups ("estranho", "the second one",
/// "quero esse") against the items named in the previous exchange, instead of
/// requiring every query to be self-contained.
/// </summary>
/// <param name="Role">"user" or "assistant". Mirrors OpenAI-style chat roles.</param>
/// <param name="Content">The turn's text — transcript for user turns, reply for assistant turns.</param>
public sealed record ConversationTurn(string Role, string Content);
