/*
 * Implements ILookupBackend on top of TsdApi: each POST body starts from Base, which carries the
 * owner and warehouse ids, and each endpoint has its own response parser. Create and attach pass
 * the caller's opId as an Idempotency-Key header, and no call retries. Adding a photo takes two
 * steps: PhotoUrlAsync fetches a URL for an opId, then UploadAsync PUTs the JPEG to it through a
 * separate HttpClient.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Garvora.Print;
using Garvora.Scan;
using Garvora.Sync;

namespace Garvora.Tsd.Lookup;

/// <summary>미등록 신규 생성 폼 입력값(서식 검증은 호출자 몫).</summary>
public sealed record NewProductDraft(string Name, string Unit, double Price, string? Code, string? CategoryName);

/// <summary>
/// Lookup 본건의 서버 연동 — <see cref="TsdApi"/>(TsdSessionClient 위임) 얹기. 오프라인 경로는
/// 호출자가 큐잉(LookupFlow/LookupPage 몫). 자동 리트라이 없음(이중 생성 방지, 앱 규약).
/// </summary>
public sealed class TsdLookupBackend(TsdApi api, TsdSessionClient.Who who, string lang, HttpClient? uploadHttp = null) : ILookupBackend
{
    /// <summary>
    /// When no client is injected, every instance shares the one lazily created default client.
    /// </summary>
    private readonly HttpClient _upload = uploadHttp ?? DefaultUpload.Value; // 서명 URL PUT용(Bearer 미포함)

    /// <summary>
    /// Pairs whose value is null are skipped, so optional fields such as code or categoryName are
    /// left out of the body instead of being sent as null.
    /// </summary>
    private JsonObject Base(params (string k, JsonNode? v)[] pairs)
    {
        var o = new JsonObject { ["userId"] = who.OwnerId, ["wh"] = who.WarehouseId };
        foreach (var (k, v) in pairs)
            if (v != null) o[k] = v;
        return o;
    }

    public Task<TsdApiResult<LookupResponse>> LookupAsync(string code)
        => api.PostJsonAsync("lookup", Base(("code", code), ("lang", lang)), LookupResponse.Parse);

    /// <summary>전역 카탈로그 후발 확인(쿼리키 분리로 스테일 덮어씀 방지는 호출자 몫).</summary>
    public Task<TsdApiResult<GlobalHint>> GlobalAsync(string code)
        => api.GetJsonAsync("lookup/global", [("userId", who.OwnerId), ("wh", who.WarehouseId), ("code", code)],
            LookupResponse.ParseGlobalLookup);

    /// <summary>
    /// The opId goes both into the body and into the Idempotency-Key header, and the price is
    /// formatted through TsdJson.Number.
    /// </summary>
    public Task<TsdApiResult<CatalogOutcome.Done>> CreateAsync(NewProductDraft draft, string opId, bool photo)
        => api.PostJsonAsync("catalog/create", Base(
            ("opId", opId), ("name", draft.Name), ("unit", draft.Unit), ("price", TsdJson.Number(draft.Price)),
            ("code", draft.Code), ("categoryName", draft.CategoryName), ("photo", photo)),
            CatalogOutcome.ParseOk, headers: new Dictionary<string, string> { ["Idempotency-Key"] = opId });

    /// <summary>
    /// Unlike create, attach sends the opId only as the header and not in the body.
    /// </summary>
    public Task<TsdApiResult<CatalogOutcome.Done>> AttachAsync(string productId, string code, string opId)
        => api.PostJsonAsync("catalog/attach", Base(("productId", productId), ("code", code)),
            CatalogOutcome.ParseOk, headers: new Dictionary<string, string> { ["Idempotency-Key"] = opId });

    /// <summary>
    /// A response without "url" makes the parser throw FormatException.
    /// </summary>
    public Task<TsdApiResult<string>> PhotoUrlAsync(string opId)
        => api.PostJsonAsync("catalog/photo", Base(("opId", opId)),
            o => TsdJson.Str(o, "url") ?? throw new FormatException("no url"));

    /// <summary>서명 URL에 JPEG PUT(펌웨어 규약: Content-Type image/jpeg, 일회용 타임아웃 60s·Bearer 불포함).</summary>
    public async Task<bool> UploadAsync(string url, byte[] jpeg)
    {
        // A non-success status or any exception, a timeout included, gives false, so callers get
        // no error details.
        try
        {
            using var content = new ByteArrayContent(jpeg);
            content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
            using var resp = await _upload.PutAsync(url, content).ConfigureAwait(false);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Created on first use, with a 15 s connect timeout and a 60 s limit for the whole request.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultUpload = new(() => new HttpClient(new SocketsHttpHandler
    { ConnectTimeout = TimeSpan.FromSeconds(15) })
    { Timeout = TimeSpan.FromSeconds(60) });
}
