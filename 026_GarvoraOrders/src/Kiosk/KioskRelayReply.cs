using System;
using System.Text.Json.Nodes;

// Răspunsul primit via un nod relay: fie datele, fie eroarea.

namespace Garvora.Orders.Kiosk;

/// <summary>
/// The factories set only one side, but Success(null) leaves both null.
/// </summary>
public sealed record KioskRelayReply(JsonNode Data, Exception Error)
{
    public static KioskRelayReply Success(JsonNode data) { return new KioskRelayReply(data, null); }
    public static KioskRelayReply Failure(Exception error) { return new KioskRelayReply(null, error); }
}
