using Garvora.Auth.Aws;
using Garvora.Core.Config;
using Garvora.Core.Session;

namespace Garvora.Orders.Kiosk;

/// <summary>
/// The signed-in session as the stop-list's account: a brand on the AWS circuit writes, under the session's
/// owner, into the brand's data bucket.
/// </summary>
public sealed class SessionKioskAvailabilityAccount(ISessionProviding sessions) : IKioskAvailabilityAccount
{
    public Task<bool> IsAwsAsync(CancellationToken ct = default) => Task.FromResult(sessions.Brand.Circuit == BrandCircuit.Aws);

    public async Task<string> OwnerIdAsync(CancellationToken ct = default) =>
        await sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false) ?? throw new NotSignedInException();

    public Task<string> DataBucketAsync(CancellationToken ct = default) => Task.FromResult(sessions.Brand.DataBucket);
}
