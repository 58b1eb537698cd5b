/*
 * Supplies the account's owner id and BrandInfo asynchronously, each with optional cancellation.
 */
using Garvora.Core.Config;

namespace Garvora.Courier.Core;

public interface ICourierAccount
{
    Task<string> OwnerIdAsync(CancellationToken ct = default);

    Task<BrandInfo> BrandAsync(CancellationToken ct = default);
}
