/*
 * Reads and writes S3 objects through one retry loop. Each attempt resolves credentials and builds
 * the headers: caller conditions, plus tagging and writer metadata on PUTs from the optional
 * tagger and stamper delegates. It then signs with the shared HTTP clock and sends. A failed reply
 * is parsed into an S3 write error, and each recovery (credential invalidation, clock resync, one
 * jittered retry on busy replies, dropping the actor tag after AccessDenied) is tried at most once
 * per call before the error is thrown. The actor-tag switch is shared by every call on the
 * instance.
 */
using System.Net.Http;
using System.Text;
using Garvora.Auth.Net;
using Garvora.Core.Storage;

namespace Garvora.Auth.Aws;

/// <summary>
/// S3 object access. Every verb resolves credentials → signs the request → sends → applies the
/// retry envelope.
/// </summary>
public sealed class S3Client(
    IS3CredentialsSource credentials,
    AuthHttp http,
    string region = "us-east-1",
    string? host = null,
    WriterOwnerTagger? writerOwnerTagger = null,
    WriterStamper? writerStamper = null,
    Func<TimeSpan, CancellationToken, Task>? delay = null)
{
    /// <summary>
    /// 403 codes meaning the cached credentials are stale; a match invalidates the source so the
    /// next pass resolves fresh ones.
    /// </summary>
    private static readonly HashSet<string> Retry403Invalidate =
        new() { "ExpiredToken", "InvalidAccessKeyId", "TokenRefreshRequired" };

    /// <summary>
    /// Statuses treated as transient and retried once after a jittered delay.
    /// </summary>
    private static readonly HashSet<int> Retry5xx = new() { 500, 502, 503 };

    /// <summary>
    /// Error codes treated as transient whatever the HTTP status.
    /// </summary>
    private static readonly HashSet<string> Retry5xxCodes = new() { "SlowDown", "InternalError" };

    private readonly IS3CredentialsSource _credentials = credentials;
    private readonly AuthHttp _http = http;
    private readonly string _region = region;
    private readonly string? _host = host;
    private readonly WriterOwnerTagger? _tagger = writerOwnerTagger;
    private readonly WriterStamper? _stamper = writerStamper;
    /// <summary>
    /// Wait used before the transient retry; it defaults to Task.Delay, which honours the token,
    /// and an injected delegate replaces it.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _delay =
        delay ?? ((d, ct) => Task.Delay(d, ct));

    // Flipped once on a landed policy denial, then every later upload on this client stays
    // actor-tag-free. Instance-scoped — a fresh client gets a fresh decision.
    private volatile bool _actorTagOff;

    public async Task<byte[]> GetBytesAsync(string bucket, string key, CancellationToken ct = default) =>
        (await ExecuteAsync("GET", bucket, key, null, null, null, ct).ConfigureAwait(false)).Body;

    public async Task<string> GetTextAsync(string bucket, string key, CancellationToken ct = default) =>
        Encoding.UTF8.GetString(await GetBytesAsync(bucket, key, ct).ConfigureAwait(false));

    /// <summary>
    /// The ETag returned here can be passed as ifMatch to PutTextConditionalAsync for an optimistic
    /// write.
    /// </summary>
    public async Task<(string, string?)> GetTextWithEtagAsync(string bucket, string key, CancellationToken ct = default)
    {
        var reply = await ExecuteAsync("GET", bucket, key, null, null, null, ct).ConfigureAwait(false);
        return (reply.Text, reply.Header("ETag"));
    }

    public Task PutBytesAsync(string bucket, string key, byte[] content, string contentType, CancellationToken ct = default) =>
        ExecuteAsync("PUT", bucket, key, content, contentType, null, ct);

    public Task PutTextAsync(string bucket, string key, string content, string contentType = "application/json", CancellationToken ct = default) =>
        PutBytesAsync(bucket, key, Encoding.UTF8.GetBytes(content), contentType, ct);

    /// <summary>
    /// With ifMatch the write only lands if the stored ETag still matches, and with ifNoneMatch
    /// only if no object exists yet; a failed condition is not retried and is thrown.
    /// </summary>
    public Task PutTextConditionalAsync(
        string bucket, string key, string content, string contentType = "application/json",
        string? ifMatch = null, bool ifNoneMatch = false, CancellationToken ct = default)
    {
        // Ordinal keys are fine here, since ExecuteAsync copies them into a case-insensitive
        // header map.
        var conditions = new Dictionary<string, string>(StringComparer.Ordinal);
        if (ifMatch != null) conditions["If-Match"] = ifMatch;
        if (ifNoneMatch) conditions["If-None-Match"] = "*";
        return ExecuteAsync("PUT", bucket, key, Encoding.UTF8.GetBytes(content), contentType, conditions, ct);
    }

    private async Task<AuthReply> ExecuteAsync(
        string method, string bucket, string key, byte[]? body, string? contentType,
        IReadOnlyDictionary<string, string>? extra, CancellationToken ct)
    {
        // Each flag allows its recovery once, so the loop makes at most five attempts: the first
        // plus one per recovery.
        var retriedInvalidate = false;
        var retriedSkew = false;
        var retried5xx = false;
        var retriedWithoutActor = false;
        while (true)
        {
            // Resolved on every pass so an invalidation from the previous attempt takes effect.
            var resolved = await _credentials.ResolveAsync(ct).ConfigureAwait(false);
            var creds = resolved.Credentials;
            // Rebuilt per attempt and case-insensitive, so headers set below replace
            // caller-supplied ones of the same name in any casing, e.g. x-amz-tagging.
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (extra != null)
                foreach (var (name, value) in extra) headers[name] = value;

            // Records whether this attempt carried the actor tag; only then can AccessDenied
            // trigger the untagged retry.
            var actorTagged = false;
            if (method == "PUT")
            {
                var tags = new List<string>();
                if (_tagger != null)
                {
                    string? tagging = null;
                    // Tagger failures other than cancellation are swallowed, and the write goes
                    // out without that tag.
                    try { tagging = await _tagger(bucket, resolved, ct).ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException) { }
                    if (!string.IsNullOrEmpty(tagging)) tags.Add(tagging);
                }
                if (_stamper != null)
                {
                    WriterStamp? stamp = null;
                    try { stamp = await _stamper(bucket, key, resolved, ct).ConfigureAwait(false); }
                    catch (Exception e) when (e is not OperationCanceledException) { }
                    if (stamp is not null)
                    {
                        // Each field becomes a prefixed header, e.g. writer-sub turns into
                        // x-amz-meta-writer-sub.
                        foreach (var (field, value) in stamp.Metadata)
                            headers[WriterStampRules.MetaPrefix + field] = value;
                        if (!string.IsNullOrEmpty(stamp.ActorTag) && !_actorTagOff)
                        {
                            tags.Add(WriterOwnerTag.Encode([(WriterStampRules.TagKey, stamp.ActorTag)]));
                            actorTagged = true;
                        }
                    }
                }
                // The tagger's string and the encoded actor tag share one header, joined with &.
                if (tags.Count > 0) headers["x-amz-tagging"] = string.Join("&", tags);
            }

            var signing = new S3SigningCredentials(creds.AccessKeyId, creds.SecretKey, creds.SessionToken, resolved.Broker);
            // The clock is read at signing time, so a skew correction from the previous attempt
            // applies; a missing body signs as empty and a missing type as
            // application/octet-stream.
            var request = method == "PUT"
                ? S3RequestSigner.Put(bucket, key, body ?? Array.Empty<byte>(), contentType ?? "application/octet-stream",
                    signing, _region, _http.Clock.Now, headers, _host)
                : S3RequestSigner.Get(bucket, key, signing, _region, _http.Clock.Now, headers, _host);
            var reply = await _http.SendAsync(new HttpMethod(method), request.Url, request.Body, null, null, request.Headers, ct)
                .ConfigureAwait(false);
            if (reply.IsSuccess) return reply;

            // This parsed error is also what gets thrown when no recovery applies.
            var error = S3WriteError.FromBody(reply.Status, reply.Body);
            if (reply.Status == 403 && error.Code is { } staleCode && Retry403Invalidate.Contains(staleCode) && !retriedInvalidate)
            {
                retriedInvalidate = true;
                _credentials.Invalidate();
                continue;
            }
            if (reply.Status == 403 && error.Code == "RequestTimeTooSkewed" && !retriedSkew)
            {
                retriedSkew = true;
                // When the error body has no ServerTime, the retry still happens once with the
                // unchanged clock.
                var serverTime = XmlElement("ServerTime", reply.Text);
                if (serverTime != null) _http.Clock.SetFromServerTimeIso(serverTime);
                continue;
            }
            // A reply is transient if either its status or its error code is in the sets, e.g. a
            // 503 with code SlowDown; the wait is 200 to 499 ms, since Next(300) yields 0 to 299.
            var transient = Retry5xx.Contains(reply.Status) || (error.Code is { } busyCode && Retry5xxCodes.Contains(busyCode));
            if (transient && !retried5xx)
            {
                retried5xx = true;
                await _delay(TimeSpan.FromMilliseconds(200 + Random.Shared.Next(300)), ct).ConfigureAwait(false);
                continue;
            }
            // Setting the flag drops the actor tag for this retry and for every later PUT on this
            // client.
            if (reply.Status == 403 && error.Code == "AccessDenied" && actorTagged && !retriedWithoutActor)
            {
                retriedWithoutActor = true;
                _actorTagOff = true;
                continue;
            }
            throw error;
        }
    }

    /// <summary>
    /// Returns the trimmed text between the first opening tag and the next closing tag, or null if
    /// either is missing or the text is blank. For example, name Code in "&lt;Code&gt; X
    /// &lt;/Code&gt;" gives "X"; start skips the name plus the two bracket characters, and tags
    /// with attributes are not matched.
    /// </summary>
    internal static string? XmlElement(string name, string xml)
    {
        var open = xml.IndexOf("<" + name + ">", StringComparison.Ordinal);
        if (open < 0) return null;
        var start = open + name.Length + 2;
        var close = xml.IndexOf("</" + name + ">", start, StringComparison.Ordinal);
        if (close < 0) return null;
        var value = xml[start..close].Trim();
        return value.Length != 0 ? value : null;
    }
}
