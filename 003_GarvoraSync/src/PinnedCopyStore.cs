namespace Garvora.Sync;

using System.Security.Cryptography;
using System.Text.Json.Nodes;

/// <summary>One pinned document: the reference TO the body lives here; the body itself lives in
/// the blob store under its content hash.</summary>
public sealed record PinnedEntry(
    CopyDomain Domain,
    string DocKey,
    string? Blob,
    string? Version,
    long FetchedAtMs);

/// <summary>
/// A validated, committed pinned-copy generation (§39.15.16/.18). Immutable; the committed
/// <see cref="SetVersion"/> is computed once, on first use, and is what the admission gate pins.
/// </summary>
public sealed class WorkingSetManifest
{
    public const int Format = 1;

    public WorkingSetManifest(string scope, long generation, long committedAtMs,
                              IReadOnlyList<PinnedEntry> entries)
    {
        Scope = scope;
        Generation = generation;
        CommittedAtMs = committedAtMs;
        Entries = entries;
    }

    public string Scope { get; }
    public long Generation { get; }
    public long CommittedAtMs { get; }
    public IReadOnlyList<PinnedEntry> Entries { get; }

    /// <summary>The committed generation identity: the lowercase hex SHA-256 of the UTF-8 bytes of
    /// one line per entry (domain wire name, document key and blob hash, separated by NUL; "-" for
    /// a committed absence), entries sorted by domain wire name then document key, lines joined
    /// by newlines.</summary>
    public string SetVersion => _setVersion ??= PinnedCopyStore.Sha256Hex(
        System.Text.Encoding.UTF8.GetBytes(string.Join("\n",
            Sorted(Entries).Select(e => $"{CopyDomainWire.Wire(e.Domain)}\0{e.DocKey}\0{e.Blob ?? "-"}"))));

    private string? _setVersion;

    /// <summary>The oldest body date among the pinned entries of one domain (the double-backfill
    /// check's cutoff, §39.15.10); null when the domain has no pinned body.</summary>
    public long? OldestFetchedAtMs(CopyDomain domain) =>
        Entries.Where(e => e.Domain == domain).Select(e => (long?)e.FetchedAtMs).Min();

    /// <summary>The pinned entry for a document, else null.</summary>
    public PinnedEntry? Entry(CopyDomain domain, string docKey) =>
        Entries.FirstOrDefault(e => e.Domain == domain && e.DocKey == docKey);

    /// <summary>
    /// Ordinal ordering keeps SetVersion identical across cultures and machines for the same
    /// entries.
    /// </summary>
    internal static IEnumerable<PinnedEntry> Sorted(IEnumerable<PinnedEntry> entries) =>
        entries.OrderBy(e => CopyDomainWire.Wire(e.Domain), StringComparer.Ordinal)
               .ThenBy(e => e.DocKey, StringComparer.Ordinal);
}

/// <summary>The effective manifest of one scope: the committed one, or — when <see cref="Damaged"/>
/// — the retained previous one (§39.15.18).</summary>
public sealed record WorkingSetStatus(WorkingSetManifest Manifest, bool FromPrevious, bool Damaged);

/// <summary>
/// The pinned local-copy generations (§39.15.16): content-addressed immutable blobs + an
/// atomically replaced manifest per service identity, bounded to one previous generation.
/// Instances serialise all access internally; the admission gate pins one committed
/// <see cref="WorkingSetManifest.SetVersion"/> per operation.
/// </summary>
public sealed class PinnedCopyStore
{
    /// <summary>Body-re-fetch / touch interval (§39.15.17): the same key+version is not
    /// re-written within it, so normal browsing does not churn the SSD (default 10 min).</summary>
    public const long TouchMs = 600_000;

    /// <summary>
    /// The default reserve is 32 MiB, which is 33,554,432 bytes kept free beyond each blob written.
    /// </summary>
    public const long MinFreeBytesDefault = 32L * 1024 * 1024;

    public const string DirName = "local-copy-pinned";

    private const string Current = "current.json", Previous = "previous.json";

    private readonly string _root;
    private readonly Func<string, long> _freeBytes;
    private readonly long _minFreeBytes;
    private readonly Action<string, byte[]> _writeAtomic;
    private readonly object _lock = new();
    private readonly Dictionary<string, (WorkingSetManifest? Current, WorkingSetManifest? Previous)> _manifests =
        new(StringComparer.Ordinal);

