using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Scale;

/// <summary>Pure reading of a <c>GET /api/devices</c> result: returns the status state of
/// the first device with the scale role, or null when there is no such answer.</summary>
public static class ScaleRoster
{
    public static string? ScaleState(int status, string? body)
    {
        // Non-2xx answers are never parsed.
        if (status is < 200 or >= 300) return null;
        try
        {
            // Malformed JSON throws JsonException, which is caught below and gives null.
            if (JsonNode.Parse(body ?? "") is not JsonObject root
                || root["devices"] is not JsonArray devices)
                return null;
            foreach (JsonNode? node in devices)
            {
                // Skips entries whose role is not exactly the string "scale".
                if (node is not JsonObject d
                    || d["role"] is not JsonValue role
                    || !role.TryGetValue(out string? r)
                    || r != "scale")
                    continue;
                // Only the first scale counts: if its state is missing, later scales are not
                // tried.
                return d["status"] is JsonObject s
                    && s["state"] is JsonValue state
                    && state.TryGetValue(out string? st)
                    ? st
                    : null;
            }
        }
        catch (JsonException) { }
        return null;
    }
}
