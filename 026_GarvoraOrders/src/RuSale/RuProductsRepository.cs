using Garvora.Core.Session;
using Garvora.Core.Storage;

namespace Garvora.Orders.RuSale;

/// <summary>Классификация товаров ru-продавца. KV <c>users/{uid}/inventory/products.json</c>.
/// <c>isAlcohol</c> (присутствует, булев) — продажный признак.</summary>
public sealed class RuProductsRepository
{
    // Свежесть индекса в памяти: 10 мин; после сбоя сети — повторная попытка через минуту.
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);

    private readonly IS3Storing _storage;
    private readonly ISessionProviding _sessions;
    private readonly string? _diskPath;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private (string Owner, RuSaleIndex Index, DateTimeOffset At, TimeSpan TtlUsed)? _cache;

    public RuProductsRepository(IS3Storing storage, ISessionProviding sessions, string? diskPath = null, Func<DateTimeOffset>? clock = null)
    {
        _storage = storage;
        _sessions = sessions;
        _diskPath = diskPath;
        _now = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Индекс текущего продавца. Успешная загрузка кэшируется в памяти и на диске (переживает рестарт);
    /// 404 даёт пустой индекс; при сбое сети отдаётся последнее известное состояние.</summary>
    public async Task<RuSaleIndex> IndexAsync(CancellationToken ct = default)
    {
        // Only one caller loads at a time. Callers that were waiting then usually find the fresh
        // entry in the cache and skip a second download.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Кэш только для ТЕКУЩЕГО владельца — иначе при смене пользователя вернулся бы чужой индекс.
            string owner = await _sessions.CurrentOwnerIdAsync(ct).ConfigureAwait(false);
            var memo = _cache;
            // An entry is served only to the same owner and only within the TTL stored with it.
            // Entries written after a failure carry RetryAfter, so the network is tried again
            // after one minute instead of ten.
            if (memo is { } m && m.Owner == owner && _now() - m.At < m.TtlUsed)
            {
                return m.Index;
            }

            try
            {
                string raw = await _storage.DownloadTextAsync(_sessions.Brand.DataBucket, $"users/{owner}/inventory/products.json", ct).ConfigureAwait(false);
                var idx = RuSaleIndex.Parse(raw);
                // Parsing happens before the cache and disk are updated. A JsonException therefore
                // falls into the general catch below and is handled like a network failure, and
                // the bad text is never written to disk.
                _cache = (owner, idx, _now(), MaxAge);
                // The raw text is stored, not the index, so ReadDisk rebuilds the index with the
                // same Parse.
                WriteDisk(owner, raw);
                return idx;
            }
            catch (Garvora.Core.Support.GarvoraCoreException ex) when (ex.Kind == Garvora.Core.Support.CoreErrorKind.NotFound)
            {
                // A missing file is a valid answer, so the empty index is kept for the full MaxAge
                // rather than RetryAfter.
                _cache = (owner, RuSaleIndex.Empty, _now(), MaxAge);
                return RuSaleIndex.Empty;
            }
            // Сбой сети: короткий back-off (RetryAfter вместо MaxAge). Индекс берётся из кэша того же владельца,
            // иначе с диска, иначе пустой.
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A stale in-memory index of the same owner beats the disk copy. The disk copy is
                // used only when memory is empty or belongs to another owner.
                RuSaleIndex keep = _cache is { } mc && mc.Owner == owner
                    ? mc.Index
                    : ReadDisk(owner) ?? RuSaleIndex.Empty;
                _cache = (owner, keep, _now(), RetryAfter);
                return keep;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>Сбросить кэш в памяти. Дисковый кэш не трогается.</summary>
    public void Invalidate() => _cache = null;

    // Дисковый слой индекса: файл owner\n<products.json JSON>; ошибки записи/чтения игнорируются (это кэш, не состояние).
    private void WriteDisk(string owner, string raw)
    {
        if (_diskPath is null) { return; }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_diskPath)!);
            // Write to a temp file, then replace the target, so a reader never sees a half-written
            // file.
            var tmp = _diskPath + ".tmp";
            File.WriteAllText(tmp, owner + "\n" + raw);
            File.Move(tmp, _diskPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
    private RuSaleIndex? ReadDisk(string owner)
    {
        if (_diskPath is null) { return null; }
        try
        {
            string all = File.ReadAllText(_diskPath);
            int sep = all.IndexOf('\n');
            // The first line holds the owner id and everything after the first newline is the
            // JSON. A file without a newline is rejected.
            if (sep < 0 || all[..sep] != owner) { return null; }   // чужой продавец (сессия сменилась) — не годится
            return RuSaleIndex.Parse(all[(sep + 1)..]);
        }
        catch (Exception) { return null; }
    }
}
