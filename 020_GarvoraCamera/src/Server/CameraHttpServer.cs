/*
 * Serves HTTPS on the first free port in a range. StartOnFreePort binds that port and starts
 * AcceptLoop, which hands each accepted socket to Serve on its own task. Serve completes a TLS
 * handshake with the camera certificate, reads one request through HttpRequestReader and passes it
 * to Route. Route answers owner-proof without a token and every other path only after the
 * proxy-token check, calling CameraServerHooks for the data. Every response header goes out
 * through Head with Connection: close, and one token source, cancelled by DisposeAsync, stops
 * accepts, handshakes, reads, live streams and writes.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Garvora.Camera.Clips;
using Garvora.Camera.Data;
using Garvora.Camera.Recorder;

namespace Garvora.Camera.Server;

/// The camera's HTTPS server: live/recordings/segment/status/config/restart/clip for the
/// bridge, owner-proof for the relay. Hand-rolled on TcpListener + SslStream; one request
/// per connection.
public sealed class CameraHttpServer : IAsyncDisposable
{
    /// <summary>
    /// The default range is inclusive, so StartOnFreePort tries ten ports, 9210 through 9219, in
    /// ascending order.
    /// </summary>
    public const int PortMin = 9210;
    public const int PortMax = 9219;
    public const string OwnerProofPath = "/owner-proof";

    public int Port { get; }
    private readonly System.Net.Sockets.TcpListener _listener;
    private readonly CameraTls.Identity _tls;
    private readonly MjpegFrameBus _bus;
    private readonly string _segmentsDir;
    private readonly CameraServerHooks _hooks;
    private readonly Action<string>? _log;
    private readonly CancellationTokenSource _cts = new();
    private Task? _accept;

    private CameraHttpServer(System.Net.Sockets.TcpListener listener, int port, CameraTls.Identity tls, MjpegFrameBus bus,
        string segmentsDir, CameraServerHooks hooks, Action<string>? log)
    {
        _listener = listener;
        // StartOnFreePort passes the port it bound. When that port is 0, the OS assigns one, so
        // the real port is read back from the listener's local endpoint.
        Port = port != 0 ? port : ((IPEndPoint)listener.LocalEndpoint).Port;
        _tls = tls;
        _bus = bus; _segmentsDir = segmentsDir; _hooks = hooks; _log = log;
    }

    public static CameraHttpServer? StartOnFreePort(CameraTls.Identity tls, MjpegFrameBus bus, string segmentsDir,
        CameraServerHooks hooks, Action<string>? log = null, IPAddress? bind = null,
        int portMin = PortMin, int portMax = PortMax)
    {
        // Bind directly and walk ports on failure.
        for (int port = portMin; port <= portMax; port++)
        {
            var listener = new System.Net.Sockets.TcpListener(bind ?? IPAddress.Any, port);
            // ExclusiveAddressUse must be set before Start binds the socket. On Windows it stops
            // another socket from sharing the port. A SocketException from Start means the port is
            // taken, so this listener is disposed and the next port is tried.
            try { listener.Server.ExclusiveAddressUse = OperatingSystem.IsWindows(); listener.Start(); }
            catch (SocketException) { log?.Invoke($"port {port} busy, trying next"); listener.Dispose(); continue; }
            var server = new CameraHttpServer(listener, port, tls, bus, segmentsDir, hooks, log);
            // The accept loop starts before the server is returned. Its task is kept so
            // DisposeAsync can wait for the loop to finish.
            server._accept = Task.Run(server.AcceptLoop);
            log?.Invoke($"camera HTTPS server on :{port}");
            return server;
        }
        log?.Invoke($"no free port in {portMin}..{portMax}");
        // Null, not an exception, tells the caller that every port was busy; with the defaults,
        // that means ten failed binds.
        return null;
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            System.Net.Sockets.TcpClient client;
            // Cancellation ends the loop, and so does a disposed listener. A SocketException on a
            // single accept is skipped so one failed connection does not stop the server.
            try { client = await _listener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false); }
            catch (Exception) when (_cts.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            catch (ObjectDisposedException) { break; }
            // Connections are served concurrently and not awaited, so a long-lived live viewer
            // does not block further accepts. Serve catches its own exceptions.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(System.Net.Sockets.TcpClient client)
    {
        using (client)
        {
            client.NoDelay = true;
            // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the
            // network stream; the outer using then disposes the client.
            using var ssl = new SslStream(client.GetStream(), leaveInnerStreamOpen: false);
            // Peer disconnects, handshake failures, timeouts, shutdown and disposal are dropped
            // silently. Any other exception is logged by type and message, and the connection
            // closes without a response.
            try
            {
                // Linking to the server token means shutdown also aborts a handshake that is still
                // pending.
                using (var hs = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                {
                    hs.CancelAfter(TimeSpan.FromSeconds(10));   // don't let a silent peer hold the handshake
                    // No client certificate is requested. Access to everything except owner-proof
                    // is decided later from the x-proxy-token header.
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                    {
                        ServerCertificate = _tls.Certificate,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        ClientCertificateRequired = false,
                        CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                    }, hs.Token).ConfigureAwait(false);
                }
                ssl.ReadTimeout = 15000;
                ssl.WriteTimeout = 30000;
                HttpRequestReader.Request? req;
                using (var rd = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                {
                    rd.CancelAfter(ssl.ReadTimeout);   // async reads don't honour ReadTimeout, so bound the request read
                    // The header is capped at 16384 bytes and the body at 65536. A null result
                    // (EOF, oversize header or a malformed request line) closes the connection
                    // without any reply.
                    req = await HttpRequestReader.ReadAsync(ssl, MaxHeaderBytes, MaxBodyBytes, rd.Token).ConfigureAwait(false);
                }
                if (req == null) return;
                await Route(req, ssl).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or AuthenticationException or OperationCanceledException or ObjectDisposedException or SocketException) { }
            catch (Exception ex) { _log?.Invoke($"camera server: {ex.GetType().Name}: {ex.Message}"); }
        }
    }

        // ---------- routing ----------

        private async Task Route(HttpRequestReader.Request req, Stream s)
        {
            // Trailing slashes are trimmed, so "/status/" routes like "/status", and "/" becomes
            // an empty path that reaches 404 once the token passes.
            string path = req.Path.TrimEnd('/');

            // owner-proof: unauthenticated by design (challenge-response proves the camera's key
            // to the relay)
            if (path == OwnerProofPath)
            {
                // Only POST is accepted here. OwnerProof.Answer receives the body text and the
                // current owner from the hooks, and it picks both the status code and the JSON.
                if (req.Method != "POST") { await Text(s, 405, "method not allowed"); return; }
                var (code, json) = OwnerProof.Answer(req.BodyText, _hooks.Owner());
                await Json(s, json, code);
                return;
            }

            // The token check runs before route matching, so a caller without an accepted token
            // gets 403 even for a path that would be 404. ProxyTokens is fetched per request, so a
            // token change applies to the next request; an absent header is passed as null.
            if (!_hooks.ProxyTokens().Accepts(req.Header("x-proxy-token")))
            { await Text(s, 403, "forbidden"); return; }

            switch (path)
            {
                case "/live" when req.Method == "GET": await Live(s); break;
                // If building the recordings JSON throws, an empty list with recording false is
                // sent. Exceptions from the other hooks reach Serve's logging catch and close the
                // connection with no reply.
                case "/recordings" when req.Method == "GET": await Json(s, Safe(_hooks.RecordingsJson, "{\"segments\":[],\"recording\":false}")); break;
                case "/status" when req.Method == "GET": await Json(s, _hooks.StatusJson()); break;
                case "/config" when req.Method == "GET": await Json(s, _hooks.ConfigJson()); break;
                case "/config" when req.Method == "POST": await Json(s, _hooks.ApplyConfig(req.BodyText)); break;
                // Restart is invoked before the ok reply is written.
                case "/restart" when req.Method == "POST": _hooks.Restart(); await Json(s, "{\"ok\":true}"); break;
                case "/clip" when req.Method == "POST": await Clip(s, req.BodyText); break;
                default:
                    // The segment name is everything after "/segment/", already percent-decoded by
                    // HttpRequestReader. A known route or segment path with the wrong method gets
                    // 405, anything else 404; for example, POST /segment/a.mp4 gives 405 and GET
                    // /nope gives 404.
                    if (path.StartsWith("/segment/", StringComparison.Ordinal) && req.Method == "GET")
                        await Segment(s, path["/segment/".Length..], req.Header("range"));
                    else if (KnownRoutes.Contains(path) || path.StartsWith("/segment/", StringComparison.Ordinal))
                        await Text(s, 405, "method not allowed");
                    else await Text(s, 404, "not found");
                    break;
            }
        }

    /// <summary>
    /// Lets the default branch tell a wrong method on a known path (405) from an unknown path
    /// (404).
    /// </summary>
    private static readonly string[] KnownRoutes = { "/live", "/recordings", "/status", "/config", "/restart", "/clip" };

    /// <summary>
    /// Any exception thrown by the hook yields the fallback string instead.
    /// </summary>
    private static string Safe(Func<string> f, string fallback) { try { return f(); } catch (Exception) { return fallback; } }

    /// <summary>
    /// Validates the clip request, then hands it to the queue; a queue that throws counts
    /// as full.
    /// </summary>
    private async Task Clip(System.IO.Stream s, string body)
    {
        var queue = _hooks.Clip;
        // A null Clip hook means no clip queue is wired in, which is reported as 503.
        if (queue == null) { await Json(s, "{\"ok\":false,\"error\":\"clip queue unavailable\"}", 503); return; }
        var request = ClipRequestCodec.Parse(body);
        if (request == null) { await Json(s, "{\"ok\":false,\"error\":\"bad clip request\"}", 400); return; }
        ClipQueue.EnqueueResult result;
        try { result = queue(request); } catch (Exception) { result = ClipQueue.EnqueueResult.RejectedFull; }
        // Queued and Duplicate both answer 200 with ok true. RejectedFull, or any other result
        // value, maps to 429.
        switch (result)
        {
            case ClipQueue.EnqueueResult.Queued: await Json(s, "{\"ok\":true,\"status\":\"queued\"}"); break;
            case ClipQueue.EnqueueResult.Duplicate: await Json(s, "{\"ok\":true,\"status\":\"duplicate\"}"); break;
            default: await Json(s, "{\"ok\":false,\"error\":\"clip queue full\"}", 429); break;
        }
    }

    // ---------- live MJPEG ----------

    private async Task Live(Stream s)
    {
        // A device without live video answers 503 rather than sending fake frames.
        if (!_hooks.LiveAvailable())
        { await Text(s, 503, "live unavailable on this device"); return; }
        await Head(s, 200, $"multipart/x-mixed-replace; boundary={Boundary}", null,
            new[] { "Cache-Control: no-cache, private" });
        // AddViewer runs only after the 200 header is written. It is paired with RemoveViewer in
        // finally, so the count drops even when a write to a closed socket throws.
        _bus.AddViewer();
        try
        {
            // -1 is the starting value passed to AwaitFrame. After each frame, last holds the
            // value returned with it and is passed back on the next wait.
            int last = -1;
            while (!_cts.IsCancellationRequested)
            {
                // 5 s bound so shutdown and vanished viewers are noticed promptly.
                var next = await Task.Run(() => _bus.AwaitFrame(last, 5000)).ConfigureAwait(false);
                if (next == null) return;   // no new frame within the window — drop this viewer
                (byte[] jpeg, last) = next.Value;
                // Each part is a boundary line, Content-Type, the exact Content-Length and a blank
                // line, followed by the JPEG and a CRLF. MjpegStreamReader parses this same
                // layout.
                var head = Encoding.ASCII.GetBytes($"--{Boundary}\r\nContent-Type: image/jpeg\r\nContent-Length: {jpeg.Length}\r\n\r\n");
                await s.WriteAsync(head, _cts.Token).ConfigureAwait(false);
                await s.WriteAsync(jpeg, _cts.Token).ConfigureAwait(false);
                await s.WriteAsync("\r\n"u8.ToArray(), _cts.Token).ConfigureAwait(false);
                await s.FlushAsync(_cts.Token).ConfigureAwait(false);
            }
        }
        finally { _bus.RemoveViewer(); }
    }

    // ---------- segments (range support for the player) ----------

    private async Task Segment(Stream s, string rawName, string? rangeHeader)
    {
        // A name rejected by SegmentName.IsValid gets 403 before any file system access; only a
        // passing name is joined to the segments directory.
        if (!SegmentName.IsValid(rawName)) { await Text(s, 403, "bad segment name"); return; }
        string path = Path.Combine(_segmentsDir, rawName);
        if (!File.Exists(path)) { await Text(s, 404, "no such segment"); return; }
        FileStream fs;
        // ReadWrite and Delete sharing let other handles keep writing or delete the file while it
        // streams. An IOException on open is treated as the file having vanished.
        try { fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); }
        catch (IOException) { await Text(s, 404, "no such segment"); return; }   // raced retention purge
        await using (fs)
        {
            // The length is read once at open. It is the total reported in Content-Range and the
            // bound for clamping.
            long total = fs.Length;
            // Without a Range header, or with one ParseRange cannot read, the whole file is served
            // as 200.
            var range = rangeHeader == null ? null : ParseRange(rangeHeader, total);
            if (range == null)
            {
                await Head(s, 200, MimeMp4, total, new[] { "Accept-Ranges: bytes" });
                await fs.CopyToAsync(s, MaxBodyBytes, _cts.Token).ConfigureAwait(false);
                return;
            }
            var (start, end) = range.Value;
            if (start > end || start >= total)
            {
                // 21 is the byte length of "range not satisfiable".
                await Head(s, 416, "text/plain", 21, new[] { $"Content-Range: bytes */{total}" });
                await s.WriteAsync("range not satisfiable"u8.ToArray(), _cts.Token).ConfigureAwait(false);
                return;
            }
            // Bounds are inclusive. With total 1000, "bytes=900-5000" clamps end to 999, giving
            // length 100 and Content-Range bytes 900-999/1000.
            long length = end - start + 1;
            await Head(s, 206, MimeMp4, length, new[] { "Accept-Ranges: bytes", $"Content-Range: bytes {start}-{end}/{total}" });
            fs.Seek(start, SeekOrigin.Begin);
            var buf = new byte[MaxBodyBytes];
            long left = length;
            while (left > 0)
            {
                // Each pass reads at most the bytes still owed, so nothing past end is sent; a
                // read returning 0 ends the loop early.
                int n = await fs.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), _cts.Token).ConfigureAwait(false);
                if (n <= 0) break;
                await s.WriteAsync(buf.AsMemory(0, n), _cts.Token).ConfigureAwait(false);
                left -= n;
            }
        }
    }

    /// "bytes=S-E" / "bytes=S-" / "bytes=-SUFFIX" -> clamped inclusive byte range, or null
    /// when unusable (garbage) so the caller serves the whole file.
    internal static (long Start, long End)? ParseRange(string header, long total)
    {
        string h = header.Trim();
        if (h.StartsWith("bytes=", StringComparison.Ordinal)) h = h[6..];
        int comma = h.IndexOf(',');                     // multi-range: serve the first range only
        if (comma >= 0) h = h[..comma];
        int dash = h.IndexOf('-');
        if (dash < 0) return null;
        string a = h[..dash].Trim(), b = h[(dash + 1)..].Trim();
        try
        {
            // With total 1000, "bytes=-200" gives (800, 999), and "bytes=-5000" clamps start to 0,
            // giving (0, 999).
            if (a.Length == 0) return (Math.Max(total - long.Parse(b), 0), total - 1);  // suffix range
            // An open end runs to the last byte; a start past the file is returned as-is and
            // becomes 416 in Segment.
            if (b.Length == 0) return (long.Parse(a), total - 1);
            return (long.Parse(a), Math.Min(long.Parse(b), total - 1));
        }
        catch (FormatException) { return null; }
        catch (OverflowException) { return null; }
    }

    // ---------- wire ----------

    private const string Boundary = "frame";
    private const string MimeMp4 = "video/mp4";
    /// <summary>
    /// These caps bound what HttpRequestReader reads; MaxBodyBytes is also the 64 KiB buffer size
    /// for copying segment files.
    /// </summary>
    private const int MaxBodyBytes = 65536, MaxHeaderBytes = 16384;

    private Task Text(Stream s, int status, string text)
        => Body(s, status, "text/plain", Encoding.UTF8.GetBytes(text), Array.Empty<string>());

    private Task Json(Stream s, string json, int status = 200)
        => Body(s, status, "application/json", Encoding.UTF8.GetBytes(json), new[] { "Cache-Control: no-cache, private" });

    private async Task Body(Stream s, int status, string type, byte[] body, string[] extra)
    {
        await Head(s, status, type, body.LongLength, extra).ConfigureAwait(false);
        await s.WriteAsync(body, _cts.Token).ConfigureAwait(false);
        await s.FlushAsync(_cts.Token).ConfigureAwait(false);
    }

    /// <summary>A null length sends no Content-Length (the live stream has none); every
    /// response closes the connection.</summary>
    private async Task Head(Stream s, int status, string type, long? length, string[] extra)
    {
        var sb = new StringBuilder();
        // The reason phrase comes from Reason; a code missing from its table still gets the word
        // "Status".
        sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(Reason(status)).Append("\r\n");
        sb.Append("Content-Type: ").Append(type).Append("\r\n");
        if (length.HasValue) sb.Append("Content-Length: ").Append(length.Value).Append("\r\n");
        foreach (var h in extra) sb.Append(h).Append("\r\n");
        sb.Append("Connection: close\r\n\r\n");
        await s.WriteAsync(Encoding.ASCII.GetBytes(sb.ToString()), _cts.Token).ConfigureAwait(false);
    }

    private static string Reason(int code) => code switch
    {
        200 => "OK", 206 => "Partial Content", 400 => "Bad Request", 403 => "Forbidden", 404 => "Not Found",
        405 => "Method Not Allowed", 416 => "Range Not Satisfiable", 429 => "Too Many Requests",
        503 => "Service Unavailable", _ => "Status"
    };

    public async ValueTask DisposeAsync()
    {
        // Cancel first so every in-flight operation observes shutdown, then Stop to break a
        // pending accept, await the loop, and only then dispose the listener and token source.
        _cts.Cancel();
        try { _listener.Stop(); } catch (SocketException) { }
        if (_accept != null) { try { await _accept.ConfigureAwait(false); } catch (Exception) { } }
        _listener.Dispose();
        _cts.Dispose();
    }
}

