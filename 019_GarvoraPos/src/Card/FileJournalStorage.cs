using System.Globalization;
using System.Text;

namespace Garvora.Pos.Card;

/// <summary>
/// Power-safe file-backed persistence for the card-charge journal: one UTF-8 JSON file per key,
/// written atomically (temp → flush → move) under a process lock. Key filenames are escaped to a
/// portable char set, so the mapping is safe whatever the key alphabet. Stored text is returned
/// as is; tolerating corrupt content is left to the caller.
/// </summary>
public sealed class FileJournalStorage : IJournalStorage
{
    private readonly string _dir;
    private readonly System.Threading.Lock _lock = new();

    /// <param name="directory">The folder to store journal files under (created on first write).</param>
    public FileJournalStorage(string directory) => _dir = directory;

    /// <summary>The per-user default location: <c>%LOCALAPPDATA%\Garvora\Pos\card-journal</c>.</summary>
    public static FileJournalStorage CreateDefault(string? dataDir = null) =>
        new(System.IO.Path.Combine(
            dataDir ?? System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Garvora", "Pos"),
            "card-journal"));

    /// <summary>The folder the journal files live under (for diagnostics and tests).</summary>
    public string Directory => _dir;

    /// <inheritdoc />
    public string? GetItem(string key)
    {
        // The path is computed outside the lock because it depends only on the key and the fixed
        // directory.
        var path = PathOf(key);
        lock (_lock) return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, Encoding.UTF8) : null;
    }

    /// <inheritdoc />
    public void SetItem(string key, string value)
    {
        var path = PathOf(key);
        var tmp = path + ".tmp";
        // Encoded without a byte-order mark, so the file holds exactly the bytes of the text.
        var bytes = new UTF8Encoding(false).GetBytes(value);
        lock (_lock)
        {
            // Creating the directory is a no-op when it already exists, so every write may call
            // it.
            System.IO.Directory.CreateDirectory(_dir);
            using (var fs = new System.IO.FileStream(
                tmp, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                System.IO.FileShare.None, 4096, System.IO.FileOptions.WriteThrough))
            {
                fs.Write(bytes);
                // Flushing to disk before the move means the rename never exposes a file whose
                // contents are still buffered.
                fs.Flush(true);
            }

            // The rename swaps the whole file in one step, so readers see either the old or the
            // new content, never a partial write; a leftover .tmp from a cut is overwritten by the
            // next write.
            System.IO.File.Move(tmp, path, overwrite: true);
        }
    }

    /// <inheritdoc />
    public void RemoveItem(string key)
    {
        var path = PathOf(key);
        lock (_lock)
            if (System.IO.File.Exists(path))
                System.IO.File.Delete(path);
    }

    /// <inheritdoc />
    public void SetAside(string key, string asideKey)
    {
        var path = PathOf(key);
        var aside = PathOf(asideKey);
        lock (_lock)
            if (System.IO.File.Exists(path))
                System.IO.File.Move(path, aside, overwrite: true);
    }

    /// <summary>The on-disk path for <paramref name="key"/>: escaped charset + <c>.json</c>.</summary>
    internal string PathOf(string key)
    {
        var sb = new StringBuilder();
        foreach (var b in Encoding.UTF8.GetBytes(key))
        {
            // Each UTF-8 byte is tested on its own, so any non-ASCII character becomes escaped
            // bytes; for example "a/b" maps to "a~2Fb.json".
            var c = (char)b;
            // '~' is outside the kept set, so a literal '~' in a key is itself escaped and two
            // different keys never map to the same name.
            if (c is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_' or '.')
                sb.Append(c);
            else
                sb.Append('~').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }

        return System.IO.Path.Combine(_dir, sb + ".json");
    }
}
