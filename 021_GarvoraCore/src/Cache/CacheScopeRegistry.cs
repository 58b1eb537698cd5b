using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Core.Cache;

/// <summary>How much the shared cache is allowed to grow. Two caps: <see cref="MaxPeople"/> bounds how
/// many identities share the one cache root, and <see cref="MaxAgeDays"/> bounds how long a person who
/// stopped using the cache stays in it.</summary>
public sealed record CacheScopeLimits(int MaxPeople = 10, int MaxAgeDays = 30)
{
    public static CacheScopeLimits Default { get; } = new();
}

/// <summary>What a change of access clears, and how far it reaches. <see cref="WipePerson"/> is the
/// drastic one (a change of role) and <see cref="RevokedLocations"/> the narrow one (some locations
/// taken away); <see cref="KeepOnly"/> is the same narrowing expressed the other way round —
/// everything not listed goes. A change with nothing in any of the three has nothing worth
/// touching.</summary>
public sealed record CacheAccessChange(
    bool WipePerson, IReadOnlyList<string> RevokedLocations, IReadOnlyList<string>? KeepOnly)
{
    public static CacheAccessChange None { get; } = new(false, Array.Empty<string>(), null);

    /// <summary>
    /// An empty, non-null KeepOnly is not empty here, because it drops every location.
    /// </summary>
    public bool IsEmpty => !WipePerson && RevokedLocations.Count == 0 && KeepOnly is null;

    /// <summary>Whether data cached for <paramref name="locationId"/> has to go. Location keys are
    /// compared case-insensitively.</summary>
    public bool Drops(string? locationId) =>
        WipePerson || (locationId is not null &&
                       (RevokedLocations.Contains(locationId, StringComparer.OrdinalIgnoreCase) ||
                        KeepOnly is not null && !KeepOnly.Contains(locationId, StringComparer.OrdinalIgnoreCase)));
}

/// <summary>Remembers every person who uses the shared cache root, when they last used it, and the
/// access grant (role plus permitted location keys) they last ran with. A missing or unreadable
/// registry is treated as empty.</summary>
public sealed class CacheScopeRegistry
{
    public const string FileName = "cache-scopes.json";
    private const int Format = 1;

    /// <param name="Role">The role the last recorded run asked under, or null when none was
    /// recorded.</param>
    /// <param name="Locations">Canonical location keys the grant covers, or null when they could not
    /// be established.</param>
    public sealed record Entry(
        string Person, long LastUsedMs, string? Role, IReadOnlyList<string>? Locations);

    private readonly string? _path;
    private readonly object _lock = new();
    /// <summary>
    /// Person keys are compared exactly, while location keys are compared ignoring case.
    /// </summary>
    private readonly Dictionary<string, Entry> _people = new(StringComparer.Ordinal);

    public CacheScopeRegistry(string? path)
    {
        _path = path;
        // The file stores no migration flag, so an existing registry file is what counts as
        // migrated.
        Migrated = path is not null && File.Exists(path);
        Load();
    }

    /// <summary>True once the host has claimed every legacy artefact into a scope (or there was
    /// nothing to claim).</summary>
    public bool Migrated { get; private set; }

    public void MarkMigrated()
    {
        // Saving creates the file, and that lets the next construction report Migrated. With a
        // null path this lasts only for this instance.
        lock (_lock) { Migrated = true; Save(); }
    }

    public IReadOnlyList<Entry> People
    {
        // This returns a copy, so callers can enumerate it without holding the lock.
        get { lock (_lock) return [.. _people.Values.OrderByDescending(e => e.LastUsedMs)]; }
    }

    public Entry? Get(string person)
    {
        lock (_lock) return _people.GetValueOrDefault(person);
    }

    public void Touch(string person, long nowMs)
    {
        lock (_lock)
        {
            _people[person] = _people.TryGetValue(person, out var e)
                ? e with { LastUsedMs = nowMs }
                : new Entry(person, nowMs, null, null);
            Save();
        }
    }

    /// <summary>Record who just ran and what they were granted, and report what that means for the
    /// data they had already cached. A change of role wipes the person; a narrowed set of locations
    /// under the same role revokes the locations that were dropped; when no locations were known
    /// before, everything outside the newly known set goes. Nothing is reported when there was no
    /// earlier grant to compare with, or when the new locations are unknown.</summary>
    public CacheAccessChange Observe(
        string person, string role, IReadOnlyList<string>? locations, long nowMs)
    {
        lock (_lock)
        {
            var previous = _people.GetValueOrDefault(person);
            // Trimmed and de-duplicated, so a key with stray whitespace doesn't read as a change of access.
            var norm = locations?.Select(l => l.Trim()).Where(l => l.Length > 0)
                                 .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var same = previous is not null && string.Equals(previous.Role, role, StringComparison.OrdinalIgnoreCase)
                       && (previous.Locations is null
                           ? norm is null
                           : norm is not null && previous.Locations.Count == norm.Count
                             && previous.Locations.All(l => norm.Contains(l, StringComparer.OrdinalIgnoreCase)));

            _people[person] = new Entry(
                person, Math.Max(nowMs, previous?.LastUsedMs ?? 0), role, norm);
            // When nothing changed, the new timestamp is held only in memory and reaches the file
            // with the next save made for any reason.
            if (same) return CacheAccessChange.None;
            Save();

            // A missing entry, or one made only by Touch, has no role, so there is no earlier
            // grant to compare with.
            if (previous?.Role is null) return CacheAccessChange.None;
            if (!string.Equals(previous.Role, role, StringComparison.OrdinalIgnoreCase))
                // Their old rows belong to a grant that no longer exists, so they go. Everyone
                // else's rows stay exactly where they were.
                return new CacheAccessChange(true, [], null);
            // The entry is still stored with null locations, so the next known set takes the
            // keep-only path.
            if (norm is null) return CacheAccessChange.None;

            // No locations were known before: keep only what is granted now.
            if (previous.Locations is null)
                return new CacheAccessChange(false, [], norm);

            var dropped = previous.Locations.Where(l => !norm.Contains(l, StringComparer.OrdinalIgnoreCase)).ToList();
            return dropped.Count == 0 ? CacheAccessChange.None : new CacheAccessChange(false, dropped, null);
        }
    }

