/*
 * Loads the courier track and the proof-of-delivery link for one order over HTTP GET. Each call
 * turns the response into a result case the caller can branch on. Each request builds its query
 * with DeliveryProgress.Query and the brand domain, which is read fresh on every call. It sends
 * the query through the injected fetch delegate, then maps network failures, status codes and
 * bodies to result cases. Track bodies are parsed by DeliveryProgress.ParseTrack.
 */
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Business.Data;

namespace Garvora.Business.Delivery;

public sealed class DeliveryProgressRepository
{
    /// <summary>
    /// Any GET delegate can be supplied; Of wires it to env.ApiAsync without a request body.
    /// </summary>
    private readonly System.Func<string, CancellationToken, Task<ApiResponse>> fetch;
    private readonly System.Func<string> brandDomain;

    /// <summary>GET-запрос по пути и источник домена бренда.</summary>
    public DeliveryProgressRepository(
        System.Func<string, CancellationToken, Task<ApiResponse>> get,
        System.Func<string> brand)
    {
        this.fetch = get;
        this.brandDomain = brand;
    }

    public static DeliveryProgressRepository Of(BusinessEnv env) => new(
        (path, ct) => env.ApiAsync(HttpMethod.Get, path, null, ct),
        () => env.Brand.Domain);

    /// <summary>
    /// Returns the body's top-level "error" string, or null when the body is not an object or the
    /// field is not a string.
    /// </summary>
    private static string? Err(ApiResponse r)
        => BusinessEnv.ParseObject(r.Body)?["error"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var e) ? e : null;

    /// <summary>
    /// HTTP and IO failures and timeouts become null. A TaskCanceledException is rethrown when ct
    /// itself was cancelled, so the caller's cancellation propagates, and any other exception also
    /// escapes.
    /// </summary>
    private async Task<ApiResponse?> TryGet(string path, CancellationToken ct)
    {
        try { return await fetch(path, ct).ConfigureAwait(false); }
        catch (System.Exception e) when (e is HttpRequestException or System.IO.IOException
                                         || e is System.Threading.Tasks.TaskCanceledException && !ct.IsCancellationRequested)
        { return null; }
    }

    /// <summary>GET /courier/track. 200 с точкой ⇒ точка; 200 без точки / 404 ⇒
    /// точек нет; иной код / сбой сети ⇒ ошибка.</summary>
    public async Task<DeliveryTrackLoad> TrackAsync(string domain, string orderId, CancellationToken ct = default)
    {
        var r = await TryGet(DeliveryProgress.Query(DeliveryProgress.TrackPath, domain, orderId, brandDomain()), ct).ConfigureAwait(false);
        if (r is null) return new DeliveryTrackLoad.Failed("network_error");
        // A 404 means there is no track yet, not an error.
        if (r.Status == 404) return new DeliveryTrackLoad.None();
        if (!r.Ok) return new DeliveryTrackLoad.Failed(Err(r) ?? "http_" + r.Status.ToString(CultureInfo.InvariantCulture));
        // A 200 whose body has neither a valid coordinate pair nor a timestamp also yields None.
        var point = DeliveryProgress.ParseTrack(BusinessEnv.ParseObject(r.Body));
        return point is null ? new DeliveryTrackLoad.None() : new DeliveryTrackLoad.Ok(point);
    }

    /// <summary>GET /courier/pod. 200 {url} ⇒ ссылка; 403 ⇒ доступ запрещён;
    /// 404 not_found ⇒ ссылки нет; иной 404 / иной код / сбой сети ⇒ ошибка.</summary>
    public async Task<DeliveryPodLink> PodLinkAsync(string domain, string orderId, CancellationToken ct = default)
    {
        var r = await TryGet(DeliveryProgress.Query(DeliveryProgress.PodPath, domain, orderId, brandDomain()), ct).ConfigureAwait(false);
        if (r is null) return new DeliveryPodLink.Failed("network_error");
        if (r.Status == 403) return new DeliveryPodLink.Forbidden();
        // Only an explicit error "not_found" means there is no link; any other 404 is reported as
        // unavailable.
        if (r.Status == 404)
            return Err(r) == "not_found"
                ? new DeliveryPodLink.Missing()
                : (DeliveryPodLink)new DeliveryPodLink.Failed("unavailable");
        if (!r.Ok) return new DeliveryPodLink.Failed(Err(r) ?? "http_" + r.Status.ToString(CultureInfo.InvariantCulture));
        var o = BusinessEnv.ParseObject(r.Body);
        var u = o?["url"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        // Only absolute http or https URLs are accepted; anything else, including a missing url,
        // becomes bad_reply.
        return u is not null && (u.StartsWith("https://", System.StringComparison.Ordinal)
                                 || u.StartsWith("http://", System.StringComparison.Ordinal))
            ? new DeliveryPodLink.Url(u)
            : new DeliveryPodLink.Failed("bad_reply");
    }
}
