using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Storage;

namespace Garvora.Pos.Service.Arrange;

/// <summary>Cloud saveback state of the POS arranging view's local pile.</summary>
public enum CategoryOrderCloudState
{
    /// <summary>Nothing pending — the cloud has every change.</summary>
    Saved,
    /// <summary>A saveback is pending or the last one did not land.</summary>
    Waiting,
    /// <summary>The last saveback found no cloud file.</summary>
    NoFile,
    /// <summary>The cloud refused the saveback.</summary>
    Refused
}

/// <summary>The arranging strip's state for a location: the tier, the number
/// of pending edits and the last recorded save outcome.</summary>
/// <param name="State">The tier.</param>
/// <param name="Count">Pending edits.</param>
/// <param name="Last">The last recorded save outcome, if any.</param>
public sealed record CategoryOrderCloudStatus(CategoryOrderCloudState State, int Count = 0,
    CategoryOrderSaveKind? Last = null)
{
    /// <summary>Nothing pending.</summary>
    public static readonly CategoryOrderCloudStatus Clean = new(CategoryOrderCloudState.Saved, 0, null);
}

/// <summary>
/// POS view of its own non-persisted parent/child arrangement edits — a compact
/// pile of the grouping edits that survives tab switches and POS restarts.
/// Persisted as one JSON file keyed by location; a missing/corrupt file reads as
/// empty. Each entry also carries the last save outcome and the own-page
/// groupings.
/// </summary>
/// <param name="path">The single JSON file (e.g.
/// <c>%LocalAppData%\Garvora\category-order-local.json</c>).</param>
public sealed class PosCategoryOrderLocal(string path)
{
    /// <summary>The file name inside the operator's local data folder.</summary>
    public const string FileName = "category-order-local.json";

    /// <summary>The file's absolute path.</summary>
    public string Path { get; } = path;

    /// <summary>Maximum edits kept per location — a bound for the unsaved pile.</summary>
    public const int MaxEdits = 200;

    /// <summary>
    /// Serialises every read-modify-write within this instance; nothing here coordinates other
    /// instances or processes using the same path.
    /// </summary>
    private readonly object _gate = new();

    private JsonObject LoadAll()
    {
        try
        {
            // The file is re-read on every call. A missing file or a root that is not an object
            // yields an empty set of locations.
            return (System.IO.File.Exists(Path) ? JsonNode.Parse(System.IO.File.ReadAllText(Path)) as JsonObject : null)
                   ?? [];
        }
        catch (Exception exc) when (exc is JsonException || exc is System.IO.IOException || exc is UnauthorizedAccessException)
        {
            return [];
        }
    }

