/*
 * Two immutable records for assistant messages: the dialog's current focus, and an action the
 * client cannot perform plus where to open it instead. Init-only properties are set once, through
 * an object initializer or a with-expression.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Garvora.Voice;

public sealed record DialogFocusPublic
{
    public string? Section { get; init; }
    public string? Action { get; init; }
    public string? Operation { get; init; }
    public string? Scope { get; init; }
    public string? Entity { get; init; }
    public List<string>? Fields { get; init; }
    public string? Units { get; init; }
    public List<string>? Inherited { get; init; }
    /// <summary>
    /// Unlike the nullable members, Reset and IdleTurns default to false and 0 when left unset.
    /// </summary>
    public bool Reset { get; init; }
    public int IdleTurns { get; init; }
}

public sealed record ClientUnsupportedInfo
{
    /// <summary>
    /// Explicit names fix the camelCase JSON keys. Non-null strings default to empty, and OpenIn
    /// defaults to web_admin.
    /// </summary>
    [JsonPropertyName("requestedAction")] public string RequestedAction { get; init; } = "";
    [JsonPropertyName("requestedPage")] public string? RequestedPage { get; init; }
    [JsonPropertyName("requestedIntent")] public string? RequestedIntent { get; init; }
    [JsonPropertyName("surface")] public string Surface { get; init; } = "";
    [JsonPropertyName("appContext")] public string AppContext { get; init; } = "";
    [JsonPropertyName("reason")] public string Reason { get; init; } = "";
    [JsonPropertyName("openIn")] public string OpenIn { get; init; } = "web_admin";
    [JsonPropertyName("page")] public string? Page { get; init; }
    [JsonPropertyName("link")] public string? Link { get; init; }
}
