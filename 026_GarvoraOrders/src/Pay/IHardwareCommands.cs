/*
 * Sends hardware commands for a location and awaits their JSON replies. WsHardwareRelay writes a
 * frame through a send delegate and parks a completion source keyed by requestId. Incoming frames
 * must be passed to OnFrame, which matches each reply by requestId and completes the waiting call.
 * An implementation without bridge addressing gets the default SendToBridgeAsync, which returns a
 * faulted task.
 */
using System.Text.Json;
using System.Text.Json.Nodes;


namespace Garvora.Orders.Pay;


public interface IHardwareCommands
{




    Task<JsonNode?> SendAsync(
        string locationId,
        string command,
        JsonObject payload,
        TimeSpan timeout,
        CancellationToken ct = default);





    Task<JsonNode?> SendToBridgeAsync(
        string locationId,
        string bridgeId,
        string command,
        JsonObject payload,
        TimeSpan timeout,
        CancellationToken ct = default)
        => Task.FromException<JsonNode?>(
            new HardwareCommandException("bridge addressing is not supported by this relay"));
}




public sealed class HardwareCommandException : Exception
{
    public HardwareCommandException(string message) : base(message) { }
}






public sealed class WsHardwareRelay : IHardwareCommands
{
    private readonly Func<string, CancellationToken, Task<bool>> _send;
    /// <summary>
    /// Maps each requestId to its waiting call. SendCoreAsync adds the entry and always removes it,
    /// so a reply that comes after a timeout finds no match and is dropped.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _pending = new();
    private readonly Func<string> _requestId;

    public WsHardwareRelay(Func<string, CancellationToken, Task<bool>> send,
                           Func<string>? requestId = null)
    {
        _send = send;
        // The default id is "hc_", then the Unix time in milliseconds, then "_", then the first 8
        // hex digits of a new GUID.
        _requestId = requestId ?? (() => $"hc_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_" +
                                         $"{Guid.NewGuid():N}"[..8]);
    }



    public Action<string>? Trace { get; init; }



    public Task<JsonNode?> SendAsync(
        string locationId, string command, JsonObject payload,
        TimeSpan timeout, CancellationToken ct = default)
        => SendCoreAsync(locationId, null, command, payload, timeout, ct);

    public Task<JsonNode?> SendToBridgeAsync(
        string locationId, string bridgeId, string command, JsonObject payload,
        TimeSpan timeout, CancellationToken ct = default)
        => SendCoreAsync(locationId, string.IsNullOrWhiteSpace(bridgeId) ? null : bridgeId,
            command, payload, timeout, ct);

    private async Task<JsonNode?> SendCoreAsync(
        string locationId, string? bridgeId,
        string command, JsonObject payload,
        TimeSpan timeout, CancellationToken ct)
    {
        string id = _requestId();
        // This keeps the awaiting code from running inline on the thread that calls OnFrame.
        var tcs = new TaskCompletionSource<JsonNode?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The call is registered before sending, so a reply that arrives before _send returns can
        // still be matched.
        _pending[id] = tcs;
        try
        {
            var frame = new JsonObject
            {
                ["action"] = "hardware.command",
                ["locationId"] = locationId,
                ["command"] = command,
                ["payload"] = payload.DeepClone(),
                ["requestId"] = id,
            };
            if (bridgeId is not null) frame["bridgeId"] = bridgeId;


            if (command != "fiscal.status")
                Trace?.Invoke($"cloud {command} loc={locationId}" +
                              (bridgeId is null ? "" : $" bridge={bridgeId}"));

            if (!await _send(frame.ToJsonString(), ct).ConfigureAwait(false))
                throw new HardwareCommandException("bridge unreachable: no cloud connection");
            // If ct is cancelled, the delay task ends first, so cancellation is also reported as a
            // "timeout" exception.
            if (await Task.WhenAny(tcs.Task, Task.Delay(timeout, ct)).ConfigureAwait(false) != tcs.Task)
                throw new HardwareCommandException("timeout");
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            _pending.TryRemove(id, out _);
        }
    }




    /// <summary>
    /// The method ignores text that is not JSON, JSON that is not an object, frames of other types,
    /// and requestIds that are missing or unknown.
    /// </summary>
    public void OnFrame(string text)
    {
        JsonObject? m;
        try { m = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        if (m is null || Str(m["type"]) != "hardware.result") return;


        if (Str(m["requestId"]) is not { } id) return;
        if (!_pending.TryRemove(id, out var tcs)) return;

        // Only a JSON boolean true counts as success, so a missing "ok" field or the string "true"
        // is treated as an error.
        bool ok = m["ok"] is JsonValue v && v.TryGetValue<bool>(out bool b) && b;
        if (ok) tcs.TrySetResult(m["data"]?.DeepClone());
        else tcs.TrySetException(new HardwareCommandException(Str(m["error"]) ?? "hardware error"));
    }

    /// <summary>
    /// Returns null for values that are not strings, so a numeric requestId is ignored.
    /// </summary>
    private static string? Str(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out string? s) ? s : null;
}
