/*
 * Declares the station-mode cloud calls. These are a register challenge, registration that carries
 * a role, a station challenge bound to brand, owner, location and installation that returns a
 * string, and a refresh that returns StationDocs. ServerTimeSec gives server time in seconds.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Sync.Autonomy;

/// <summary>Networked station-mode surface.</summary>
public interface IStationCloud
{
    Task<StationRegisterChallenge> RegisterChallengeAsync(string locationId, string installationId,
        CancellationToken ct = default);
    Task<StationDocs> RegisterAsync(string pop, string label, string role,
        CancellationToken ct = default);
    Task<string> StationChallengeAsync(string brand, string ownerId, string locationId,
        string installationId, CancellationToken ct = default);
    Task<StationDocs> StationRefreshAsync(string pop, CancellationToken ct = default);

    long ServerTimeSec { get; }
}
