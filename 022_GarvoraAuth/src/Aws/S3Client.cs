/*
 * Reads and writes S3 objects over AuthHttp, signing each attempt with freshly resolved
 * credentials, the client's region and the clock AuthHttp carries. All public reads and writes
 * funnel into ExecuteAsync, which retries at most once for each of four failure kinds:
 * stale-credential 403s invalidate the credential source, RequestTimeTooSkewed hands the reply's
 * ServerTime to the clock, 500/502/503 or SlowDown/InternalError wait 200 to 499 ms, and
 * AccessDenied on a write that carried an actor tag retries without it. On PUT the optional tagger
 * and stamper delegates add x-amz-tagging and x-amz-meta-* headers; their own failures only drop
 * what they would have added. Once an AccessDenied has turned the actor tag off, it stays off for
 * every later PUT through this client instance.
 */
using System.Net.Http;
using Garvora.Auth.Net;
using Garvora.Core.Config;
using Garvora.Core.Storage;

namespace Garvora.Auth.Aws;

public sealed class S3Client(IS3CredentialsSource credentials, AuthHttp http, string? region = null, string? host = null, WriterOwnerTagger? writerOwnerTagger = null, WriterStamper? writerStamper = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    private readonly IS3CredentialsSource _credentials = credentials;
    private readonly AuthHttp _http = http;
    private readonly string? _region = region;
    private readonly string? _host = host;
    private readonly WriterOwnerTagger? _tagger = writerOwnerTagger;
    private readonly WriterStamper? _stamper = writerStamper;
    /// <summary>
    /// Without an injected delay, the 5xx back-off waits with Task.Delay.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    /// <summary>
    /// Volatile because concurrent calls read it while another may set it; nothing sets it back to
    /// false.
    /// </summary>
    private volatile bool _actorTagOff;

    /// <summary>
    /// Error codes on a 403 that mean the credentials themselves are stale.
    /// </summary>
    private static readonly HashSet<string> Retry403Invalidate = ["ExpiredToken", "InvalidAccessKeyId", "TokenRefreshRequired"];
    private static readonly HashSet<int> Retry5xx = [500, 502, 503];
    private static readonly HashSet<string> Retry5xxCodes = ["SlowDown", "InternalError"];

    public async Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default)
        => (await ExecuteAsync(HttpMethod.Get.Method, bucket, key, null, null, null, ct).ConfigureAwait(false)).Body;

    public async Task<string> GetTextAsync(string bucket, string key, CancellationToken ct = default)
        => System.Text.Encoding.UTF8.GetString(await GetBytesAsync(bucket, key, ct).ConfigureAwait(false));

    public async Task<(string Text, string Etag)> GetTextWithEtagAsync(string bucket, string key, CancellationToken ct = default)
    {
        var reply = await ExecuteAsync(HttpMethod.Get.Method, bucket, key, null, null, null, ct).ConfigureAwait(false);
        return (reply.Text, reply.Header("ETag"));
    }

    public Task PutBytesAsync(string bucket, string key, byte[] content, string contentType, CancellationToken ct = default)
        => ExecuteAsync(HttpMethod.Put.Method, bucket, key, content, contentType, null, ct);

    public Task PutTextAsync(string bucket, string key, string content, string contentType = "application/json", CancellationToken ct = default)
        => PutBytesAsync(bucket, key, System.Text.Encoding.UTF8.GetBytes(content), contentType, ct);

    /// <summary>
    /// If-Match sends the given ETag and ifNoneMatch sends If-None-Match: *, so the write succeeds
    /// only if the stored object matches or does not exist; a rejected precondition is in no retry
    /// set and is thrown.
    /// </summary>
    public Task PutTextConditionalAsync(string bucket, string key, string content, string contentType = "application/json", string? ifMatch = null, bool ifNoneMatch = false, CancellationToken ct = default)
    {
        var conditional = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ifMatch != null) conditional["If-Match"] = ifMatch;
        if (ifNoneMatch) conditional["If-None-Match"] = "*";
        return ExecuteAsync(HttpMethod.Put.Method, bucket, key, System.Text.Encoding.UTF8.GetBytes(content), contentType, conditional, ct);
    }

    private async Task<AuthReply> ExecuteAsync(string method, string bucket, string key, byte[]? body, string? contentType, IReadOnlyDictionary<string, string>? extra, CancellationToken ct)
    {
        // One flag per retry kind, each allowing one retry, so a call sends at most five requests.
        var retriedInvalidate = false;
        var retriedSkew = false;
        var retried5xx = false;
        var retriedWithoutActor = false;
        while (true)
        {
            // Resolved on every pass, so an Invalidate in the previous pass yields new credentials
            // here.
            var resolved = await _credentials.ResolveAsync(ct).ConfigureAwait(false);
            var creds = resolved.Credentials;
            // Rebuilt each pass, so an actor tag dropped for the retry is really absent from it.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (extra != null)
                foreach (var (headerKey, headerValue) in extra) headers[headerKey] = headerValue;
            var actorTagged = false;
            if (method == HttpMethod.Put.Method)
            {
                var tags = new List<string>();
                if (_tagger != null)
                {
                    string? tagging = null;
                    // A throwing tagger just means no owner tag; cancellation still propagates.
                    try { tagging = await _tagger(bucket, resolved, ct).ConfigureAwait(false); }
                    catch (Exception x) when (x is not OperationCanceledException) { tagging = null; }
                    if (!string.IsNullOrEmpty(tagging)) tags.Add(tagging);
                }

                if (_stamper != null)
                {
                    WriterStamp? stamp = null;
                    // Same rule for the stamper: a failure means no metadata and no actor tag.
                    try { stamp = await _stamper(bucket, key, resolved, ct).ConfigureAwait(false); }
                    catch (Exception x) when (x is not OperationCanceledException) { stamp = null; }
                    if (stamp != null)
                    {
                        foreach (var (metaKey, metaValue) in stamp.Metadata) headers[WriterStampRules.MetaPrefix + metaKey] = metaValue;
                        if (!string.IsNullOrEmpty(stamp.ActorTag) && !_actorTagOff)
                        {
                            tags.Add(WriterOwnerTag.Encode([("writer-actor", stamp.ActorTag!)]));
                            // Remembered so an AccessDenied on this attempt can be retried without
                            // the tag.
                            actorTagged = true;
                        }
                    }
                }

                // Tag strings are joined with &, e.g. owner tag t1 and actor tag t2 give t1&t2.
                if (tags.Count > 0) headers["x-amz-tagging"] = string.Join("&", tags);
            }
            var s3 = new S3SigningCredentials(creds.AccessKeyId, creds.SecretKey, creds.SessionToken, resolved.Broker);
            var region = RegionOf(bucket);
            // Signed with the clock's current time, which the skew branch may have moved; a
            // missing body signs as empty and a missing content type as application/octet-stream.
            var request = method == HttpMethod.Put.Method ? S3RequestSigner.Put(bucket, key, body ?? [], contentType ?? "application/octet-stream", s3, region, _http.Clock.Now, headers, _host) : S3RequestSigner.Get(bucket, key, s3, region, _http.Clock.Now, headers, _host);
            var reply = await _http.SendAsync(new HttpMethod(method), request.Url, request.Body, null, null, request.Headers, ct).ConfigureAwait(false);
            if (reply.IsSuccess) return reply;
            // Any non-success is parsed into S3WriteError, which supplies the error code and is
            // thrown when no retry applies.
            var failure = S3WriteError.FromBody(reply.Status, reply.Body);
            if (reply.Status == 403 && failure.Code != null && Retry403Invalidate.Contains(failure.Code) && !retriedInvalidate)
            {
                retriedInvalidate = true;
                _credentials.Invalidate();
                continue;
            }
            if (reply.Status == 403 && failure.Code == "RequestTimeTooSkewed" && !retriedSkew)
            {
                retriedSkew = true;
                // Without a ServerTime element the retry still happens, with the clock unchanged.
                var serverTime = XmlElement("ServerTime", reply.Text);
                if (serverTime != null) _http.Clock.SetFromServerTimeIso(serverTime);
                continue;
            }
            if (((Retry5xx.Contains(reply.Status) || (failure.Code != null && Retry5xxCodes.Contains(failure.Code))) && !retried5xx))
            {
                retried5xx = true;
                // Random.Shared.Next(300) yields 0 to 299, so the wait lies between 200 and 499
                // ms.
                await _delay(TimeSpan.FromMilliseconds(200 + Random.Shared.Next(300)), ct).ConfigureAwait(false);
                continue;
            }
            if (reply.Status == 403 && failure.Code == "AccessDenied" && actorTagged && !retriedWithoutActor)
            {
                retriedWithoutActor = true;
                // Sets the client-wide switch, so every later PUT from this instance also omits
                // the actor tag.
                _actorTagOff = true;
                continue;
            }
            // Reached for any other failure and for a second failure of a kind already retried.
            throw failure;
        }
    }

    /// <summary>
    /// A region given to the constructor wins; otherwise Brands derives it from the bucket name,
    /// with us-east-1 passed as its default.
    /// </summary>
    public string RegionOf(string bucket) => _region ?? Brands.StorageRegionOfBucket(bucket, "us-east-1");

    /// <summary>
    /// Plain string search for the first &lt;name&gt;…&lt;/name&gt; pair, not XML parsing: an
    /// opening tag with attributes is not found, content is trimmed, so &lt;Code&gt; X
    /// &lt;/Code&gt; gives X, and empty content gives null.
    /// </summary>
    internal static string? XmlElement(string name, string xml)
    {
        var start = xml.IndexOf("<" + name + ">", StringComparison.Ordinal);
        if (start < 0) return null;
        // Skips the name plus the two characters < and >; e.g. ServerTime (10 characters) found at
        // 0 puts the content start at 12.
        var contentStart = start + name.Length + 2;
        var end = xml.IndexOf("</" + name + ">", contentStart, StringComparison.Ordinal);
        if (end < 0) return null;
        var value = xml[contentStart..end].Trim();
        return value.Length > 0 ? value : null;
    }
}
