namespace Garvora.Mail.Api;

/// <summary>An API error envelope, surfaced to the UI with its stable code.</summary>
public sealed partial class MailApiException : Exception
{
    public string Code { get; }
    public int Status { get; }
    public MailErrorBody? Body { get; }

    public MailApiException(string code, int status, MailErrorBody? body = null) : base(code)
    {
        Code = code;
        Status = status;
        Body = body;
    }

    /// <summary>A 404 that means the endpoint does not exist on this server.</summary>
    public bool IsUnsupported => Status == 404 && (Code == "not_found" || Code == "http_404");

    /// <summary>Server or network trouble rather than a rejected request.</summary>
    public bool IsServiceDown => Status >= 500 || Status == 0
        || (Code.StartsWith("http_", StringComparison.Ordinal) && !IsUnsupported);
}

/// <summary>
/// One API response: status and body, returned rather than thrown so the
/// caller decides what a non-2xx means.
/// </summary>
public sealed record MailHttpResponse(int Status, string Body)
{
    /// <summary>
    /// 204 counts as Ok. 304 and every 4xx/5xx do not.
    /// </summary>
    public bool Ok => Status is >= 200 and < 300;
}

/// <summary>
/// The API's wire details: base URL, bearer header and one retry after a 401.
/// </summary>
public sealed class HttpMailTransport(Garvora.Core.Session.ISessionProviding sessions,
    System.Net.Http.HttpClient http, Func<string>? baseUrl = null) : IMailTransport
{
    /// <summary>Admin cluster prefix the API is mounted under.</summary>
    public const string PathPrefix = "/admin/mail";

    public async Task<MailHttpResponse> SendAsync(System.Net.Http.HttpMethod method, string path,
        string? json, CancellationToken ct = default)
    {
        // A 401 is retried once. A failure after that is the caller's to
        // handle; a second loop would spin against a dead token.
        var first = await OnceAsync(method, path, json, ct).ConfigureAwait(false);
        // Only a 401 triggers the retry. A missing token also shows up as 401, so it gets one more
        // token fetch before the 401 goes back to the caller.
        if (first.Status != 401) return first;
        // The request is rebuilt and the token fetched again. The JSON is a string, so the same
        // body can be sent twice.
        return await OnceAsync(method, path, json, ct).ConfigureAwait(false);
    }

    private async Task<MailHttpResponse> OnceAsync(System.Net.Http.HttpMethod method, string path,
        string? json, CancellationToken ct)
    {
        var token = await sessions.CurrentIdTokenAsync(ct).ConfigureAwait(false);
        // With no token, nothing goes on the wire. The empty-bodied 401 lets callers treat it like
        // an expired session.
        if (string.IsNullOrEmpty(token)) return new MailHttpResponse(401, "");

        // An override replaces both the base and PathPrefix. path is appended as is, so it has to
        // start with '/'. A trailing '/' on ApiBase is trimmed so the prefix joins with a single
        // slash.
        var url = (baseUrl?.Invoke() ?? sessions.Brand.ApiBase.TrimEnd('/') + PathPrefix) + path;
        using var req = new System.Net.Http.HttpRequestMessage(method, url);
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        if (json is not null)
            req.Content = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");
        using var r = await http.SendAsync(req, ct).ConfigureAwait(false);
        var status = (int)r.StatusCode;
        // The body is read for every status, so error envelopes reach the caller. Network failures
        // are not caught here and propagate.
        var body = await r.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return new MailHttpResponse(status, body);
    }
}

/// <summary>Raw attachment bytes over HTTP, with optional progress.</summary>
public sealed class HttpMailBlobTransport(System.Net.Http.HttpClient http) : IMailBlobTransport
{
    public async Task PutAsync(string url, Stream content, string contentType, long length,
        IProgress<long>? progress, CancellationToken ct = default)
    {
        using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Put, url);
        var body = new System.Net.Http.StreamContent(
            progress is null ? content : new ProgressStream(content, progress));
        body.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
            string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType);
        // Taken from the caller rather than the stream. ProgressStream.Length just forwards to the
        // inner stream, which may not know its length. This value must equal the bytes the stream
        // actually yields.
        body.Headers.ContentLength = length;
        req.Content = body;
        using var r = await http.SendAsync(req, ct).ConfigureAwait(false);
        // The code has no "http_" prefix, so only a 5xx status makes this service-down. A 403
        // surfaces as "upload_failed", which is not in Known and gets the generic line.
        if (!r.IsSuccessStatusCode) throw new MailApiException("upload_failed", (int)r.StatusCode, null);
    }

    public async Task<long> GetAsync(string url, Stream destination, IProgress<long>? progress,
        CancellationToken ct = default)
    {
        // Headers first, so the body streams into destination instead of being buffered whole.
        using var r = await http.GetAsync(url, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        if (!r.IsSuccessStatusCode) throw new MailApiException("download_failed", (int)r.StatusCode, null);
        await using var s = await r.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        var buf = new byte[81920];
        long total = 0;
        int n;
        while ((n = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            await destination.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
            total += n;
            // Reports the running total, not the chunk size. An empty body reports nothing and
            // returns 0.
            progress?.Report(total);
        }
        return total;
    }

    /// <summary>Counts bytes as they go by so callers can show progress on a large file.</summary>
    private sealed class ProgressStream(Stream inner, IProgress<long> progress) : Stream
    {
        private long _read;
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => inner.Length;
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => Count(await inner.ReadAsync(buffer, ct).ConfigureAwait(false));
        /// <summary>
        /// Reports the cumulative count after every read. The final zero-byte read repeats the last
        /// total.
        /// </summary>
        private int Count(int n) { _read += n; progress.Report(_read); return n; }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
