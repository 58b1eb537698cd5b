/*
 * Failure kinds, sales channels and the network seam of the sales channels page. The page reads
 * and patches a location profile. For each channel it checks the connection and reads or saves
 * override documents. WriteProfileAsync reports success as a bool, while SaveOverridesAsync
 * returns a JsonObject.
 */
namespace Garvora.Business.Menu;

using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public enum ChannelFailure { Offline, Session, Forbidden, Unavailable, Server, NotLanded }
public enum SalesChannel { Web, Wolt, Glovo, YandexEda }

/// <summary>Narrow seam between the sales channels page and its network calls.</summary>
public interface IChannelsApi
{
    bool IsYc { get; }
    Task<JsonObject> ReadProfileAsync(string locationId, CancellationToken ct = default);
    Task<bool> WriteProfileAsync(string locationId, JsonObject patch, CancellationToken ct = default);
    Task<bool> ConnectedAsync(SalesChannel ch, string locationId, CancellationToken ct = default);
    Task<JsonObject> ReadOverridesAsync(SalesChannel ch, string locationId, CancellationToken ct = default);
    Task<JsonObject> SaveOverridesAsync(SalesChannel ch, string locationId, JsonObject overrides, CancellationToken ct = default);
}
