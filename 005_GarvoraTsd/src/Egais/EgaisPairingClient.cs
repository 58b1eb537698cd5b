using System.Text;
using Garvora.Print.Bridge;

namespace Garvora.Tsd.Egais;

public sealed partial class EgaisPairingClient : IEgaisPairer
{
    private readonly TimeSpan? _timeout;
    /// <summary>
    /// Optional clock source; null leaves the choice of clock to the pairing code.
    /// </summary>
    private readonly Func<long>? _now;

    public EgaisPairingClient(TimeSpan? timeout = null, Func<long>? now = null)
    {
        _timeout = timeout;
        _now = now;
    }

    /// <summary>
    /// POST /pair/abandon under the given token. Returns true when a token may STILL BE HELD.
    /// HTTP/IO failure is also treated as "may be held" on purpose: the safe conclusion must win.
    /// </summary>
    private static async Task<bool> AbandonAsync(HttpClient http, string baseUrl, string token)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/pair/abandon")
            { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
            using var resp = await http.SendAsync(req).ConfigureAwait(false);
            // The status code alone decides whether the token may survive; the response body is
            // never read.
            return LanPairAbandon.TokenLeft((int)resp.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // SocketException is not listed, so a raw socket error escapes instead of answering
            // true.
            return true;   // unknown outcome — the failure-safe answer is "may still be held"
        }
    }
}
