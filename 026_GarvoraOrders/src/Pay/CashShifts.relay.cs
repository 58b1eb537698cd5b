using System.Text.Json.Nodes;


namespace Garvora.Orders.Pay
{
    /// <summary>A hardware command's failure: the device's refusal or a timeout.</summary>
    public sealed class HardwareCommandException(string message) : Exception(message);

    /// <summary>The hardware command handle over the seat's web socket: each send carries its own request id and waits
    /// for exactly the <c>hardware.result</c> frame naming it, never another command's. <see cref="OnFrame"/> is the
    /// hand-off target for inbound frames.</summary>
    public sealed class WsHardwareRelay : IHardwareCommands
    {
        private readonly Func<string, CancellationToken, Task<bool>> _send;
        private readonly Func<string> _requestId;
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _pending = new();

        /// <param name="send">Hands the serialized command frame to the socket.</param>
        /// <param name="requestId">Correlation ids; a timestamp plus an eight-character random suffix by default.</param>
        public WsHardwareRelay(Func<string, CancellationToken, Task<bool>> send, Func<string>? requestId = null)
        {
            _send = send;
            _requestId = requestId ?? (() => $"hc_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}_{Guid.NewGuid().ToString("N")[..8]}");
        }

        /// <summary>Sends <c>{action:"hardware.command", locationId, command, payload, requestId}</c> as one socket
        /// text frame and waits for the reply: the frame's <c>data</c> on <c>ok</c>,
        /// <see cref="HardwareCommandException"/> on <c>ok:false</c> and once <paramref name="timeout"/> passes. A
        /// sender's failure propagates; the pending entry is always removed.</summary>
        public async Task<JsonNode?> SendAsync(string locationId, string command, JsonObject payload, TimeSpan timeout, CancellationToken ct = default)
        {
            var requestId = _requestId();
            // Continuations run asynchronously so that completing from OnFrame does not resume the
            // waiting send on the socket's receive thread.
            var completion = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Registered before the frame is sent, so a reply arriving before the send returns
            // still finds its waiter.
            _pending[requestId] = completion;
            try
            {
                var frame = new JsonObject
                {
                    ["action"] = "hardware.command",
                    ["locationId"] = locationId,
                    ["command"] = command,
                    ["payload"] = payload.DeepClone(),
                    ["requestId"] = requestId
                };
                // The sender's bool result is ignored; only an exception from it aborts the wait.
                await _send(frame.ToJsonString(), ct).ConfigureAwait(false);

                // Cancelling ct ends the delay early, and the cancellation is reported as the
                // timeout exception rather than as OperationCanceledException.
                if (await Task.WhenAny(completion.Task, Task.Delay(timeout, ct)).ConfigureAwait(false) != completion.Task)
                {
                    throw new HardwareCommandException("timeout");
                }

                // Rethrows the device refusal set by OnFrame, or returns its data.
                return await completion.Task.ConfigureAwait(false);
            }
            finally
            {
                // Removing after a timeout means a late reply finds no waiter and is ignored by
                // OnFrame.
                _pending.TryRemove(requestId, out _);
            }
        }

        /// <summary>Feeds one inbound socket frame: a <c>hardware.result</c> whose <c>requestId</c> a pending send
        /// awaits completes it (frame <c>data</c> on <c>ok</c>, <see cref="HardwareCommandException"/> with the frame's
        /// <c>error</c> on refusal); unparseable text, every other frame and any result nobody awaits pass
        /// untouched.</summary>
        public void OnFrame(string text)
        {
            JsonObject? frame;
            try
            {
                // Valid JSON that is not an object gives null here and is dropped by the next
                // check.
                frame = JsonNode.Parse(text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return;
            }

            if (frame is null || Str(frame["type"]) != "hardware.result") return;
            var requestId = Str(frame["requestId"]);
            // TryRemove claims the waiter, so a duplicate result for the same id completes
            // nothing.
            if (requestId is null || !_pending.TryRemove(requestId, out var completion)) return;
            // Only a boolean true counts as success; a missing ok or a string "true" is a refusal.
            if ((frame["ok"] as JsonValue)?.TryGetValue<bool>(out var ok) == true && ok)
            {
                // Data is cloned so the result no longer belongs to the parsed frame.
                completion.TrySetResult(frame["data"]?.DeepClone());
                return;
            }

            // Falls back to a generic message when the frame has no string error.
            completion.TrySetException(new HardwareCommandException(Str(frame["error"]) ?? "hardware error"));
        }

        private static string? Str(JsonNode? n) { return n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; }
    }
}

