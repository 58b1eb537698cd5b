/*
 * Fetches the receipt for an operation id over HTTP and turns it into a ReceiptRead. GetAsync asks
 * the auth source for the token, API base and brand on every call, builds the GET URL and returns
 * the raw status and body; the explicit IReceiptSource member exposes the same pair. ReadAsync
 * passes that pair, with the injected clock's time, to OpsReceipt.Read and turns any thrown error
 * except caller cancellation into a Failed read.
 */
using System.Net;
using System.Net.Http.Headers;

namespace Garvora.Sync;

/// <summary>Real HTTP receipt source: <c>GET …/admin/storage/ops/{operationId}?brand=…</c>,
/// Bearer id token. Non-2xx without a body is returned as-is for the caller to classify.</summary>
public sealed class OpsReceiptHttp : IReceiptReading, IReceiptSource
{
    private readonly HttpClient _http;
    private readonly IReceiptAuth _auth;
    private readonly Func<long> _clock;

    public OpsReceiptHttp(IReceiptAuth auth, HttpClient? http = null, Func<long>? clock = null)
    {
        _auth = auth;
        _http = http ?? DefaultHttp.Value;
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    Task<(int, string)> IReceiptSource.ReadAsync(string operationId, CancellationToken ct) =>
        GetAsync(operationId, ct);

    public async Task<(int status, string body)> GetAsync(string operationId, CancellationToken ct)
    {
        var token = await _auth.IdTokenAsync().ConfigureAwait(false);
        // An empty or missing token returns 401 without sending a request, so OpsReceipt.Read
        // reports the read as unauthorized.
        if (string.IsNullOrEmpty(token)) return (401, null);
        var apiBase = (await _auth.ApiBaseAsync().ConfigureAwait(false)).TrimEnd('/');
        var brand = await _auth.BrandDomainAsync().ConfigureAwait(false);
        // The operation id and the brand are both escaped, so reserved characters stay inside
        // their path segment or query value.
        var url = $"{apiBase}/admin/storage/ops/{Uri.EscapeDataString(operationId)}?brand={Uri.EscapeDataString(brand)}";

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return ((int)resp.StatusCode, body);
    }

    public async Task<ReceiptRead> ReadAsync(string operationId, CancellationToken ct = default)
    {
        try
        {
            var (status, body) = await GetAsync(operationId, ct).ConfigureAwait(false);
            // The clock is read after the response arrives, so a date-form checkAfter is measured
            // from that moment.
            return OpsReceipt.Read(status, body, _clock());
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation the caller asked for propagates. A cancellation from the client
            // timeout falls through to the catch below.
            throw;
        }
        catch (Exception e)
        {
            // The Failed read records whether NetworkErrors.IsOffline judges the error to be lost
            // connectivity.
            return new ReceiptRead.Failed(e.Message, NetworkErrors.IsOffline(e));
        }
    }

    /// <summary>
    /// One client is built lazily and shared by every instance given no client of its own. Its
    /// 20-second timeout ends up as a Failed read.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultHttp = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(20) });
}
