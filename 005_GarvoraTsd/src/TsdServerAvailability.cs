using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// <summary>Server-side availability of one operation: whether it works now, and if not, why.</summary>
public sealed record TsdServerAvailability(bool Enabled, TsdBlockReason? Reason = null)
{
    /// <summary>
    /// The advertised operation menu as availability per operation: reason strings map to
    /// <see cref="TsdBlockReason"/> tokens. Unknown operation keys and non-object entries are skipped,
    /// so operations the menu omits are absent from the result.
    /// </summary>
    public static IReadOnlyDictionary<TsdOperationKind, TsdServerAvailability> ParseMenu(string json)
    {
        JsonObject? root = TsdJson.ParseObject(json);
        var map = new Dictionary<TsdOperationKind, TsdServerAvailability>();
        // Unparseable or non-object JSON gives an empty map, not an exception.
        if (root is null) return map;
        foreach (var (key, node) in root)
        {
            // Keys that don't map to a known operation, and entries that aren't objects, are
            // dropped rather than failing the whole menu.
            if (TsdOperationKinds.FromWire(key) is not { } kind || node is not JsonObject o) continue;
            // A missing or non-boolean "enabled" counts as disabled, so a malformed entry blocks
            // the operation instead of allowing it.
            map[kind] = new TsdServerAvailability(TsdJson.Bool(o, "enabled") ?? false, TsdBlockReasons.FromWire(TsdJson.Str(o, "reason")));
        }
        return map;
    }
}
