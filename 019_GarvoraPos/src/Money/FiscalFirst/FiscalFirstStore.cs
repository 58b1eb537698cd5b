using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using Garvora.Core.Json;

namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// The pending fiscal-first orders — one file per order
/// (<c>DATA_DIR/fiscal-first/{locationId}__{orderId}.json</c>), kept on disk so that a pending
/// order survives a crash of the program. Writes are atomic (tmp + rename) and all access is
/// serialized by a lock.
/// </summary>
public sealed class FiscalFirstStore
{
    private string directory;
    private readonly Lock _lock = new();
    private readonly TimeProvider _time;

    public FiscalFirstStore(string directory, TimeProvider? time = null)
    {
        this.directory = directory;
        this._time = time ?? TimeProvider.System;
    }

    /// <summary>The store in the <c>fiscal-first</c> directory under the data directory.</summary>
    public static FiscalFirstStore CreateDefault(string dataDir) =>
        new(Path.Combine(dataDir, "fiscal-first"));

    /// <summary>Writes one order's pending file, atomically (tmp + rename).</summary>
    public void Save(FiscalFirstPending p)
    {
        // The tmp file sits beside the final one, so the move is a rename within one directory.
        // Serializing happens before the lock is taken.
        string final = PathOf(p.LocationId, p.OrderId), tmp = final + ".tmp";
        byte[] bytes = new UTF8Encoding(false).GetBytes(
            JsonSerializer.Serialize(p, GarvoraJson.Options));

        // The lock covers creating, writing and renaming, so two saves of one order cannot share
        // the same tmp file at once.
        using var _ = this._lock.EnterScope();
        Directory.CreateDirectory(this.directory);

        using (FileStream tmpFile = new(
            tmp,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            FileOptions.WriteThrough))
        {
            tmpFile.Write(bytes);
            // The bytes reach the disk before the rename, so after a crash the final file holds
            // either the old content or the whole new content.
            tmpFile.Flush(flushToDisk: true);
        }

        // A crash before this line leaves the old file plus a ".tmp" file, which the "*.json"
        // scans skip.
        File.Move(tmp, final, overwrite: true);
    }

    /// <summary>The pending row, null when the order is not parked or its file is unreadable.</summary>
    public FiscalFirstPending? Of(string locationId, string orderId)
    {
        using var _ = this._lock.EnterScope();
        return Read(PathOf(locationId, orderId));
    }

    /// <summary>The awaiting orders of this location, oldest first.</summary>
    public IReadOnlyList<FiscalFirstPending> Awaiting(string locationId)
    {
        using var _ = this._lock.EnterScope();
        if (!Directory.Exists(this.directory))
        {
            return Array.Empty<FiscalFirstPending>();
        }

        // Unreadable or foreign files drop out as null. A row with a null At sorts first.
        return [.. Directory.EnumerateFiles(this.directory, "*.json")
            .Select(Read)
            .OfType<FiscalFirstPending>()
            .Where(p => p.LocationId == locationId && p.State == "awaiting")
            .OrderBy(p => p.At, StringComparer.Ordinal)];
    }

    /// <summary>The next attempt number: 1 fresh; after a refund the previous attempt plus one.</summary>
    public int NextAttempt(string locationId, string orderId)
    {
        FiscalFirstPending? p = this.Of(locationId, orderId);
        // A refunded attempt 2 gives 3. An awaiting row, a missing file or an unreadable file
        // gives 1.
        return p is { State: "refunded" } ? p.Attempt + 1 : 1;
    }

    /// <summary>Moves the order to refunded: Sale/Result dropped, At refreshed.</summary>
    public void MarkRefunded(FiscalFirstPending p)
    {
        // The row is built from the caller's copy, not re-read from disk.
        this.Save(p with
        {
            State = "refunded",
            Sale = null,
            Result = null,
            At = this._time.GetUtcNow().UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
        });
    }

    /// <summary>Drops the order's file. Also deletes every refunded row older than
    /// <see cref="RefundedTtl"/>.</summary>
    public void Drop(string locationId, string orderId)
    {
        using var _ = this._lock.EnterScope();
        string final = PathOf(locationId, orderId);
        if (File.Exists(final))
        {
            File.Delete(final);
        }

        if (!Directory.Exists(this.directory))
        {
            return;
        }

        // The sweep runs on every Drop. A row whose At does not parse is never swept.
        DateTimeOffset now = this._time.GetUtcNow();
        foreach (string name in Directory.EnumerateFiles(this.directory, "*.json"))
        {
            FiscalFirstPending? p = Read(name);
            if (p is { State: "refunded" } &&
                DateTimeOffset.TryParse(p.At, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset refunded) &&
                now - refunded > RefundedTtl)
            {
                File.Delete(name);
            }
        }
    }

    private static readonly TimeSpan RefundedTtl = TimeSpan.FromDays(3);

    private static FiscalFirstPending? Read(string path)   // null when the file is missing or unreadable
    {
        try
        {
            // A file removed between Exists and the read throws FileNotFoundException, an
            // IOException, and yields null. A JSON null literal also yields null.
            return File.Exists(path) ? JsonSerializer.Deserialize<FiscalFirstPending>(File.ReadAllText(path, Encoding.UTF8), GarvoraJson.Options) : null;
        }
        catch (Exception e) when (e is JsonException or IOException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }

    private string PathOf(string locationId, string orderId)
    {
        // Any character outside ASCII letters, digits, '-' and '_' becomes '_', so an id cannot
        // reach outside the directory. For example, "A.1/x" becomes "A_1_x".
        static string Safe(string s) =>
            new(s.Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

        return Path.Combine(this.directory, Safe(locationId) + "__" + Safe(orderId) + ".json");
    }
}