    /// <param name="freeBytes">Free space on the filesystem holding a given path (injected draining knob).</param>
    /// <param name="writeAtomic">Writes a file whole-or-not-at-all (temp file + rename); injectable to
    /// model a crash mid-write. Blob AND manifest writes both go through it.</param>
    public PinnedCopyStore(string root, Func<string, long>? freeBytes = null,
                           long minFreeBytes = MinFreeBytesDefault,
                           Action<string, byte[]>? writeAtomic = null)
    {
        _root = Path.GetFullPath(root);
        _freeBytes = freeBytes ?? DefaultFreeBytes;
        _minFreeBytes = minFreeBytes;
        _writeAtomic = writeAtomic ?? DefaultWriteAtomic;
    }

    /// <summary>The pinned root (holds the manifest generations and the blob store); the
    /// composition shell registers it as a local-pinned eviction provider (§39.14.3).</summary>
    public string Root => _root;

    private string BlobsDir => Path.Combine(_root, "blobs");
    private string SetsDir => Path.Combine(_root, "sets");

    /// <summary>The snapshot a committed entry says, or null on miss/torn/unverifiable. Blob
    /// bytes are hash-verified before materialising; a torn entry (body referenced, file
    /// absent) is skipped rather than read (§39.15.16).</summary>
    public CopySnapshot? Get(string scope, CopyDomain domain, string docKey)
    {
        lock (_lock)
        {
            var (cur, prev) = Generations(scope);
            // Current comes before previous. An entry whose blob is missing or fails verification
            // in current falls through to the same key in the previous generation.
            foreach (var manifest in new[] { cur, prev })
            {
                var e = manifest?.Entry(domain, docKey);
                if (e is null) continue;
                // A committed absence is answered without touching the blob store, and it is never
                // treated as a miss.
                if (e.Blob is null)   // committed absence (§39.6.4)
                    return new CopySnapshot(scope, domain, docKey, null, e.Version, null, e.FetchedAtMs, false);
                var body = ReadBlob(e.Blob);
                if (body is not null)
                    return new CopySnapshot(scope, domain, docKey, body, e.Version, null, e.FetchedAtMs, false);
            }
            return null;
        }
    }

    /// <summary>The committed (current) manifest, falling back to the previous one when the
    /// current never committed — or null when the scope has no generation at all.</summary>
    public WorkingSetManifest? Manifest(string scope) { lock (_lock) { var (c, p) = Generations(scope); return c ?? p; } }

    /// <summary>The effective manifest plus whether opening read the retained previous
    /// generation and whether the committed manifest was damaged (§39.15.18).</summary>
    public WorkingSetStatus? Status(string scope)
    {
        lock (_lock)
        {
            var dir = SetDir(scope);
            var (cur, prev) = Generations(scope);
            var current = cur ?? prev;
            // Damaged means a current.json file exists but did not validate, or the effective
            // manifest references a blob that is missing or fails its hash.
            var damaged = (File.Exists(Path.Combine(dir, Current)) && cur is null)
                || (current?.Entries.Any(e => e.Blob is { } h && ReadBlob(h) is null) ?? false);
            // A damaged set with no manifest still reports its damage; WorkingSetSummary drops the
            // null manifest from dates and version.
            if (current is null && !damaged) return null;
            return new WorkingSetStatus(current!, FromPrevious: cur is null && prev is not null, Damaged: damaged);
        }
    }

    /// <summary>Commit one settled exchange (§39.15.17/.19): gate, body-identity/touch,
    /// blob-then-manifest, keep-previous, sweep. Failure never raises.</summary>
    public PinOutcome Commit(CopySnapshot snapshot, long nowMs)
    {
        lock (_lock)
        {
            try { return CommitLocked(snapshot, nowMs); }
            catch (Exception) { _manifests.Remove(snapshot.Scope); return PinOutcome.KeptPrevious; }
        }
    }

    /// <summary>Every pinned scope with a readable manifest, for the shell's provider
    /// enumeration (§39.14.3).</summary>
    public IReadOnlyList<string> Scopes()
    {
        lock (_lock)
        {
            // When no scope has ever been committed, an empty list is returned without creating
            // the directory.
            if (!Directory.Exists(SetsDir)) return [];
            return Directory.EnumerateDirectories(SetsDir)
                .Select(d => ReadManifest(Path.Combine(d, Current)) ?? ReadManifest(Path.Combine(d, Previous)))
                .Where(m => m is not null)!.Select(m => m!.Scope).ToList();
        }
    }

