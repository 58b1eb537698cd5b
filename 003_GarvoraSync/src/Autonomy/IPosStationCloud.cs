/*
 * Declares the cloud calls a POS station makes: a challenge for a given purpose, location and
 * installation, then registration and delegation calls that take proof strings. The bundle arrives
 * in two steps: BundleAsync returns a ticket, and PageAsync fetches raw bytes by fetch token and
 * page index. ServerTimeSec exposes the server clock in seconds.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync.Autonomy;

/// <summary>POS station cloud surface: registration, delegation and a
/// two-step bundle fetch.</summary>
public interface IPosStationCloud
{
    long ServerTimeSec { get; }
    Task<StationRegisterChallenge> ChallengeAsync(string purpose, string locationId, string installationId,
        CancellationToken ct = default);
    Task<StationDocs> RegisterAsync(string pop, string label, CancellationToken ct = default);
    Task DelegationAsync(string pop, string devicePop, CancellationToken ct = default);
    Task<PosBundleTicket> BundleAsync(string pop, CancellationToken ct = default);
    Task<byte[]> PageAsync(string fetchToken, int n, CancellationToken ct = default);
}
