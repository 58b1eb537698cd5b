/*
 * Declares the enums for the lookup screen's create blocks, notices and catalog errors. It also
 * declares the backend that looks up a code, fetches a global hint, and creates or attaches a
 * product under an operation id. Product photos go through the same backend.
 */
namespace Garvora.Tsd.Lookup;

public enum LookupCreateBlock
{
    NoRight,
    Disabled,
}

public enum LookupNoticeKind
{
    QueuedForLater,
    LookupFailed,
    Created,
    CreatedNoMenu,
    Attached,
    UnknownCode,
    SeveralProducts,
    NotProductCode,
    BadScan,
    SessionCreated,
}

public enum CatalogErrorKind
{
    BarcodeTaken,
    NoRight,
    Disabled,
    NeedsNetwork,
    SaveFailed,
    PhotoFailed,
}

public interface ILookupBackend
{
    Task<TsdApiResult<LookupResponse>> LookupAsync(string code);
    Task<TsdApiResult<GlobalHint>> GlobalAsync(string code);
    /// <summary>
    /// Create and attach both carry an operation id and return the same CatalogOutcome.Done
    /// payload; create also says whether a photo follows.
    /// </summary>
    Task<TsdApiResult<CatalogOutcome.Done>> CreateAsync(NewProductDraft draft, string opId, bool photo);
    Task<TsdApiResult<CatalogOutcome.Done>> AttachAsync(string productId, string code, string opId);
    /// <summary>
    /// PhotoUrlAsync returns a url string for an operation id, and UploadAsync takes a url plus
    /// JPEG bytes and reports success only as a bool.
    /// </summary>
    Task<TsdApiResult<string>> PhotoUrlAsync(string opId);
    Task<bool> UploadAsync(string url, byte[] jpeg);
}
