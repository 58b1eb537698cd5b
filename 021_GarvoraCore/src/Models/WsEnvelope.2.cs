/*
 * Holds an optional type string plus two optional untyped JSON payloads.
 */
using System.Text.Json.Nodes;

namespace Garvora.Core.Models;

public sealed record WsEnvelope
{
    public string? Type { get; set; }
    public JsonNode? Data { get; set; }
    public JsonNode? Draft { get; set; }
}