    /// <summary>Drop one scope's manifests and sweep unreferenced blobs.</summary>
    public void DeleteScope(string scope)
    {
        lock (_lock)
        {
            var dir = SetDir(scope);
            // Blobs are not deleted directly, because other scopes may share them. The sweep
            // afterwards removes only the ones nothing references.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            _manifests.Remove(scope);
            SweepLocked();
        }
    }

    /// <summary>Remove the whole pinned root (flag-off / all-browse-off; idempotent).</summary>
    public void DeleteAll()
    {
        lock (_lock)
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
            _manifests.Clear();
        }
    }

    /// <summary>Startup sweep entry point (§39.15.18): removes temp droppings and unreferenced
    /// blobs, judging which blobs to protect from manifests readable right now.</summary>
    public void Sweep() { lock (_lock) SweepLocked(); }

    // MARK: - Blob bytes

    /// <summary>SHA-256 of some bytes, as lowercase HEX TEXT. It names the blob files and the
    /// per-scope set directories, and is the form <see cref="WorkingSetManifest.SetVersion"/>
    /// takes.</summary>
    public static string Sha256Hex(byte[] bytes) =>
        Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>Write <paramref name="bytes"/> to <paramref name="target"/> whole-or-not-at-all:
    /// a uniquely named sibling temp file flushed with data+metadata (fsync) then renamed into
    /// place, then best-effort removed (no-op after the rename). No partial file is ever at the
    /// destination path; no durability is claimed beyond local SSD caching parity
    /// (§39.15.16) — a power loss may lose the blob and its manifest entry together.</summary>
    public static void DefaultWriteAtomic(string target, byte[] bytes)
    {
        // A fresh GUID per write keeps concurrent or leftover temp files from colliding. CreateNew
        // throws rather than reuse an existing file.
        var temp = $"{target}.tmp-{Guid.NewGuid():N}";
        try
        {
            using (var fs = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes);
                // Flushing to disk before the rename means the renamed file never exposes
                // unwritten data after a crash.
                fs.Flush(flushToDisk: true);
            }
            // Overwrite lets a blob with an identical hash, or a damaged one, be replaced in
            // place.
            File.Move(temp, target, overwrite: true);
        }
        finally { TryDelete(temp); }
    }

    // MARK: - Locked core

    private PinOutcome CommitLocked(CopySnapshot s, long nowMs)
    {
        var (cur, prev) = Generations(s.Scope);
        var current = cur ?? prev;
        var bodyBytes = s.Body is null ? null : System.Text.Encoding.UTF8.GetBytes(s.Body);
        var hash = bodyBytes is null ? null : Sha256Hex(bodyBytes);
        var old = current?.Entry(s.Domain, s.DocKey);

        // (2) Not-modified/touch: same key + version + same committed representation → skip or
        //     touch. Handles settle-time `R.version` legitimately differing from the
        //     response-start effective version (the absence-fetch case, §39.15.17).
        var sameIdentity = old is not null && old.Blob == hash && old.Version == s.Version;
        // When the identity is unchanged, only the stored length is compared, to avoid hashing the
        // blob on every touch. A new or different body needs a verified read, so a corrupt file
        // with the same name gets rewritten.
        var bodyPresent = bodyBytes is null || (sameIdentity ? BlobLength(hash!) == bodyBytes.Length : ReadBlob(hash!) is not null);
        // Same key, version and body within TouchMs is a no-op. For example, fetched 300,000 ms
        // after the stored time gives Unchanged, while 600,000 ms or more rewrites the manifest.
        if (sameIdentity && bodyPresent && s.FetchedAtMs - old!.FetchedAtMs < TouchMs)
            return PinOutcome.Unchanged;

        // (3) Capacity gate: a blob about to be written needs contents-size + the minimum free
        //     space on the filesystem holding the pinned root (ancestor walk — not created before the gate).
        if (bodyBytes is not null && !bodyPresent)
        {
            // The root may not exist yet, and nothing is created until the gate passes. The
            // nearest existing ancestor is what gets measured.
            var anchor = ExistingAncestor(_root);
            // The body size plus the reserve must fit. For example, a 1 MiB body with the default
            // reserve needs 33 MiB free, or the previous generation is kept.
            if (_freeBytes(anchor) < bodyBytes.Length + _minFreeBytes)
                return PinOutcome.KeptPrevious;
            Directory.CreateDirectory(BlobsDir);
            _writeAtomic(Path.Combine(BlobsDir, hash!), bodyBytes);
        }
        // Taking the later of the two times keeps a touch from moving the stored fetch time
        // backwards when snapshots settle out of order.
        var fetchedAt = sameIdentity ? Math.Max(s.FetchedAtMs, old!.FetchedAtMs) : s.FetchedAtMs;

        // (4) Next manifest (whole) → (5) keep-previous → atomic manifest write.
        var entry = new PinnedEntry(s.Domain, s.DocKey, hash, s.Version, fetchedAt);
        // Any existing entry for the same domain and key is replaced rather than duplicated. The
        // list stays in the order SetVersion hashes.
        var entries = WorkingSetManifest.Sorted(
            (current?.Entries ?? [])
            .Where(e => e.Domain != s.Domain || e.DocKey != s.DocKey)
            .Append(entry)).ToList();
        // The first commit for a scope gets generation 1. Each commit increments from the
        // generation it was built on.
        var next = new WorkingSetManifest(s.Scope, (current?.Generation ?? 0) + 1, nowMs, entries);

        var dir = SetDir(s.Scope);
        Directory.CreateDirectory(dir);
        var temp = Path.Combine(dir, $"{Current}.tmp-{Guid.NewGuid():N}");
        try
        {
            _writeAtomic(temp, Encode(next));
            var confPath = Path.Combine(dir, Current);
            // The new manifest is fully on disk under a temp name before the current one is moved
            // aside. A crash after that move but before the next one leaves only previous.json,
            // and Generations then serves it as the fallback.
            if (File.Exists(confPath))
                File.Move(confPath, Path.Combine(dir, Previous), overwrite: true);
            // Without overwrite this move fails if current.json reappeared. The finally block then
            // removes the temp file, and Commit reports KeptPrevious.
            File.Move(temp, confPath);
        }
        finally { TryDelete(temp); }
        // The cache must match the files just renamed. The replaced generation becomes previous,
        // so only one older generation is ever retained.
        _manifests[s.Scope] = (next, cur ?? prev);   // previous = the generation this commit replaced

        // (6) Orphan sweep: blobs referenced by neither retained generation.
        SweepLocked();
        return PinOutcome.Committed;
    }

    private (WorkingSetManifest? Current, WorkingSetManifest? Previous) Generations(string scope)
    {
        // Manifests are read from disk once per scope and then served from the cache. Every
        // mutation path must update or remove this entry.
        if (_manifests.TryGetValue(scope, out var cached)) return cached;
        var dir = SetDir(scope);
        var cur = ReadManifest(Path.Combine(dir, Current));
        var prev = ReadManifest(Path.Combine(dir, Previous));
        // Keyed strictly by the MANIFEST's own scope: a generation that declares a different
        // scope than the one requested is never loaded as a working set for this one and is
        // treated as absent (`null` = unreadable or declares another scope).
        _manifests[scope] = cached = (cur is null || cur.Scope == scope ? cur : null,
                                      prev is null || prev.Scope == scope ? prev : null);
        return cached;
    }

    /// <summary>
    /// Hashing the scope gives a fixed-length, filesystem-safe directory name whatever characters
    /// the scope contains.
    /// </summary>
    private string SetDir(string scope) => Path.Combine(SetsDir, Sha256Hex(System.Text.Encoding.UTF8.GetBytes(scope)));

    /// <summary>Read + hash-verify a blob; null = absent or corrupt (never served as the
    /// document; the caller falls back to the dated cache).</summary>
    private string? ReadBlob(string hash)
    {
        byte[] bytes;
        try { bytes = File.ReadAllBytes(Path.Combine(BlobsDir, hash)); }
        catch (Exception) { return null; }
        // The hex text is compared exactly. Any byte change, or a file name that is not the
        // lowercase hex of its contents, reads as absent.
        return Sha256Hex(bytes) == hash ? System.Text.Encoding.UTF8.GetString(bytes) : null;
    }

    private long BlobLength(string hash)
    {
        var f = new FileInfo(Path.Combine(BlobsDir, hash));
        return f.Exists ? f.Length : -1;
    }

    private void SweepLocked()
    {
        var referenced = new HashSet<string>(StringComparer.Ordinal);
        var unreadable = false;
        if (Directory.Exists(SetsDir))
            foreach (var dir in Directory.EnumerateDirectories(SetsDir))
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    // Leftover temp files from interrupted atomic writes are deleted here, so they
                    // are never parsed as manifests.
                    if (Path.GetFileName(file).Contains(".tmp-", StringComparison.Ordinal)) { TryDelete(file); continue; }
                    var m = ReadManifest(file);
                    // Without one readable manifest the referenced set is incomplete, so no blob
                    // is deleted on this pass. Only temp files go.
                    if (m is null) unreadable = true;          // can't know → protect every blob
                    else referenced.UnionWith(m.Entries.Select(e => e.Blob).OfType<string>());
                }
        if (!Directory.Exists(BlobsDir)) return;
        foreach (var file in Directory.EnumerateFiles(BlobsDir))
        {
            var name = Path.GetFileName(file);
            // Blob temp files are always removed. A named blob survives if any retained generation
            // of any scope references it, because blobs are shared by content hash.
            if (name.Contains(".tmp-", StringComparison.Ordinal) || (!unreadable && !referenced.Contains(name)))
                TryDelete(file);
        }
    }

    // MARK: - Manifest codec (validated JSON, last-committed semantics on parse failure)

    private static byte[] Encode(WorkingSetManifest m)
    {
        var entries = new JsonArray();
        foreach (var e in m.Entries)
            entries.Add(new JsonObject
            {
                ["domain"] = CopyDomainWire.Wire(e.Domain),
                ["docKey"] = e.DocKey,
                ["blob"] = e.Blob,
                ["version"] = e.Version,
                ["fetchedAtMs"] = e.FetchedAtMs,
            });
        var obj = new JsonObject
        {
            ["format"] = WorkingSetManifest.Format,
            ["scope"] = m.Scope,
            ["generation"] = m.Generation,
            ["committedAtMs"] = m.CommittedAtMs,
            ["setVersion"] = m.SetVersion,
            ["entries"] = entries,
        };
        return System.Text.Encoding.UTF8.GetBytes(obj.ToJsonString());
    }

    /// <summary>Parse + validate a manifest file; null on absence or ANY validation failure
    /// (unknown format / truncated / corrupt JSON / wrong shapes). Callers then use the retained
    /// previous generation, or empty + damaged (§39.15.18) — a parseable manifest that
    /// declares another scope is dropped by <see cref="Generations"/> instead.</summary>
    internal static WorkingSetManifest? ReadManifest(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            if (JsonNode.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8)) is not JsonObject o) return null;
            // Only the exact format number is accepted. A missing, non-numeric or different format
            // makes the whole file unreadable.
            if (o["format"] is not JsonNode fv || fv.GetValueKind() != System.Text.Json.JsonValueKind.Number || o["format"]!.GetValue<int>() != WorkingSetManifest.Format) return null;
            if (o["entries"] is not JsonArray arr) return null;
            var entries = new List<PinnedEntry>(arr.Count);
            foreach (var node in arr)
            {
                if (node is not JsonObject eo) return null;
                // A malformed entry throws and is caught below, so one bad entry rejects the
                // entire manifest rather than dropping just that entry.
                var domain = CopyDomainWire.FromWire(Str(eo, "domain")) ?? throw new FormatException("domain");
                entries.Add(new PinnedEntry(domain, Str(eo, "docKey") ?? throw new FormatException("docKey"), Str(eo, "blob"),
                    Str(eo, "version"), eo["fetchedAtMs"]!.GetValue<long>()));
            }
            return new WorkingSetManifest(Str(o, "scope") ?? throw new FormatException("scope"),
                                          o["generation"]!.GetValue<long>(), o["committedAtMs"]!.GetValue<long>(), entries);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Non-string and missing values both read as null. For blob and version, null is a legitimate
    /// committed value.
    /// </summary>
    private static string? Str(JsonObject o, string key) => o[key] is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    // MARK: - Defaults

    private static long DefaultFreeBytes(string path)
    {
        // Free space is measured on the drive root of the path, so the result covers the whole
        // volume.
        try { return new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace; }
        catch (Exception) { return long.MaxValue; }   // can't measure → never gate the user
    }

    private static string ExistingAncestor(string path)
    {
        var dir = new DirectoryInfo(path);
        while (dir is not null && !dir.Exists) dir = dir.Parent;
        // If no ancestor exists, the original path is measured, and the default free-space probe
        // tolerates failure there.
        return dir?.FullName ?? path;
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch (Exception) { } }
}
