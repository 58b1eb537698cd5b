using Garvora.Sync;

namespace Garvora.Tsd.Lookup;

/// <summary>Исход создания карточки; <paramref name="PhotoError"/> — код сбоя фото, когда товар создан без картинки.</summary>
public sealed record CreateResult(CatalogOutcome Outcome, string? PhotoError = null);

/// <summary>Раздельный создание (deferred) и привязка (ADR-0008). Фото — приветствуемая, но не
/// блокирующая часть: при его провале товар создаётся без картинки, чек сообщает об этом.</summary>
public sealed class CatalogFlow
{
    private readonly ILookupBackend backend;
    private readonly Func<string> _newOpId;

    /// <summary>Без <paramref name="newOpId"/> — свежий UUIDv7-ключ идемпотентности на операцию.</summary>
    public CatalogFlow(ILookupBackend backend, Func<string>? newOpId = null)
    {
        this.backend = backend;
        // Each operation gets its own idempotency key, so a retried create or attach can be
        // recognised by the server as the same operation.
        _newOpId = newOpId ?? (() => Uuid7.Generate(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
    }

    /// <summary>Фото сначала (если есть и прошло), затем товар; результат матча склеен.</summary>
    /// <param name="jpeg">Картинка товара; <c>null</c> — создать без фото.</param>
    public async Task<CreateResult> CreateAsync(NewProductDraft draft, byte[]? jpeg)
    {
        // One key is shared by the photo slot and the create call, which ties the uploaded photo
        // to this product.
        var opId = _newOpId();
        string? photoError = null;
        var withPhoto = false;
        // A null photo skips the photo request entirely; the product is created with withPhoto
        // false and no photo error.
        if (jpeg is not null)
        {
            switch (await backend.PhotoUrlAsync(opId))
            {
                case TsdApiResult<string>.Ok url:
                    // A failed upload does not stop creation: the product is still created without
                    // a picture and the result carries "upload".
                    if (await backend.UploadAsync(url.Value, jpeg)) withPhoto = true;
                    else photoError = "upload";
                    break;
                case TsdApiResult<string>.Failed f:
                    photoError = f.Code;
                    break;
                // Only a network failure aborts the whole create, because the product itself could
                // not be sent either.
                case TsdApiResult<string>.Network:
                    return new(new CatalogOutcome.Offline());
                // Any other result, such as an auth failure, is reported as "unauthorized" and
                // creation continues without a photo.
                default:
                    photoError = "unauthorized";
                    break;
            }
        }
        var outcome = Map(await backend.CreateAsync(draft, opId, withPhoto));
        return new(outcome, photoError);
    }

    /// <summary>Привязывает <paramref name="code"/> к товару.</summary>
    public async Task<CatalogOutcome> AttachAsync(string productId, string code) =>
        Map(await backend.AttachAsync(productId, code, _newOpId()));

    /// <summary>
    /// The barcode_taken case must come before the 403 case, otherwise a taken code with status 403
    /// would be reported as a denial.
    /// </summary>
    private static CatalogOutcome Map(TsdApiResult<CatalogOutcome.Done> r) => r switch
    {
        TsdApiResult<CatalogOutcome.Done>.Ok ok => ok.Value,
        TsdApiResult<CatalogOutcome.Done>.Network => new CatalogOutcome.Offline(),
        TsdApiResult<CatalogOutcome.Done>.Failed { Code: "barcode_taken" } f =>
            CatalogOutcome.ParseTaken(f.Body) ?? new CatalogOutcome.Taken("", ""),
        TsdApiResult<CatalogOutcome.Done>.Failed { Status: 403 } f =>
            f.Code is "forbidden" or "operation_disabled"
                ? new CatalogOutcome.Denied(f.Code)
                : new CatalogOutcome.Failed(f.Code),
        TsdApiResult<CatalogOutcome.Done>.Failed f => new CatalogOutcome.Failed(f.Code),
        _ => new CatalogOutcome.Failed("unauthorized"),
    };
}
