/*
 * Maps a WebSocket message to the JSON fields "type", "data" and "draft", keeping both payloads as
 * untyped JSON nodes.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Garvora.Core.Models;

/// <summary>
/// WebSocket message envelope.
/// </summary>
public sealed record WsEnvelope
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("data")]
    public JsonNode? Data { get; set; }

    [JsonPropertyName("draft")]
    public JsonNode? Draft { get; set; }
}