/// <summary>
/// Reads one HTTP/1.x request from a stream: header bytes up to the blank line, then a body sized
/// by Content-Length.
/// </summary>
internal static class HttpRequestReader
{
    public sealed class Request
    {
        private readonly Dictionary<string, string> H;
        public Request(string method, string path, Dictionary<string, string> headers, byte[] body)
        { H = headers; Method = method; Path = path; Body = body; }
        public string Method { get; }
        public string Path { get; }
        public byte[] Body { get; }
        public string BodyText => Encoding.UTF8.GetString(Body);
        /// <summary>
        /// Keys are stored lowercased, so callers must pass lowercase names; a repeated header
        /// keeps its last value.
        /// </summary>
        public string? Header(string lowerName) => H.TryGetValue(lowerName, out var v) ? v : null;
    }

    /// Byte-at-a-time to \r\n\r\n: a few hundred tiny reads, once per short-lived connection,
    /// over an already-established TLS session.
    public static async Task<Request?> ReadAsync(Stream s, int maxHeader, int maxBody, CancellationToken ct)
    {
        var head = new List<byte>(1024);
        var one = new byte[1];
        while (true)
        {
            if (await s.ReadAsync(one, ct).ConfigureAwait(false) <= 0) return null;
            head.Add(one[0]);
            int n = head.Count;
            // The last four bytes are checked after every byte, so reading stops exactly at the
            // body start and no body bytes are consumed as header.
            if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n') break;
            // A header that reaches maxHeader + 1 bytes (16385 by default) without a blank line
            // returns null.
            if (n > maxHeader) return null;
        }
        var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
        var first = lines[0].Split(' ');
        // The request line needs at least three space-separated parts (method, target, version);
        // otherwise null.
        if (first.Length < 3) return null;
        string target = first[1];
        int q = target.IndexOf('?');
        // The query string is dropped and the path is percent-decoded, so "/segment/a%2Eb?x=1"
        // arrives as "/segment/a.b".
        string path = Uri.UnescapeDataString(q >= 0 ? target[..q] : target);
        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            int colon = line.IndexOf(':');
            // Lines without a colon, or starting with one, are ignored.
            if (colon > 0) headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
        }
        byte[] body = Array.Empty<byte>();
        // A missing, unparsable, zero or negative Content-Length leaves the body empty.
        if (headers.TryGetValue("content-length", out var cl) && int.TryParse(cl, out int len) && len > 0)
        {
            int cap = Math.Min(len, maxBody);   // oversize bodies are truncated, not rejected
            body = new byte[cap];
            int got = 0;
            while (got < cap)
            {
                int k = await s.ReadAsync(body.AsMemory(got, cap - got), ct).ConfigureAwait(false);
                if (k <= 0) break;
                got += k;
            }
            // If the peer stops early, the body is cut to the bytes actually received.
            if (got < cap) body = body[..got];
        }
        // The method is uppercased so Route's "GET"/"POST" comparisons match regardless of case.
        return new Request(first[0].ToUpperInvariant(), path, headers, body);
    }
}
