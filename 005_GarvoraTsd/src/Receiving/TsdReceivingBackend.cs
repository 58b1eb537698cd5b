/*
 * Maps each receiving operation onto a POST through TsdApi, and every request body carries the
 * caller's owner and warehouse ids, added by Body. An invoice photo takes two steps. First, mode
 * "upload" on "receiving/invoice" returns a URL and a photo key. Then the bytes go by PUT straight
 * to that URL, and the key is returned. The collected keys are later passed to
 * StartRecognitionAsync, and RecognitionAsync reads the state. ActAsync decodes a base64 PDF, and
 * TsdApiReason reduces any non-Ok result to one string code.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving;

/// <summary>
/// Фото счёта для загрузки: байты и тип содержимого.
/// </summary>
public sealed record InvoicePhoto(byte[] Bytes, string ContentType = "image/jpeg");

/// <summary>
/// Акт расхождений PDF: имя файла и байты.
/// </summary>
public sealed record DiscrepancyActPdf(string FileName, byte[] Pdf);

/// <summary>
/// IReceivingBackend поверх TsdApi: те же эндпоинты бэка, без своего транспорта.
/// <para>
/// Загрузка фото: PUT по url, выданному бэком (байты через бэк не проходят),
/// затем <c>start</c>.
/// </para>
/// </summary>
public sealed class TsdReceivingBackend : IReceivingBackend
{
    /// <summary>
    /// One lazily built client with a 90-second timeout, shared by every instance that was given no
    /// upload client of its own.
    /// </summary>
    private static readonly Lazy<HttpClient> UploadHttp = new(()
        => new HttpClient { Timeout = TimeSpan.FromSeconds(90) });

    private readonly TsdApi _api;
    private readonly TsdSessionClient.Who _who;
    private readonly string _lang;
    /// <summary>
    /// When this is null, uploads go through UploadHttp.
    /// </summary>
    private readonly HttpClient? _upload;

    /// <param name="upload">Другой источник байт подключают явным клиентом.</param>
    public TsdReceivingBackend(TsdApi api, TsdSessionClient.Who who, string lang,
        HttpClient? upload = null)
    {
        _api = api;
        _who = who;
        _lang = lang;
        _upload = upload;
    }

    /// <summary>
    /// Pairs whose value is null are skipped, so optional keys stay out of the body. For example,
    /// Body(("sessionId", "s1")) gives {userId, warehouseId, sessionId: "s1"}, and Body() gives
    /// only the two ids.
    /// </summary>
    private JsonObject Body(params (string Key, JsonNode? Value)[] pairs)
    {
        var b = new JsonObject { ["userId"] = _who.OwnerId, ["warehouseId"] = _who.WarehouseId };
        foreach (var (k, v) in pairs)
            if (v is not null)
                b[k] = v;
        return b;
    }

    /// <inheritdoc />
    public Task<TsdApiResult<ReceivingBases>> BasesAsync()
        => _api.PostJsonAsync("receiving/bases", Body(), ReceivingBases.Parse);

    /// <inheritdoc />
    public Task<TsdApiResult<ReceivingSessionInfo>> SessionAsync(string sessionId)
        => _api.PostJsonAsync("sessions/get",
            Body(("sessionId", sessionId)),
            o => ReceivingSessionInfo.Parse(o)
                 ?? throw new InvalidOperationException("no session"));

    /// <inheritdoc />
    public async Task<TsdApiResult<string>> UploadInvoicePhotoAsync(
        string recognitionId, InvoicePhoto photo)
    {
        // 1) URL на загрузку и ключ фото.
        var lease = await _api.PostJsonAsync("receiving/invoice",
            Body(("mode", "upload"), ("recognitionId", recognitionId),
                 ("contentType", photo.ContentType)),
            o => (Url: TsdJson.Str(o, "url") ?? throw new InvalidOperationException("no url"),
                  Key: TsdJson.Str(o, "photoKey") ?? throw new InvalidOperationException("no key")))
            .ConfigureAwait(false);
        // Only the Ok case carries the URL and key; any other outcome returns before a single byte
        // is sent.
        if (lease is not TsdApiResult<(string Url, string Key)>.Ok ok)
            return lease.Map(_ => "");  // только ошибка/логаут

        // 2) Байты — напрямую по выданному url, мимо бэка, без заголовка авторизации.
        try
        {
            using var content = new ByteArrayContent(photo.Bytes);
            content.Headers.ContentType = new MediaTypeHeaderValue(photo.ContentType);
            // An explicitly supplied client takes precedence over the shared one.
            using var resp = await (_upload ?? UploadHttp.Value).PutAsync(ok.Value.Url, content)
                .ConfigureAwait(false);
            // A non-2xx reply becomes Network("upload"), the same as a transport failure, so
            // TsdApiReason.Of returns "upload" in both cases.
            return resp.IsSuccessStatusCode
                ? new TsdApiResult<string>.Ok(ok.Value.Key)
                : new TsdApiResult<string>.Network("upload");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A timeout of the shared client surfaces as TaskCanceledException and lands here.
            // Exceptions of other types are not caught and propagate to the caller.
            return new TsdApiResult<string>.Network("upload");
        }
    }

    /// <inheritdoc />
    public Task<TsdApiResult<bool>> StartRecognitionAsync(
        string recognitionId, IReadOnlyList<string> photoKeys)
        => _api.PostJsonAsync("receiving/invoice",
            Body(("mode", "start"), ("recognitionId", recognitionId),
                ("photoKeys", new JsonArray(photoKeys.Select(k => (JsonNode?)k).ToArray())),
                ("lang", _lang)),
            _ => true);

    /// <inheritdoc />
    public Task<TsdApiResult<RecognitionState>> RecognitionAsync(string recognitionId)
        => _api.PostJsonAsync("receiving/invoice",
            Body(("mode", "get"), ("recognitionId", recognitionId)),
            RecognitionState.Parse);

    /// <inheritdoc />
    public Task<TsdApiResult<DiscrepancyActPdf>> ActAsync(string sessionId)
        => _api.PostJsonAsync("sessions/act",
            Body(("sessionId", sessionId), ("lang", _lang)),
            o => new DiscrepancyActPdf(
                TsdJson.Str(o, "fileName") ?? "act-" + sessionId + ".pdf",
                Convert.FromBase64String(
                    TsdJson.Str(o, "pdfBase64") ?? throw new InvalidOperationException("no pdf"))));
}

/// <summary>Причина провала результата ТСД — код бэка или сетевой.</summary>
public static class TsdApiReason
{
    /// <summary>
    /// Код бэка/сетевой, снятый с результата.
    /// </summary>
    public static string Of<T>(TsdApiResult<T> r) => r switch
    {
        TsdApiResult<T>.Failed f => f.Code,
        TsdApiResult<T>.Network n => n.Error,
        TsdApiResult<T>.Unauthorized => "unauthorized",
        _ => "",
    };
}
