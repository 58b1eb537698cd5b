/*
 * Carries a target, type and JSON object payload; entity and location may be null.
 */
using System.Text.Json.Nodes;

namespace Garvora.Core.Signal;

public sealed record SignalCommand(
    SignalTarget Target,
    string Type,
    JsonObject Payload,
    string? Entity = null,
    string? LocationId = null
);
