/*
 * Keeps pending offline orders as one JSON file per order, named from the order id, in a single
 * directory. Every public call runs its synchronous file work inside Locked, so one instance
 * performs one operation at a time. Orders pass through the flat Rec shape on disk. A file that
 * fails to parse or lacks a required field is renamed aside and reported as no order.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Garvora.Pos.Offline;

/// <summary>
/// IPendingOrderStore 的檔案型實作：一單一個 JSON 檔。
///
/// 寫入走 tmp+replace（先寫暫存檔，再覆蓋目標檔）。
/// </summary>
public sealed class FilePendingOrderStore : IPendingOrderStore
{
    /// <summary>
    /// Held for the whole body of each public operation, including the rename of corrupt files
    /// during reads.
    /// </summary>
    private readonly SemaphoreSlim _lock;

    public FilePendingOrderStore(string dir) { _lock = new SemaphoreSlim(1, 1); Directory = dir; }

    public string Directory { get; }

    /// <summary>
    /// Every property is nullable or defaulted so a partial file still deserializes, and ToOrder
    /// decides whether it is usable. Actor fields are stored flat and rebuilt through
    /// QueueActors.Of.
    /// </summary>
    private sealed class Rec
    {
        public string? OrderId { get; set; }
        public string? DomainFolder { get; set; }
        public string? LocationId { get; set; }
        public string? PayloadJson { get; set; }
        public string? OfflineRef { get; set; }
        public long? CreatedAtMs { get; set; }
        public int Attempts { get; set; }
        public string? LastError { get; set; }
        public string? PaymentJson { get; set; }
        public bool CreateDelivered { get; set; }
        public int Revision { get; set; }
        public string? Quarantine { get; set; }
        public string? ActorCloud { get; set; }
        public string? ActorBrand { get; set; }
        public string? ActorOwnerId { get; set; }
        public string? ActorSub { get; set; }
        public string? ActorRoleId { get; set; }
        public string? ActorGrant { get; set; }
    }

    /// <summary>
    /// Attempts, LastError, PaymentJson, Revision, Quarantine and the actor fields may be absent
    /// and take defaults. Only the six checked fields decide whether a record is usable.
    /// </summary>
    private static PendingOrder? ToOrder(Rec r)
    {
        if (r.OrderId is null || r.DomainFolder is null || r.LocationId is null || r.PayloadJson is null
            || r.OfflineRef is null || r.CreatedAtMs is null) return null;   // 損壞檔 → 視同查無此單
        return new PendingOrder(r.OrderId, r.DomainFolder, r.LocationId, r.PayloadJson, r.OfflineRef,
            r.CreatedAtMs.Value, r.Attempts, r.LastError, r.PaymentJson, r.CreateDelivered, r.Revision,
            r.Quarantine, QueueActors.Of(r.ActorCloud, r.ActorBrand, r.ActorOwnerId, r.ActorSub, r.ActorRoleId, r.ActorGrant));
    }

    private static Rec ToRec(PendingOrder o) => new()
    {
        OrderId = o.OrderId, DomainFolder = o.DomainFolder, LocationId = o.LocationId,
        PayloadJson = o.PayloadJson, OfflineRef = o.OfflineRef, CreatedAtMs = o.CreatedAtMs,
        Attempts = o.Attempts, LastError = o.LastError, PaymentJson = o.PaymentJson,
        CreateDelivered = o.CreateDelivered, Revision = o.Revision, Quarantine = o.Quarantine,
        ActorCloud = o.Actor?.Cloud, ActorBrand = o.Actor?.Brand, ActorOwnerId = o.Actor?.OwnerId,
        ActorSub = o.Actor?.Sub, ActorRoleId = o.Actor?.RoleId, ActorGrant = o.Actor?.Grant,
    };

    /// <summary>
    /// Example: the id "A/../b:1" keeps only A, b and 1, giving the file Ab1.json.
    /// </summary>
    private string FileFor(string orderId)
    {
        // 只留字母、數字、'-'、'_'，免得路徑穿越——不值得留一個寫檔的注入面。
        string safe = new(orderId.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_').ToArray());
        return Path.Combine(Directory, safe + ".json");
    }

    public Task UpsertAsync(PendingOrder order) => Locked(() =>
    {
        System.IO.Directory.CreateDirectory(Directory);
        string file = FileFor(order.OrderId);
        // The temp name has no .json suffix, so ReadAll never lists a half-written file.
        string temp = Path.Combine(Directory, "tmp-" + Stopwatch.GetTimestamp().ToString(CultureInfo.InvariantCulture));
        try
        {
            System.IO.File.WriteAllText(temp, JsonSerializer.Serialize(ToRec(order), Json), new UTF8Encoding(false));
            // The target is replaced only after the full text is written, so a failed write leaves
            // any earlier record for this order untouched.
            System.IO.File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TryDelete(temp);
            throw;   // 寫失敗必須讓上層知道——吞掉會讓訂單靜默消失
        }
        // The 0 only lets the body fit Func<T>; the resulting Task<int> is returned as a plain
        // Task.
        return 0;
    });

    /// <summary>
    /// Returns null when no file exists for the sanitized id or when the file is corrupt.
    /// </summary>
    public Task<PendingOrder?> GetAsync(string orderId) => Locked(() => Read(FileFor(orderId)));

    public Task<IReadOnlyList<PendingOrder>> AllAsync() => Locked<IReadOnlyList<PendingOrder>>(ReadAll);

    public Task DeleteAsync(string orderId) => Locked(() => { TryDelete(FileFor(orderId)); return 0; });

    /// <summary>
    /// Counts by parsing every file, so corrupt files are renamed aside and are not counted.
    /// </summary>
    public Task<int> CountAsync() => Locked(() => ReadAll().Count);

    private IReadOnlyList<PendingOrder> ReadAll()
    {
        if (!System.IO.Directory.Exists(Directory)) return Array.Empty<PendingOrder>();
        // The ordinal suffix check keeps only names that end exactly in ".json", so renamed
        // ".json.broken" files are skipped. Results come back oldest first by CreatedAtMs.
        return System.IO.Directory.EnumerateFiles(Directory, "*.json")
            .Where(f => f.EndsWith(".json", StringComparison.Ordinal))
            .Select(Read).OfType<PendingOrder>()
            .OrderBy(o => o.CreatedAtMs).ToList();
    }

    private PendingOrder? Read(string file)
    {
        if (!System.IO.File.Exists(file)) return null;
        PendingOrder? order = null;
        try
        {
            // Only JsonException is caught here; an IOException while reading the file reaches the
            // caller.
            var rec = JsonSerializer.Deserialize<Rec>(System.IO.File.ReadAllText(file, Encoding.UTF8), Json);
            if (rec is not null) order = ToOrder(rec);
        }
        catch (JsonException) { order = null; }
        if (order is null)
        {
            // 壞檔改名保留現場，供人工搶救。
            // 改名失敗就刪掉：留著它每輪都會再讀到一次。
            try { System.IO.File.Move(file, file + ".broken", overwrite: true); }
            catch (IOException) { TryDelete(file); }
        }
        return order;
    }

    private static void TryDelete(string path)
    {
        try { System.IO.File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// The semaphore is awaited asynchronously, so waiting callers do not hold a thread while the
    /// synchronous body runs.
    /// </summary>
    private async Task<T> Locked<T>(Func<T> body)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try { return body(); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// CamelCase names the properties on disk, and Never writes null fields out as explicit nulls.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
    };
}