    /// <summary>Enforce the configured caps. Eviction is by age (people not used within
    /// <paramref name="limits"/> go) and then by count (the least recently used go until the set fits),
    /// and <paramref name="current"/> is never among them, even when that means the cap isn't met.
    /// Returns the people removed.</summary>
    public IReadOnlyList<string> Evict(long nowMs, CacheScopeLimits limits, string? current)
    {
        lock (_lock)
        {
            // The 24L keeps the product in long arithmetic, because 30 days is 2,592,000,000 ms,
            // which overflows int. Zero or negative days count as one day.
            var ms = Math.Max(1, limits.MaxAgeDays) * 24L * 3600 * 1000;
            // A cap of zero or less still keeps one person.
            var max = Math.Max(1, limits.MaxPeople);

            var byRecency = _people.Values.OrderByDescending(e => e.LastUsedMs).ToList();
            var remove = new List<string>();
            // The current person takes one slot up front, but only if they have an entry. With
            // MaxPeople 3 and the current person present, two others are kept.
            var keep = current is not null && _people.ContainsKey(current) ? 1 : 0;
            foreach (var e in byRecency)
            {
                if (e.Person == current) continue;
                // The list is newest first, so once the cap is reached every older person goes.
                // Age is checked for each person regardless of the cap.
                if (nowMs - e.LastUsedMs > ms || keep >= max) remove.Add(e.Person);
                else keep++;
            }

            foreach (var p in remove) _people.Remove(p);
            if (remove.Count > 0) Save();
            return remove;
        }
    }

    /// <summary>Forget one person's registry entry.</summary>
    public void Forget(string person)
    {
        lock (_lock) { if (_people.Remove(person)) Save(); }
    }

    /// <summary>Forget every identity belonging to one account. Per-account rather than a bare
    /// <c>_people.Clear()</c> because the registry is shared by every account sharing the root.</summary>
    public IReadOnlyList<string> ForgetAccount(string account)
    {
        lock (_lock)
        {
            var removed = _people.Keys.Where(p => CacheScopes.AccountOf(p) == account).ToList();
            foreach (var p in removed) _people.Remove(p);
            if (removed.Count > 0) Save();
            return removed;
        }
    }

    /// <summary>Every account that has at least one identity in the registry, de-duplicated via
    /// <see cref="CacheScopes.AccountOf"/>.</summary>
    public IReadOnlySet<string> Accounts
    {
        get
        {
            // Identities for which AccountOf gives null are left out.
            lock (_lock) return _people.Keys.Select(CacheScopes.AccountOf)
                                 .OfType<string>().ToHashSet(StringComparer.Ordinal);
        }
    }

    private void Load()
    {
        if (_path is null || !File.Exists(_path)) return;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(_path, Encoding.UTF8)) is not JsonObject root) return;
            if (root["people"] is not JsonArray people) return;
            foreach (var node in people.OfType<JsonObject>())
            {
                // A field of the wrong type makes these casts throw. The catch below ends the load
                // and keeps only the entries read before it.
                var person = (string?)node["person"];
                // Entries without a person are skipped. For a repeated person, the later entry
                // wins.
                if (string.IsNullOrEmpty(person)) continue;
                List<string>? locations = node["locations"] is JsonArray la
                    ? [.. la.Select(x => (string?)x).OfType<string>()]
                    : null;
                _people[person] = new Entry(
                    person, (long?)node["lastUsedMs"] ?? 0, (string?)node["role"], locations);
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException
                                      or InvalidOperationException or FormatException
                                      or UnauthorizedAccessException)
        {
            // Start empty rather than refuse to run.
        }
    }

    private void Save()
    {
        if (_path is null) return;
        var arr = new JsonArray();
        // Ordinal ordering by person keeps the file's content stable across saves.
        foreach (var e in _people.Values.OrderBy(e => e.Person, StringComparer.Ordinal))
        {
            var node = new JsonObject { ["person"] = e.Person, ["lastUsedMs"] = e.LastUsedMs };
            // A null role or null locations is left out, and Load reads its absence back as null.
            if (e.Role is not null) node["role"] = e.Role;
            if (e.Locations is not null) node["locations"] = new JsonArray([.. e.Locations.Select(l => (JsonNode)JsonValue.Create(l)!)]);
            arr.Add(node);
        }
        var root = new JsonObject { ["format"] = Format, ["people"] = arr };

        // Written to a temporary file and moved into place, so readers never see it half-written.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path!)!);
            var tmp = _path + ".tmp";
            // The text is written as UTF-8 without a byte-order mark.
            File.WriteAllText(tmp, root.ToJsonString(), new UTF8Encoding(false));
            File.Move(tmp, _path!, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best effort — the cache itself is fine; only its size management is degraded.
        }
    }
}
