using Garvora.Core;

namespace Garvora.Auth.Orders;

/// <summary>
/// Session values the orders list reads.
/// </summary>
public interface IOrdersListAuth
{
    /// <summary>
    /// Each value is fetched asynchronously, so it can be resolved or refreshed when read.
    /// </summary>
    Task<string> ApiBaseAsync(CancellationToken ct = default);
    Task<string> OriginAsync(CancellationToken ct = default);
    Task<string> IdTokenAsync(CancellationToken ct = default);
    Task<string> OwnerIdAsync(CancellationToken ct = default);
    Task<string> UserSubAsync(CancellationToken ct = default);
    /// <summary>
    /// The bucket the list reads from, following the same data.* naming that writer stamps check.
    /// </summary>
    Task<string> DataBucketAsync(CancellationToken ct = default);
}

/// <summary>The cache the orders list writes to and reads back with its age.</summary>
public interface IOrdersListStore
{
    Task PutAsync(string key, string text, CancellationToken ct = default);
    /// <summary>
    /// Null when nothing is cached under the key; otherwise the text and its age.
    /// </summary>
    Task<(string, long)?> PeekAgedAsync(string key, CancellationToken ct = default);
}
