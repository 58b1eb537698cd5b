using System.Threading;
using System.Threading.Tasks;

namespace Garvora.UiPersonalization;

/// <summary>Loads and saves one preferences document for an identity.</summary>
public interface IPreferencesTransport
{
    /// <summary>
    /// A null ifNoneMatch makes the fetch unconditional.
    /// </summary>
    Task<TransportResult> GetAsync(PrefIdentity identity, string document, string? ifNoneMatch = null, CancellationToken ct = default);

    /// <summary>
    /// ifMatch is non-nullable, so every patch is conditional on a known version.
    /// </summary>
    Task<TransportResult> PatchAsync(
        PrefIdentity identity,
        string document,
        string patchJson,
        string ifMatch,
        CancellationToken ct = default);
}

/// <summary>How a preferences response is classified.</summary>
public enum ResponseClass
{
    Saved,
    Rebase,
    Conflict,
    Denied,
    Invalid,
    Retry,
}
