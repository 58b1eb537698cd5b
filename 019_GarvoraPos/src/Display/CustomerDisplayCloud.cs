/*
 * Builds the JSON message for the customer.display cloud action: an envelope with the location id
 * and the plain lines, plus screen and ticket frames that CustomerScreenFrame.Fit first sizes to
 * the bytes left under MessageMax.
 */
using System.Text.Json.Nodes;

namespace Garvora.Pos.Display;

/// <summary>
/// Одно действие облачного протокола для внешнего экрана покупателя.
/// </summary>
public static class CustomerDisplayCloud
{
    public const string Action = "customer.display";

    public const int MessageMax = 30 * 1024;

    public static JsonObject Message(string locationId, CustomerDisplayPayload payload)
    {
        var envelope = new JsonObject { ["action"] = Action, ["locationId"] = locationId };
        // These are the bytes the envelope fields take inside the final object: the serialized
        // envelope minus its two braces, plus one comma before the next field. MessageMax (30720)
        // minus this value is the budget passed to Fit.
        var reserved = System.Text.Encoding.UTF8.GetByteCount(envelope.ToJsonString()) - 2 /* "{}" */ + 1 /* запятая */;

        JsonObject? screen = null, ticket = null;
        if (payload.Screen != null || payload.Ticket != null)
            (screen, ticket) = CustomerScreenFrame.Fit(payload.Lines, payload.Screen, payload.Ticket, MessageMax - reserved);

        var message = new JsonObject
        {
            ["action"] = Action,
            ["locationId"] = locationId,
            // Обычные строки: старый ресивер читает только их.
            ["lines"] = new JsonArray(payload.Lines.Select(l => (JsonNode?)JsonValue.Create(l)).ToArray()),
        };
        if (screen != null) message["screen"] = screen.DeepClone();
        if (ticket != null) message["ticket"] = ticket.DeepClone();
        return message;
    }
}
