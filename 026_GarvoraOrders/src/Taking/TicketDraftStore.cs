/*
 * Keeps at most one JSON draft file per owner and location in one directory, and every public
 * operation first takes the same single-slot semaphore, so reads, writes and deletes through one
 * store instance run one at a time. SaveAsync writes to a temporary file and then moves it over
 * the target, and it deletes the file when the draft is empty. LoadAsync and LatestAsync both go
 * through Read, which sets unreadable files aside and drops drafts that belong to another owner.
 * Staleness is never checked here, so callers ask IsStale themselves.
 */
using Garvora.Core.Json;

namespace Garvora.Orders.Taking;

/// <summary>
/// Yarıda kalmış sipariş taslaklarının dosya deposu.
/// </summary>
public sealed class TicketDraftStore
{
    private readonly string _dir;
    /// <summary>
    /// Capacity 1 with an initial count of 1 makes this a mutex; each method releases it in
    /// finally, so a failed or cancelled file operation does not leave it held.
    /// </summary>
    private readonly SemaphoreSlim _mutex = new(1, 1);
    private readonly Func<long> _now;

    public TicketDraftStore(string dir)
    {
        _dir = dir;
        _now = () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public TicketDraftStore(string dir, TimeProvider time) : this(dir)
    {
        // The chained this(dir) runs first and sets the system clock, and this line then replaces
        // it with the given TimeProvider.
        _now = () => time.GetUtcNow().ToUnixTimeMilliseconds();
    }

    /// <remarks>
    /// Zamanı veren fonksiyon doğrudan verilir.
    /// </remarks>
    public TicketDraftStore(string dir, Func<long> nowMs) : this(dir) => _now = nowMs;

    public string Directory => _dir;

    public long NowMs() => _now();

    /// <summary>
    /// Taslak bayat mı? LoadAsync bayatı silmiyor; çağıran bunu kendisi sormalı.
    /// </summary>
    public bool IsStale(TicketDraft draft) => TicketDrafts.IsStale(draft, _now());

    public async Task SaveAsync(TicketDraft draft, CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string target = FileFor(draft.OwnerId, draft.LocationId);
            // Boş taslak yokluğa denk: dosyayı sil.
            if (draft.IsEmpty()) { if (System.IO.Directory.Exists(_dir)) File.Delete(target); return; }
            System.IO.Directory.CreateDirectory(_dir);
            // Önce geçici dosyaya yaz, sonra yerine taşı.
            string tmp = Path.Combine(_dir, $"tmp-{Guid.NewGuid():N}");
            // Only IOException and UnauthorizedAccessException are swallowed; the temporary file
            // is removed and any earlier target file stays as it was, because the move happens
            // only after a complete write.
            try
            {
                await File.WriteAllTextAsync(tmp, GarvoraJson.Serialize(draft), ct)
                    .ConfigureAwait(false);
                File.Move(tmp, target, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { TryDelete(tmp); }
        }
        finally { _mutex.Release(); }
    }

    public async Task<TicketDraft?> LoadAsync(string ownerId, string locationId,
        CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Bayatlık burada denetlenmiyor.
            return Read(FileFor(ownerId, locationId), ownerId);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// Sahibin tüm mekanlar arasında en son kaydedilen taslağı.
    /// </summary>
    public async Task<TicketDraft?> LatestAsync(string ownerId, CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!System.IO.Directory.Exists(_dir)) return null;
            // The "*.json" pattern skips ".broken" files and extensionless "tmp-" files. Read
            // returns null for broken or other-owner files, OfType drops those nulls, and the
            // draft with the highest SavedAtMs wins.
            return System.IO.Directory.EnumerateFiles(_dir, "*.json")
                .Select(f => Read(f, ownerId)!)
                .OfType<TicketDraft>()
                .OrderByDescending(d => d.SavedAtMs)
                .FirstOrDefault();
        }
        finally { _mutex.Release(); }
    }

    public async Task ClearAsync(string ownerId, string locationId, CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try { TryDelete(FileFor(ownerId, locationId)); }
        finally { _mutex.Release(); }
    }

    public async Task ClearAllAsync(CancellationToken ct = default)
    {
        await _mutex.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (!System.IO.Directory.Exists(_dir)) return;
            // This enumerates without a pattern, so it also removes ".broken" files and leftover
            // temporary files.
            foreach (string d in System.IO.Directory.EnumerateFiles(_dir)) TryDelete(d);
        }
        finally { _mutex.Release(); }
    }

    /// <summary>
    /// For example, owner "a b" and location "x" map to "a_b__x.json", because Sanitize turns the
    /// space into '_'.
    /// </summary>
    private string FileFor(string ownerId, string locationId) =>
        Path.Combine(_dir, TicketDrafts.FileName(ownerId, locationId));

    private TicketDraft? Read(string file, string ownerId)
    {
        if (!File.Exists(file)) return null;
        TicketDraft? draft;
        try { draft = GarvoraJson.Deserialize<TicketDraft>(File.ReadAllText(file)); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException
            or NotSupportedException or IOException)
            {
                draft = null;
            }
        if (draft is null)
        {
            // Okunamayan taslak .broken olarak kenara alınır; taşınamazsa silinir.
            string broken = Path.Combine(_dir,
                Path.GetFileNameWithoutExtension(file) + ".broken");
            // Overwrite replaces an older ".broken" copy with the same base name.
            try { File.Move(file, broken, overwrite: true); }
            catch (IOException) { TryDelete(file); }
            return null;
        }
        // The file name alone is not trusted: a file whose stored OwnerId differs from the
        // requested owner yields null.
        return draft.OwnerId == ownerId ? draft : null;
    }

    /// <summary>
    /// Var olmayan bir şeyi silmek sorun değil, sessizce geçiyor — erişilemeyen/kilitli bir
    /// dosya da öyle.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
