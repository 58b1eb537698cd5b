using System;
using System.Collections.Generic;

namespace Garvora.Voice;

/// <summary>
/// Client capabilities for intent recognition.
/// </summary>
public sealed record ClientCapabilities
{
    public required string Surface { get; init; }         // e.g. "wpf", "vscode", "web"
    public string Version { get; init; } = "2.0.0";       // protocol version agreed with server
    /// <summary>
    /// Defaults to an empty list, so callers can enumerate it without a null check.
    /// </summary>
    public List<string> Features { get; init; } = [];     // e.g. ["propose_change","handoff"]
}
