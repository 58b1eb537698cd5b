/*
 * File names for the membership and option-stop outbox caches, plus the two write seams for those
 * edits. Membership writes load the dish, then send a delta or a full menu item by category and
 * item id. Option-stop writes load the item's canonical JSON, which can be null, and send only
 * deltas.
 */
namespace Garvora.Business.Menu;

using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

/// <summary>File names of the offline queue caches.</summary>
public static class OfflineQueueFiles
{
    public const string Membership = "membership-outbox.json";
    public const string OptionStop = "option-stop-outbox.json";
}

public interface IMembershipApi
{
    Task<EditableDish> LoadDishAsync(string itemId, CancellationToken ct = default);
    Task<bool> WriteDeltaAsync(string categoryId, string itemId, JsonObject delta, CancellationToken ct = default);
    Task<bool> WriteFullAsync(string categoryId, string itemId, JsonObject menuItem, CancellationToken ct = default);
    string NowIso();
}

public interface IOptionStopApi
{
    Task<JsonObject?> LoadCanonAsync(string itemId, CancellationToken ct = default);
    Task<bool> WriteDeltaAsync(string categoryId, string itemId, JsonObject delta, CancellationToken ct = default);
}
