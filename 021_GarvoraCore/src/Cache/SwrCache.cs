using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Core.Cache;

/// <summary>
/// On-disk stale-while-revalidate cache. The caller reads synchronously (<see cref="Peek"/>) and
/// serves immediately, then revalidates; this class never touches the network and never blocks
/// the caller for longer than the bounded lock around in-memory state. Keys are hashed to file
/// names; each file carries its own key so a hex collision can never serve the wrong entry.
/// </summary>
public sealed class SwrCache
{
    /// <summary>
    /// The three limits bound the cache: MaxBytes (32 MiB = 33,554,432 bytes) and MaxEntries apply
    /// per directory when it is pruned, and MemoryEntries caps the in-memory LRU.
    /// </summary>
    public const long MaxBytes = 32L * 1024 * 1024;
    public const int MaxEntries = 500;
    public const int MemoryEntries = 128;

    /// <summary>
    /// 14 days = 1,209,600,000 ms. Reads compare this against the stamp inside the file, and
    /// pruning compares it against the file's last-write time.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);

    private readonly string _dir;
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private readonly Dictionary<string, LinkedListNode<MemEntry>> _mem = new(StringComparer.Ordinal);
    private readonly LinkedList<MemEntry> _lru = new();
    /// <summary>
    /// MinValue makes the first Put after construction prune at once.
    /// </summary>
    private DateTimeOffset _lastPrune = DateTimeOffset.MinValue;

    public SwrCache(string directory, TimeProvider? time = null)
    {
        _dir = directory;
        _time = time ?? TimeProvider.System;
    }

    public string Directory => _dir;

    /// <summary>
    /// Partition source, read on every access. <c>null</c> source → unpartitioned (files sit
    /// directly in <see cref="Directory"/>). When the source yields a name, files live under
    /// <c>p-&lt;32hex&gt;</c> and in-memory entries are scoped to that partition. A source that
    /// yields an empty name or throws disables the cache for that access.
    /// </summary>
    public Func<string>? Partition { get; set; }

    /// <summary>
    /// Gives "p-" plus 32 hex chars (128 bits of SHA-256). The "partition:" salt keeps a partition
    /// directory name from ever equalling a key's file name.
    /// </summary>
    public static string PartitionDirName(string partition) => "p-" + FileName("partition:" + partition).Substring(0, 32);

    // Memory entries carry a partition prefix on their key ("partition\nkey") when partitioned;
    // the composite key only ever lives here — disk files still store the logical key so a file
    // can be probed on its own and the hex-collision guard applies per logical key.
    private string? CurrentDir(out string memPrefix)
    {
        memPrefix = "";
        Func<string>? source = Partition;
        if (source is null)
            return _dir;
        string? partition;
        // A throwing source counts as no partition, so the access is skipped rather than served
        // from the wrong directory.
        try { partition = source(); } catch { partition = null; }
        if (string.IsNullOrEmpty(partition))
            return null;
        // The newline separator is what the Clear* methods use to tell partitioned memory keys
        // from unpartitioned ones.
        memPrefix = partition + "\n";
        return Path.Combine(_dir, PartitionDirName(partition));
    }

    public string? Peek(string key) => PeekAged(key)?.Text;

    /// <summary>
    /// Fresh entry plus its stored timestamp, for callers that weigh the entry's age themselves.
    /// The same MaxAge eviction as <see cref="Peek"/>: an expired or mismatched file is deleted.
    /// </summary>
    public (string Text, long TsMs)? PeekAged(string key)
    {
        // Time and partition are read before taking the lock, so a throwing or slow source never
        // holds it.
        long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        string? dir = CurrentDir(out string mp);
        if (dir is null)
            return null;
        string mkey = mp + key;
        lock (_lock)
        {
            if (_mem.TryGetValue(mkey, out LinkedListNode<MemEntry>? node))
            {
                // The age check is inclusive: an entry exactly MaxAge old still counts as fresh.
                if (now - node.Value.TsMs <= (long)MaxAge.TotalMilliseconds)
                {
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    return (node.Value.Text, node.Value.TsMs);
                }
                DropMem(mkey);
            }
            string file = Path.Combine(dir, FileName(key));
            string raw;
            try
            {
                if (!File.Exists(file))
                    return null;
                raw = File.ReadAllText(file, Encoding.UTF8);
            }
            catch (IOException) { return null; }
            // A corrupt file, or one whose stored key differs from this key (a hash collision), is
            // deleted so it cannot be served.
            if (!TryParse(raw, out long ts, out string storedKey, out string text) || storedKey != key)
            {
                TryDelete(file);
                return null;
            }
            if (now - ts > (long)MaxAge.TotalMilliseconds)
            {
                TryDelete(file);
                return null;
            }
            // A disk hit is promoted into memory under the partition-scoped key.
            Remember(mkey, ts, text);
            return (text, ts);
        }
    }

