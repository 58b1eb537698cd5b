using System.Net.WebSockets;
using System.Text;
using Garvora.Core.Net;
using Garvora.Core.Session;
using Garvora.Core.Support;

namespace Garvora.Chat;

/// <summary>
/// Wire events the guest chat stream emits (widget.js): `chat:message` (a new
/// visitor message), `chat:update` / `chat:status` (conversation change). The
/// socket is one-way — a change ping only; history reads come over HTTP.
/// </summary>
public sealed record GuestChatSignal(string ConversationId, string LocationId);

/// <summary>
/// The guest live-chat stream (widget.js opens a SEPARATE bare '/ws' — not the
/// voice transport — carrying chat:message / chat:update / chat:status). Native
/// WebSocket; the reconnect/heartbeat engine is GarvoraWebSocketClient.
/// </summary>
public sealed class GuestChatSocket : IGuestChatSocket
{
    /// <summary>
    /// Wire event names matched against the frame type in Parse; all three map to the same refresh
    /// signal, so a consumer cannot tell which one fired.
    /// </summary>
    public const string GuestMessage = "chat:message";
    public const string GuestUpdate = "chat:update";
    public const string GuestStatus = "chat:status";

    private readonly GarvoraWebSocketClient _client;

    /// <param name="origin">supplies the admin web base the Origin header is derived from</param>
    public GuestChatSocket(ISessionProviding sessions, Func<string?> url,
        Func<string?> origin, IWsTransport? transport = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null, ICoreLog? log = null)
    {
        _client = new GarvoraWebSocketClient(sessions, url,
            transport ?? new OriginWsTransport(origin), delay, log);
        // StateChanged is forwarded before the Open re-read signal, so subscribers see the new
        // state first and then the empty-id signal.
        _client.StateChanged += s =>
        {
            StateChanged?.Invoke(s);
            // Once the stream is open (first connect included), emit an
            // empty-id signal so owners re-read the current state over HTTP:
            // changes during a reconnect gap were never signalled.
            if (s == WsState.Connected) Signal?.Invoke(new GuestChatSignal("", ""));
        };
        // Frames that Parse rejects (null) raise nothing; unknown event types are dropped
        // silently.
        _client.MessageReceived += m =>
        {
            var sig = Parse(m);
            if (sig is not null) Signal?.Invoke(sig);
        };
    }
    public WsState State => _client.State;
    public event Action<WsState>? StateChanged;
    public event Action<GuestChatSignal>? Signal;
    public void Start() => _client.Connect();
    public Task StopAsync() => _client.DisconnectAsync();
    public ValueTask DisposeAsync() => _client.DisposeAsync();

    /// <summary>
    /// Maps a chat:message / chat:update / chat:status frame to a signal; the
    /// ids come from the frame itself or its nested conversation object. Any
    /// other frame yields null.
    /// </summary>
    internal static GuestChatSignal? Parse(WsMessage m)
    {
        switch (m.Type)
        {
            case GuestMessage or GuestUpdate or GuestStatus:
                // A non-object Data (null, array, string) leaves o null, so both ids come out ""
                // and the signal still fires as a bare refresh.
                var o = m.Data as System.Text.Json.Nodes.JsonObject;
                var conv = o?["conversation"] as System.Text.Json.Nodes.JsonObject;
                // A top-level id wins over the nested conversation one; each id falls back on its
                // own, so the two may come from different objects.
                return new GuestChatSignal(
                    Str(o?["conversationId"] ?? conv?["conversationId"]),
                    Str(o?["locationId"] ?? conv?["locationId"]));
            default: return null;
        }
    }

    /// e.ws.js asStr: a bare JSON string unwraps to its text; a numeric id keeps
    /// its JSON spelling (no trailing-zero loss); absent/array/null &gt;&gt; "".
    private static string Str(System.Text.Json.Nodes.JsonNode? n) => n switch
    {
        System.Text.Json.Nodes.JsonValue v => v.TryGetValue<string>(out var s)
            ? s ?? ""
            : v.ToJsonString(),
        _ => "",
    };

    /// <summary>
    /// The native socket's Origin header value: the configured admin web base,
    /// trimmed and without a trailing slash. Null when no http(s) base is
    /// configured.
    /// </summary>
    public static string? RelayOrigin(string? adminWebBase)
    {
        var root = adminWebBase?.Trim().TrimEnd('/');
        if (root is null || (!root.StartsWith("https://", StringComparison.Ordinal) && !root.StartsWith("http://", StringComparison.Ordinal)))
            return null;
        return root;
    }
}

/// <summary>
/// The guest chat socket's wire: <see cref="ClientWebSocket"/>
/// (no subprotocol) to the bare /ws path WITH the relay origin as the Origin
/// header. Bytes → UTF-8 text.
/// </summary>
public sealed class OriginWsTransport : IWsTransport
{
    private readonly Func<string?> _origin;

    public OriginWsTransport(Func<string?> origin) => _origin = origin;

    public async Task<IWsConnection> ConnectAsync(Uri uri, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        // Client-side keep-alive pings every 20 s, independent of any heartbeat the wrapping
        // client sends.
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // The origin delegate is read on every connect, so a changed admin base takes effect at
        // the next reconnect.
        var origin = GuestChatSocket.RelayOrigin(_origin());
        if (origin is not null) ws.Options.SetRequestHeader("Origin", origin);
        try
        {
            await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch
        {
            // A failed handshake must not leak the socket; the original exception still propagates
            // to the reconnect engine.
            ws.Dispose();
            throw;
        }
        return new Connection(ws);
    }

    private sealed class Connection : IWsConnection
    {
        private ClientWebSocket _ws;
        /// <summary>
        /// ClientWebSocket allows only one outstanding send at a time; this gate serialises
        /// concurrent SendTextAsync calls.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);

        public Connection(ClientWebSocket ws) => _ws = ws;

        public int? CloseCode => _ws.CloseStatus is { } s ? (int)s : null;

        public async Task SendTextAsync(string text, CancellationToken ct)
        {
            await _send.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _ws.SendAsync(
                    Encoding.UTF8.GetBytes(text),
                    WebSocketMessageType.Text, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _send.Release();
            }
        }

        public async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // Fragments of one message are stitched in the stream; a 40 KB message takes three
            // reads with this 16 KB buffer, and there is no upper size limit.
            var buffer = new byte[16 * 1024];
            using var ms = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r;
                try
                {
                    r = await _ws.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                }
                // The socket vanished mid-wait — signal the clean-null close
                catch (WebSocketException) { return null; }
                // A peer Close frame ends the stream the same way as a dropped socket: null, with
                // the code available via CloseCode.
                if (r.MessageType == WebSocketMessageType.Close) return null;
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) break;
            }
            // Decoding happens only after the final fragment, so a multibyte UTF-8 character split
            // across fragments still decodes correctly.
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Close is attempted only from Open; in other states the socket is just disposed.
                if (_ws.State == WebSocketState.Open)
                {
                    // don't wait on the peer: disposal must not stall on the
                    // dying connection
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await _ws.CloseOutputAsync(
                        WebSocketCloseStatus.NormalClosure, null, cts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (
                ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                // already dying/dead
            }
            // Reached on every path that does not throw, so the semaphore is disposed here too; a
            // send still waiting on it afterwards would fail.
            _ws.Dispose();
            _send.Dispose();
        }
    }
}
