using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Device.Bridge;

/// <summary>
/// Tear down a pairing session the holder has abandoned.
/// </summary>
public static class LanPairAbandon
{
    public static async Task<bool> AbandonAsync(HttpClient http, string baseUrl, string token, CancellationToken ct = default)
    {
        // The client's own Timeout surfaces as an exception while ct is uncancelled, so it counts
        // as left. Cancelling ct rethrows instead.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/pair/abandon");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Empty content keeps the round trip small.
            request.Content = new ByteArrayContent(System.Array.Empty<byte>());
            using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
            // Any completed response is judged by status alone: 204 and 401 keep the token, while
            // 403 and 500 wipe it.
            return TokenLeft((int)response.StatusCode);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // Unreachable server: treat the holder as left.
            return true;
        }
    }

    /// <summary>
    /// Handles a pinned channel whose certificate no longer matches: when a token is held,
    /// abandons the pairing session first, then returns
    /// <see cref="LanPairOutcome{T}.EchoMismatch"/> carrying whether the token was left.
    /// </summary>
    public static async Task<LanPairOutcome<T>> MismatchAsync<T>(HttpClient http, string baseUrl, string echoed, string token, CancellationToken ct = default)
        where T : class
    {
        // A blank or whitespace token sends no request and reports false.
        var left = !string.IsNullOrWhiteSpace(token);
        if (left)
        {
            left = await AbandonAsync(http, baseUrl, token, ct).ConfigureAwait(false);
        }

        return new LanPairOutcome<T>.EchoMismatch(echoed, left);
    }

    /// <summary>
    /// True when the response status means the token must be wiped: any status outside
    /// the 2xx range, except 401.
    /// </summary>
    public static bool TokenLeft(int status) => status < 200 || status > 299 && status != 401;
}