    public void Put(string key, string text)
    {
        long now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        string? dir = CurrentDir(out string mp);
        if (dir is null)
            return;
        lock (_lock)
        {
            System.IO.Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, FileName(key));
            // Writes go to a temp file that is then renamed over the target, so readers never see
            // a partial file. Pruning skips the "tmp-" prefix.
            string tmp = Path.Combine(dir, "tmp-" + Guid.NewGuid().ToString("N"));
            try
            {
                // File layout: "1700000000000\nkey\nbody". This is a UTF-8 stamp line without a
                // BOM, then the key line, then a body that may contain newlines.
                File.WriteAllText(tmp, now.ToString(CultureInfo.InvariantCulture) + "\n" + key + "\n" + text, new UTF8Encoding(false));
                File.Move(tmp, file, overwrite: true);
            }
            catch (IOException) { TryDelete(tmp); }
            catch (UnauthorizedAccessException) { TryDelete(tmp); }
            // Memory is updated even when the disk write failed, so this process keeps serving the
            // text it just put.
            Remember(mp + key, now, text);
            // Only the directory just written is pruned. Other partitions are pruned on their own
            // Puts.
            PruneIfDue(dir);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _mem.Clear();
            _lru.Clear();
            // Clear removes root files and "p-*" directories. Any other subdirectory is left in
            // place.
            if (!System.IO.Directory.Exists(_dir))
                return;
            foreach (string f in System.IO.Directory.EnumerateFiles(_dir))
                TryDelete(f);
            foreach (string p in PartitionDirs())
                TryDeleteDir(p);
        }
    }

    public void ClearPartition(string partition)
    {
        lock (_lock)
        {
            string mp = partition + "\n";
            // The key list is snapshotted with ToList because DropMem mutates _mem during the
            // loop.
            foreach (string k in _mem.Keys.Where(k => k.StartsWith(mp, StringComparison.Ordinal)).ToList())
                DropMem(k);
            TryDeleteDir(Path.Combine(_dir, PartitionDirName(partition)));
        }
    }

    /// <summary>Delete the root-level (unpartitioned) files, leaving partition subdirectories
    /// untouched. Called when a session becomes partitioned so the installation-shared legacy
    /// cache cannot serve another owner's bytes.</summary>
    public void ClearUnpartitioned()
    {
        lock (_lock)
        {
            // Unpartitioned memory keys are exactly those without the newline separator.
            foreach (string k in _mem.Keys.Where(k => !k.Contains('\n')).ToList())
                DropMem(k);
            if (!System.IO.Directory.Exists(_dir))
                return;
            foreach (string f in System.IO.Directory.EnumerateFiles(_dir))
                TryDelete(f);
        }
    }

    /// <summary>Delete every partition subdirectory and partitioned memory entry except those of
    /// the named partitions. Unpartitioned entries are left untouched.</summary>
    public void ClearPartitionsExcept(IEnumerable<string> keep)
    {
        lock (_lock)
        {
            // keep is enumerated twice, once for directory names and once for memory prefixes.
            var dirs = keep.Select(PartitionDirName).ToHashSet(StringComparer.Ordinal);
            var prefixes = keep.Select(k => k + "\n").ToList();
            foreach (string k in _mem.Keys.Where(k => k.Contains('\n') && !prefixes.Any(p => k.StartsWith(p, StringComparison.Ordinal))).ToList())
                DropMem(k);
            foreach (string p in PartitionDirs())
                if (!dirs.Contains(Path.GetFileName(p)))
                    TryDeleteDir(p);
        }
    }

    public bool HasPartition(string partition)
        => System.IO.Directory.Exists(Path.Combine(_dir, PartitionDirName(partition)));

    private IEnumerable<string> PartitionDirs()
        => System.IO.Directory.Exists(_dir)
            ? System.IO.Directory.EnumerateDirectories(_dir, "p-*").ToList()
            : new List<string>();

    public void ClearForOwner(string prefix, string? partition = null)
    {
        lock (_lock)
        {
            // A null partition matches the prefix in the root and in every partition, both in
            // memory and on disk.
            string? mp = partition is null ? null : partition + "\n";
            foreach (string k in _mem.Keys.Where(k => MemMatches(k, prefix, mp)).ToList())
                DropMem(k);
            if (!System.IO.Directory.Exists(_dir))
                return;
            IEnumerable<string> dirs;
            if (partition is not null)
                dirs = new[] { Path.Combine(_dir, PartitionDirName(partition)) };
            else
            {
                // Without a partition, sweep BOTH the installation root and every partition
                // directory so no copy of the owner's rows survives the clear.
                var all = new List<string> { _dir };
                all.AddRange(PartitionDirs());
                dirs = all;
            }
            foreach (string d in dirs)
            {
                if (!System.IO.Directory.Exists(d))
                    continue;
                foreach (string file in System.IO.Directory.EnumerateFiles(d))
                {
                    // Second line is the stored key; a row without the prefix is not this owner's.
                    string? key = StoredKey(file);
                    // A file whose key cannot be read (empty or unreadable) is kept, not deleted.
                    if (key is not null && key.StartsWith(prefix, StringComparison.Ordinal))
                        TryDelete(file);
                }
            }
        }
    }

    private static bool MemMatches(string memKey, string prefix, string? partitionPrefix)
    {
        if (partitionPrefix is not null)
            return memKey.StartsWith(partitionPrefix, StringComparison.Ordinal)
                   && memKey.AsSpan(partitionPrefix.Length).StartsWith(prefix, StringComparison.Ordinal);
        if (memKey.StartsWith(prefix, StringComparison.Ordinal))
            return true;
        // Without a partition, a key matches either as a root key or on the text after its first
        // newline.
        int cut = memKey.IndexOf('\n');
        return cut >= 0 && memKey.AsSpan(cut + 1).StartsWith(prefix, StringComparison.Ordinal);
    }

    public static string FileName(string key)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    private static bool TryParse(string raw, out long ts, out string key, out string text)
    {
        ts = 0;
        (text, key) = ("", "");
        // The first line must parse as the stamp. A missing second newline fails the parse, but
        // the body may be empty.
        int a = raw.IndexOf('\n');
        if (a < 0 || !long.TryParse(raw.AsSpan(0, a), NumberStyles.Integer, CultureInfo.InvariantCulture, out ts))
            return false;
        int b = raw.IndexOf('\n', a + 1);
        if (b < 0)
            return false;
        key = raw[(a + 1)..b];
        text = raw[(b + 1)..];
        return true;
    }

    /// Reads just the second line of a cache file (the stored key) without loading the body.
    /// First line is the invariant-written millisecond stamp, then the key.
    private static string? StoredKey(string file)
    {
        try
        {
            using var reader = new StreamReader(file, Encoding.UTF8);
            // An empty file yields null, so the caller treats it as having no stored key.
            if (reader.ReadLine() is null)
                return null;
            return reader.ReadLine();
        }
        catch (IOException) { return null; }
    }

    private sealed record MemEntry(string Key, long TsMs, string Text);

    private void Remember(string key, long ts, string text)
    {
        // Dropping the old entry first means an oversized update removes any stale copy still held
        // in memory.
        DropMem(key);
        // Texts over 262,144 chars stay on disk only.
        if (text.Length > 256 * 1024)
            return;
        var node = _lru.AddFirst(new MemEntry(key, ts, text));
        _mem[key] = node;
        // Evicts from the tail until at most 128 entries remain.
        while (_lru.Count > MemoryEntries)
        {
            var last = _lru.Last!;
            _lru.RemoveLast();
            _mem.Remove(last.Value.Key);
        }
    }

    private void DropMem(string key)
    {
        if (_mem.Remove(key, out var node))
            _lru.Remove(node);
    }

    private void PruneIfDue(string dir)
    {
        DateTimeOffset now = _time.GetUtcNow();
        if (now - _lastPrune < PruneThrottle)
            return;
        _lastPrune = now;
        var files = new DirectoryInfo(dir).EnumerateFiles().Where(f => !f.Name.StartsWith("tmp-", StringComparison.Ordinal)).ToList();
        foreach (FileInfo f in files.Where(f => now - f.LastWriteTimeUtc > MaxAge))
            TryDelete(f.FullName);
        var snapshot = files.Where(f => File.Exists(f.FullName)).OrderBy(f => f.LastWriteTimeUtc).ToList();
        long size = snapshot.Sum(f => f.Length);
        int count = snapshot.Count;
        // Deletes the oldest first until both limits hold. For example, 520 files under 32 MiB
        // lose their 20 oldest.
        foreach (FileInfo f in snapshot)
        {
            if (count <= MaxEntries && size <= MaxBytes)
                return;
            size -= f.Length;
            count--;
            TryDelete(f.FullName);
        }
    }

    /// <summary>
    /// Limits directory scans to at most one per minute across all Puts.
    /// </summary>
    private static readonly TimeSpan PruneThrottle = TimeSpan.FromMinutes(1);

    private static void TryDeleteDir(string path)
    {
        try
        {
            if (System.IO.Directory.Exists(path))
                System.IO.Directory.Delete(path, recursive: true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletion is best-effort; a locked or protected file is left for a later sweep.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
