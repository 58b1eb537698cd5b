/*
 * Pairs a message type string with its JSON payload node.
 */
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Net;

public sealed record WsMessage(string Type, JsonNode Data);