    private void Write(JsonObject all)
    {
        try
        {
            // A bare file name has no folder part, so there is nothing to create.
            string? folder = System.IO.Path.GetDirectoryName(Path);
            if (!String.IsNullOrEmpty(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }

            // Atomic replace: a power cut mid-write must not leave an unreadable file.
            string temporary = Path + ".tmp";
            // The temporary file sits beside the target, so the move replaces it in one step on
            // the same volume.
            System.IO.File.WriteAllText(temporary, all.ToJsonString());
            System.IO.File.Move(temporary, Path, overwrite: true);
        }
        catch (Exception exc) when (exc is System.IO.IOException || exc is UnauthorizedAccessException)
        {
            // Unwritable storage only degrades the pile to in-memory behaviour.
        }
    }

    private void Mutate(string locationId, Action<JsonObject> change)
    {
        lock (_gate)
        {
            JsonObject all = LoadAll();
            // The entry is edited on a detached copy, which is stored back under the key below.
            JsonObject entry = all[locationId] is JsonObject existing ? (JsonObject)existing.DeepClone() : [];
            change(entry);
            // Order matters: an emptied pile is removed first, so the check below also drops the
            // outcome that described it.
            if (entry["edits"] is JsonArray leftover && leftover.Count == 0)
            {
                entry.Remove("edits");
            }
            // The outcome only means something next to edits it describes.
            if (!entry.ContainsKey("edits"))
            {
                entry.Remove("last");
            }
            // No own-page groupings left is no "own" part.
            if (entry["own"] is JsonObject leftOwn && leftOwn.Count == 0)
            {
                entry.Remove("own");
            }
            // A location with nothing left is removed entirely rather than kept as an empty
            // object.
            if (entry.Count == 0)
            {
                all.Remove(locationId);
            }
            else
            {
                all[locationId] = entry;
            }
            // Every mutation rewrites the whole file, all locations included.
            Write(all);
        }
    }

    /// <summary>This location's unsaved edits, oldest first; empty when there
    /// are none (or the file is unreadable).</summary>
    public IReadOnlyList<CategoryOrderChange> Edits(string locationId)
    {
        lock (_gate)
        {
            // Stored entries that CategoryOrderChange.Of cannot read are skipped.
            return (LoadAll()[locationId] is JsonObject entry && entry["edits"] is JsonArray array
                ? new List<CategoryOrderChange>(array.Select(CategoryOrderChange.Of).OfType<CategoryOrderChange>())
                : Array.Empty<CategoryOrderChange>());
        }
    }
    /// <summary>Every location id with at least one unsaved edit.</summary>
    public IReadOnlyList<string> Locations()
    {
        lock (_gate)
        {
            // Only locations with pending edits are listed; an entry holding only own-page
            // groupings is not.
            List<string> ids =
            [
                .. LoadAll().Where(kv => kv.Value is JsonObject entry
                    && entry["edits"] is JsonArray edits && edits.Count > 0).Select(kv => kv.Key)
            ];
            return ids;
        }
    }


    /// <summary>Appends one edit to this location's pile, capped at
    /// <see cref="MaxEdits"/> (oldest dropped first). Invalid changes are
    /// refused.</summary>
    public void Add(string locationId, CategoryOrderChange change)
    {
        // An invalid change is refused before the file is touched.
        if (!change.IsValid)
        {
            return;
        }

        Mutate(locationId, entry =>
        {
            if (entry["edits"] is not JsonArray edits)
            {
                entry["edits"] = edits = [];
            }
            edits.Add(change.ToJson());
            // With 200 edits pending, adding one more drops the oldest, and that dropped edit is
            // never uploaded.
            while (edits.Count > MaxEdits)
            {
                edits.RemoveAt(0);
            }
        });
    }

    /// <summary>Removes this location's oldest <paramref name="count"/> edits — a
    /// saved batch, leaving any edits made while it was in flight. The recorded
    /// outcome goes too: the remainder awaits its own save.</summary>
    public void Drop(string locationId, int count)
    {
        Mutate(locationId, entry =>
        {
            if (entry["edits"] is not JsonArray edits)
            {
                return;
            }
            // A count at or beyond the pile's size leaves it empty, and Mutate then removes the
            // edits.
            entry["edits"] = new JsonArray(edits.Skip(count).Select(n => n?.DeepClone()).ToArray());
            entry.Remove("last");
        });
    }

    /// <summary>Drops every edit pending upload for this location.</summary>
    public void ClearEdits(string locationId)
    {
        // Removing the edits also removes the recorded outcome, through Mutate's cleanup.
        Mutate(locationId, entry => entry.Remove("edits"));
    }

    /// <summary>The outcome of this location's last cloud save, if recorded.</summary>
    public CategoryOrderSaveKind? Last(string locationId)
    {
        lock (_gate)
        {
            // Only a string naming a CategoryOrderSaveKind is accepted; any other shape reads as
            // no outcome.
            return LoadAll()[locationId] is JsonObject entry && entry["last"] is JsonValue value
                && value.GetValueKind() == JsonValueKind.String
                && Enum.TryParse(value.GetValue<string>(), out CategoryOrderSaveKind kind)
                    ? kind : null;
        }
    }

    /// <summary>Records the outcome of this location's last cloud save (only
    /// while edits are pending).</summary>
    public void SetLast(string locationId, CategoryOrderSaveKind kind)
    {
        Mutate(locationId, entry =>
        {
            // Without pending edits nothing is recorded, though the file is still rewritten.
            if (entry.ContainsKey("edits"))
            {
                entry["last"] = kind.ToString();
            }
        });
    }

    /// <summary>Current view state: the given parents with this location's
    /// unsaved edits overlaid in order (a reset clears everything).</summary>
    /// <param name="locationId">The location the pile belongs to.</param>
    /// <param name="pointRaw">The raw parents JSON; malformed shapes read empty.</param>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Point(string locationId, JsonNode? pointRaw)
    {
        IReadOnlyDictionary<string, IReadOnlyList<string>> view = PosCategoryOrder.Read(pointRaw);
        foreach (CategoryOrderChange change in Edits(locationId))
        {
            // Edits replay oldest first; a reset discards everything before it, and later edits
            // build on the empty view.
            view = change.Reset ? PosCategoryOrder.None : PosCategoryOrder.SetParent(view, change.Parent, change.Ids);
        }

        return view;
    }

    /// <summary>Whether a pending edit is a reset of the tile order.</summary>
    public bool PendingTileReset(string locationId) =>
        Edits(locationId).Any(c => c.Reset && c.TileOrder);

    /// <summary>The arranging strip's state for this location — nothing pending
    /// is <see cref="CategoryOrderCloudStatus.Clean"/>; otherwise NoFile and
    /// Denied outcomes map to NoFile and Refused, and anything else (or no
    /// recorded outcome) is Waiting.</summary>
    public CategoryOrderCloudStatus Status(string locationId)
    {
        IReadOnlyList<CategoryOrderChange> edits = Edits(locationId);
        if (edits.Count == 0)
        {
            return CategoryOrderCloudStatus.Clean;
        }

        CategoryOrderSaveKind? last = Last(locationId);
        // Offline, Failed, Invalid, or no outcome at all all show as Waiting; only NoFile and
        // Denied get their own state.
        CategoryOrderCloudState state = last is null ? CategoryOrderCloudState.Waiting : last switch
        {
            CategoryOrderSaveKind.NoFile => CategoryOrderCloudState.NoFile,
            CategoryOrderSaveKind.Denied => CategoryOrderCloudState.Refused,
            _ => CategoryOrderCloudState.Waiting
        };

        return new(state, edits.Count, last);
    }

    /// <summary>This location's uncommitted own-page groupings —
    /// <c>{ parent: [childIds] }</c>; empty when none (or on a malformed
    /// file).</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Own(string locationId)
    {
        lock (_gate)
        {
            // A location without an entry or without "own" reads as empty.
            return PosCategoryOrder.Read(LoadAll()[locationId]?["own"]);
        }
    }

    /// <summary>Records one own-page edit into this location's uncommitted own
    /// state: the parent's child list is set from <c>Ids</c>; a
    /// <see cref="CategoryOrderChange.Reset"/> drops the whole own state, and an
    /// empty result drops it too. No-op for invalid changes.</summary>
    public void SetOwn(string locationId, CategoryOrderChange change)
    {
        if (!change.IsValid)
        {
            return;
        }

        Mutate(locationId, entry =>
        {
            if (change.Reset)
            {
                entry.Remove("own");
                return;
            }
            IReadOnlyDictionary<string, IReadOnlyList<string>> next =
                PosCategoryOrder.SetParent(entry["own"], change.Parent, change.Ids);
            // Setting a parent's children to nothing can empty the own state, which is then
            // dropped rather than stored empty.
            if (next.Count == 0)
            {
                entry.Remove("own");
                return;
            }
            entry["own"] = PosCategoryOrder.ToJson(next);
        });
    }
}
