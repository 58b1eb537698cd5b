using System.Text.Json.Nodes;

namespace Garvora.Orders.Data;

/// <summary>A failed staff API call: the HTTP status (0 for network failures) and the reply body.</summary>
public sealed class StaffApiException : Exception
{
    public StaffApiException(int status, JsonObject? body, string message) : base(message)
    {
        Status = status;
        Body = body;
    }

    /// <summary>
    /// 0 marks a network failure and 401 also covers a missing sign-in token, so neither means the
    /// server replied.
    /// </summary>
    public int Status { get; }

    public JsonObject? Body { get; }

    /// <summary>The body's string `error` field, if any.</summary>
    public string? ErrorCode
        => Body?["error"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
}
