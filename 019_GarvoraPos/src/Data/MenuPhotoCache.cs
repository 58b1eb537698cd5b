/*
 * Keeps menu photos as files in a disk directory and gives screens a file path. GetAsync answers
 * from a lazily built index of that directory, or it queues a download ahead of background
 * prefetch. Pump starts jobs from the foreground queue first and then from the background list,
 * within limits that LimitsFor derives from a budget read afresh on every access. Each job runs
 * RunAsync, which fetches through the injected loader with the stored ETag, checks the image kind,
 * size and volume reserve, and writes the file; ExecuteAsync then sets backoff and disk-low
 * pauses. Disk operations share one gate, and Prune and MaybeCleanup share one cleaning flag.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Garvora.Core.Resources;
using Garvora.Core.Support;

namespace Garvora.Pos.Data;

/// <summary>
/// Фото блюд с диска. Экран получает путь к файлу, а не байты в куче.
/// Ключ — первые 32 hex-символа SHA-256 от URL; имя файла — ключ и расширение по формату картинки.
/// </summary>
public sealed partial class MenuPhotoCache
{
    // Фото больше 4 МБ пропускаем.
    public const long MaxImageBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Cache size used as target and high water when no budget is configured; low water is then
    /// four fifths of it.
    /// </summary>
    public const long MaxCacheBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Legacy slot counts: at most 4 jobs at once, of which at most 3 are background prefetch.
    /// </summary>
    public const int MaxParallel = 4;
    public const int MaxBackground = 3;
    /// <summary>
    /// Cap on URLs accepted per Prefetch call, counted after empty, duplicate, invalid and already
    /// cached URLs are dropped.
    /// </summary>
    public const int MaxPrefetch = 2000;
    private const string StorageSegment = "menu-photos";
    private const string EtagSuffix = ".etag";
    private const string PartSuffix = ".part";

    public static readonly TimeSpan BackoffFirst = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan BackoffMax = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan RevalidateAfter = TimeSpan.FromHours(12);
    public static readonly TimeSpan LegacyTrimInterval = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan BudgetRecheck = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan DiskLowPause = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan StalePartAge = TimeSpan.FromHours(1);

    /// <summary>
    /// The directory is asked for on every use, so each disk call sees the current location.
    /// </summary>
    private readonly Func<string> _dir;
    private readonly Func<Uri, string?, CancellationToken, Task<MenuPhotoResponse>> _fetch;
    private readonly ICoreLog? _log;
    private readonly TimeProvider _time;
    private readonly object _q = new();
    /// <summary>
    /// Guarded by _q together with both queues, the running counters, _failures, the pause times
    /// and _bgTimer; keyed by URL, so one URL has at most one job at a time.
    /// </summary>
    private readonly Dictionary<string, Job> _jobs = new(StringComparer.Ordinal);
    private readonly Queue<Job> _fg = new();
    /// <summary>
    /// A linked list lets a queued job be removed in place through its BgNode when GetAsync
    /// promotes it or Prefetch drops it.
    /// </summary>
    private readonly LinkedList<Job> _bg = new();
    private int _running;
    private int _bgRunning;
    /// <summary>
    /// Consecutive Transient outcomes; it drives the backoff pause and is reset by any Ok outcome.
    /// </summary>
    private int _failures;
    private ITimer? _bgTimer;
    private DateTimeOffset _bgResumeAt = DateTimeOffset.MinValue;
    /// <summary>
    /// URLs already considered for revalidation; an entry is added before the age check, so each
    /// URL is considered once per cache instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _revalidated = new(StringComparer.Ordinal);

    // Бюджет каталога. Отсутствует — историческая константа.
    private readonly Func<ResourceBudget>? _budget;
    private readonly Func<string, long?> _freeSpace;
    private readonly object _indexLock = new();
    /// <summary>
    /// Lazily built map from key to file entry; it and _bytes, _stuckBytes and _lastCleanup are
    /// read and changed under _indexLock.
    /// </summary>
    private Dictionary<string, Entry>? _index;
    /// <summary>
    /// Total cached bytes; null means unknown, which makes Due report a cleanup as due.
    /// </summary>
    private long? _bytes;
    /// <summary>
    /// -1 means no marker; otherwise Due compares the current total with this value before asking
    /// for another cleanup.
    /// </summary>
    private long _stuckBytes = -1;
    private long _seenRevision = long.MinValue;
    private DateTimeOffset _diskLowUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCleanup = DateTimeOffset.MinValue;
    /// <summary>
    /// 1 while a cleanup runs; Prune spins and MaybeCleanup gives up while it is set.
    /// </summary>
    private int _cleaning;
    private int _cleanupRuns;
    /// <summary>
    /// Keys of photos a screen received, capped at MaxPinned entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _shown = new(StringComparer.Ordinal);
    private readonly object _io = new();
    private readonly object _room = new();
    private int _ioRunning;
    private int _ioPeak;
    /// <summary>
    /// Bytes of downloads that passed TryReserveRoom but are not yet written; guarded by _room.
    /// </summary>
    private long _pendingWrite;

    /// <summary>Перепроверка сменила файл фото — открытый экран перерисует его.</summary>
    public event Action<string>? Changed;

    public MenuPhotoCache(Func<string> dir, Func<Uri, string?, CancellationToken, Task<MenuPhotoResponse>> fetch,
        ICoreLog? log = null, TimeProvider? time = null, Func<ResourceBudget>? budget = null, Func<string, long?>? freeSpace = null)
    {
        _dir = dir;
        _fetch = fetch;
        _log = log;
        _time = time ?? TimeProvider.System;
        _budget = budget;
        _freeSpace = freeSpace ?? VolumeFreeBytes;
    }

    /// <summary>Параметры прогрева и обслуживания. null — конфигурации нет: как до появления бюджета.</summary>
    public static MenuPhotoCacheLimits LimitsFor(ResourceBudget? b)
    {
        // Without a budget: 4 parallel, 3 background, prefetch on, 512 MiB target and high water,
        // 429496728 bytes low water, no reserve, 4 disk operations, 15 minute trim interval and no
        // revision.
        if (b is null)
            return new MenuPhotoCacheLimits(MaxParallel, MaxBackground, true, MaxCacheBytes,
                MaxCacheBytes, MaxCacheBytes / 5 * 4, 0, MaxParallel, LegacyTrimInterval, null);
        // Out-of-range budget values are clamped: DownloadParallel 20 becomes 16 and 0 becomes 1.
        int parallel = Math.Clamp(b.DownloadParallel, 1, 16);
        long target = Math.Max(0, b.DiskPhotoTargetBytes);
        // High water is never below the target and low water never above it; with target 500 MB,
        // high 300 MB and low 600 MB, the limits become 500 MB for all three.
        long high = Math.Max(target, b.TrimHighWaterBytes);
        long low = Math.Clamp(b.TrimLowWaterBytes, 0, target);
        // Background slots stay at most parallel minus one, so at least one slot remains for
        // foreground jobs; with parallel 1 background prefetch gets 0 slots.
        return new MenuPhotoCacheLimits(parallel,
            Math.Clamp(b.BackgroundDownloadParallel, 0, parallel - 1),
            b.PrefetchAllowed, target, high, low, Math.Max(0, b.DiskReserveBytes),
            Math.Clamp(b.DiskIoParallel, 1, 16), TimeSpan.FromMinutes(Math.Max(1, b.TrimIntervalMin)), b.Revision);
    }

    /// <summary>Бюджет читается каждый раз заново: garvora.json могут сменить в любой момент.
    /// Новая ревизия бюджета запускает уборку фоном.</summary>
    public MenuPhotoCacheLimits Limits
    {
        get
        {
            ResourceBudget? b = null;
            // A throwing budget source is treated as no budget, so the legacy limits apply.
            if (_budget is not null) try { b = _budget(); } catch (Exception e) when (e is not OutOfMemoryException) { b = null; }
            MenuPhotoCacheLimits l = LimitsFor(b);
            long seen = l.Revision ?? long.MinValue;
            // Exchange records the revision and reports whether it differed; only a changed,
            // non-null revision starts a background cleanup pass.
            if (Interlocked.Exchange(ref _seenRevision, seen) != seen && l.Revision is not null) Task.Run(() => MaybeCleanup(l));
            return l;
        }
    }

    /// <summary>
    /// Null until the total is known.
    /// </summary>
    public long? CachedBytes { get { lock (_indexLock) { return _bytes; } } }
    public int CleanupRuns => Volatile.Read(ref _cleanupRuns);
    /// <summary>
    /// Set by the cleanup code; the tuple holds removed and freed counts and a disk count.
    /// </summary>
    public (long removed, long freed, int disk)? LastCleanup { get; private set; }

    // Сколько дисковых операций шло одновременно внутри процесса. Ожидание очереди в счёт не идёт.
    internal int IoPeak => Volatile.Read(ref _ioPeak);

    /// <summary>Смена бюджета перенастраивает прогрев сразу на будущих файлах; хвосты уже запущенных — не снимаются.</summary>
    public void Refresh() { _ = Limits; Pump(); }

    /// <summary>Свободное место тома. Путь поднимается до существующей точки; сбой — null, его обрабатывает вызывающий.</summary>
    public static long? VolumeFreeBytes(string dir)
    {
        try
        {
            string p = Path.GetFullPath(dir);
            // Walks up from a directory that does not exist yet to the nearest existing ancestor,
            // since DriveInfo needs a real path on the volume.
            while (!Directory.Exists(p))
            {
                string? up = Path.GetDirectoryName(p);
                // No parent left, or the parent equals the path at the root: no existing ancestor
                // was found.
                if (string.IsNullOrEmpty(up) || up == p) return null;
                p = up;
            }
            return new DriveInfo(p).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException) { return null; }
    }

    /// <summary>Ключ — первые 32 hex-символа SHA-256 от URL.</summary>
    public static string KeyOf(string url) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(url))).Substring(0, 32);

    /// <summary>
    /// Picks the file extension from the leading signature bytes; a body with no known signature
    /// gets null and is not stored.
    /// </summary>
    public static string? KindOf(ReadOnlySpan<byte> b)
    {
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpg";
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return "webp";
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8') return "gif";
        return null;
    }

    /// <summary>Кэшированный файл без похода в сеть; пропал с диска — запись забыта.</summary>
    public string? Cached(string url)
    {
        string key = KeyOf(url);
        // Index must be built and read under _indexLock.
        lock (_indexLock)
        {
            Dictionary<string, Entry> idx = Index();
            if (!idx.TryGetValue(key, out Entry? e)) return null;
            // A file deleted behind the cache's back is dropped from the index, and Forget takes
            // its size off the total.
            if (File.Exists(e.Path)) return e.Path;
            idx.Remove(key);
            Forget(e);
            return null;
        }
    }

    /// <summary>Предел списка показанных фото.</summary>
    private const int MaxPinned = 4096;

    /// <summary>Кэшированный файл сразу; иначе — задание на скачивание впереди фонового прогрева. null — фото нет.</summary>
    public Task<string?> GetAsync(string url, CancellationToken ct = default)
    {
        string? hit = Cached(url);
        if (hit is not null)
        {
            Pin(url);
            // Reading Limits is enough to start a cleanup if the budget revision changed.
            if (_budget is not null) _ = Limits; // бюджет мог смениться, пока фото жило в кэше
            // A hit may queue a background check of an old file; the stale path is still returned
            // at once.
            MaybeRevalidate(url, hit);
            return Task.FromResult<string?>(hit);
        }
        if (ct.IsCancellationRequested) return Task.FromCanceled<string?>(ct);
        // Only absolute http and https URLs are downloaded; anything else means no photo.
        if (ToUri(url) is null) return Task.FromResult<string?>(null);
        Task<string?> wait;
        lock (_q)
        {
            // Reuses a queued or running job for the same URL, so a screen and prefetch share one
            // download.
            if (!_jobs.TryGetValue(url, out Job? j)) { j = new Job(url, false); _jobs[url] = j; }
            // A background job not yet started is moved from the background list to the foreground
            // queue; a started job is just awaited.
            if (!j.Started && !j.Foreground)
            {
                LinkedListNode<Job>? n = j.BgNode;
                if (n is not null) _bg.Remove(n);
                j.BgNode = null;
                j.Foreground = true;
                _fg.Enqueue(j);
            }
            wait = j.Done.Task;
        }
        Pump();
        // WaitAsync cancels only this caller's wait; the job keeps running and still stores the
        // file for later callers.
        return ct.CanBeCanceled ? wait.WaitAsync(ct) : wait; // отменили ждущего — сделанное задание не пропадает зря
    }

    /// <summary>Прогрев кэша по списку URL: уже скачанные в счёт не идут, не больше MaxPrefetch URL за вызов;
    /// новый вызов снимает из очереди прежние URL, которых нет в новом списке.</summary>
    public void Prefetch(IEnumerable<string> urls)
    {
        List<string> list = [];
        HashSet<string> dedup = new(StringComparer.Ordinal);
        foreach (string u in urls)
        {
            // The cap counts accepted URLs, so skipped entries do not use up the 2000 places.
            if (list.Count >= MaxPrefetch) break;
            if (string.IsNullOrEmpty(u) || !dedup.Add(u) || ToUri(u) is null || Cached(u) is not null) continue;
            list.Add(u);
        }
        HashSet<string> keep = new(list, StringComparer.Ordinal);
        List<Job>? stale = null;
        lock (_q)
        {
            for (LinkedListNode<Job>? node = _bg.First; node is not null;)
            {
                LinkedListNode<Job>? next = node.Next;
                Job j = node.Value;
                // Queued background jobs absent from the new list are dropped; revalidation jobs
                // are kept, and jobs in the foreground queue or running are not in _bg and are
                // untouched.
                if (!j.Revalidate && !keep.Contains(j.Url))
                {
                    _bg.Remove(node);
                    j.BgNode = null;
                    _jobs.Remove(j.Url);
                    (stale ??= []).Add(j);
                }
                node = next;
            }
            foreach (string u in list)
            {
                // A URL that already has a job, foreground or running, keeps it and is not queued
                // again.
                if (_jobs.ContainsKey(u)) continue;
                Job j = new(u, false);
                _jobs[u] = j;
                j.BgNode = _bg.AddLast(j);
            }
        }
        // Dropped jobs are completed with null outside the lock, so any waiter ends without a
        // photo.
        if (stale is not null) foreach (Job j in stale) j.Done.TrySetResult(null);
        Pump();
    }

    /// <summary>Фоном перепроверить файл старше RevalidateAfter. На URL — один раз за жизнь кэша.</summary>
    private void MaybeRevalidate(string url, string path)
    {
        if (!_revalidated.TryAdd(url, 0)) return;
        try
        {
            DateTimeOffset now = _time.GetUtcNow();
            // Age comes from the file's write time, which Touch resets after a 304 or identical
            // bytes; a file younger than 12 hours stays unchecked, and because the URL is already
            // marked it is not checked again in this instance.
            if (now.UtcDateTime - File.GetLastWriteTimeUtc(path) < RevalidateAfter) return;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        if (ToUri(url) is null) return;
        lock (_q)
        {
            if (_jobs.ContainsKey(url)) return;
            Job j = new(url, true);
            _jobs[url] = j;
            // Revalidation jobs go to the head of the background list, ahead of plain prefetch.
            j.BgNode = _bg.AddFirst(j);
        }
        Pump();
    }

    private void Pump()
    {
        // Limits are read once per call and passed to each started job, so one job keeps the
        // limits it started with.
        MenuPhotoCacheLimits limits = Limits;
        List<Job>? start = null;
        lock (_q)
        {
            // Foreground jobs take any free slot and ignore backoff and disk-low pauses; only the
            // background branch checks them.
            while (_running < limits.Parallel)
            {
                Job j;
                if (_fg.Count > 0) j = _fg.Dequeue();
                else
                {
                    // Background work is queued but not allowed under the current budget: poll
                    // again in 5 seconds in case the budget changes.
                    if (_bg.First is not null && (limits.BackgroundParallel == 0 || !limits.PrefetchAllowed)) { ArmResume(BudgetRecheck); break; }
                    LinkedListNode<Job>? head = _bg.First;
                    if (head is null || _bgRunning >= limits.BackgroundParallel) break;
                    DateTimeOffset now = _time.GetUtcNow();
                    // During a backoff or disk-low pause, the timer is armed for the later of the
                    // two end times.
                    if (now < _bgResumeAt || now < _diskLowUntil)
                    { ArmResume((_bgResumeAt > _diskLowUntil ? _bgResumeAt : _diskLowUntil) - now); break; }
                    j = head.Value;
                    _bg.RemoveFirst();
                    j.BgNode = null;
                    // Marks the job so ExecuteAsync gives back the background slot it took.
                    j.CountedBackground = true;
                    _bgRunning++;
                }
                j.Started = true;
                _running++;
                (start ??= []).Add(j);
            }
        }
        if (start is null) return;
        // Jobs start outside the lock on the thread pool, so Pump never waits for a download.
        foreach (Job job in start) _ = Task.Run(() => ExecuteAsync(job, limits));
    }

    private void ArmResume(TimeSpan wait)
    {
        // Only one resume timer exists at a time; Pump calls this while holding _q.
        if (_bgTimer is not null) return;
        _bgTimer = _time.CreateTimer(_ =>
        {
            // The one-shot timer clears itself under _q before pumping, so the next pause can arm
            // a new one.
            lock (_q) { _bgTimer?.Dispose(); _bgTimer = null; }
            Pump();
        }, null, wait, Timeout.InfiniteTimeSpan);
    }

    private async Task ExecuteAsync(Job job, MenuPhotoCacheLimits limits)
    {
        string? result = null;
        // Starts as Transient, so an exception thrown by RunAsync counts as a failure and adds to
        // the backoff.
        Outcome outcome = Outcome.Transient;
        try
        {
            (result, outcome) = await RunAsync(job.Url, job.Revalidate, limits).ConfigureAwait(false);
            if (result is not null && job.Foreground) Pin(job.Url);
        }
        catch (Exception e) { _log?.Warn("pos.photo", $"загрузка фото: {e.GetType().Name}"); }
        finally
        {
            lock (_q)
            {
                _running--;
                if (job.CountedBackground) _bgRunning--;
                // Removes the map entry only if it is still this job; Prefetch may have dropped
                // the URL and a newer job may hold the key.
                if (_jobs.TryGetValue(job.Url, out Job? cur) && ReferenceEquals(cur, job)) _jobs.Remove(job.Url);
                switch (outcome)
                {
                    // Any success clears the failure count and ends the backoff pause at once.
                    case Outcome.Ok: _failures = 0; _bgResumeAt = DateTimeOffset.MinValue; break;
                    case Outcome.Transient:
                        _failures++;
                        _bgResumeAt = _time.GetUtcNow() + Backoff(_failures);
                        if (_failures == 1) _log?.Info("pos.photo", "сеть не отвечает — прогрев фото на паузе");
                        break;
                    case Outcome.DiskLow:
                        // Logs only when a new disk-low pause begins, not on each repeat while one
                        // is already active.
                        if (_diskLowUntil <= _time.GetUtcNow()) _log?.Info("pos.photo", "мало места на томе кэша — прогрев фото на паузе");
                        _diskLowUntil = _time.GetUtcNow() + DiskLowPause;
                        break;
                }
            }
            // Completed after the lock is released; a null result means no photo.
            job.Done.TrySetResult(result);
            // A freed slot lets Pump start the next queued job.
            Pump();
        }
    }

    /// <summary>Пауза фонового прогрева после отказов подряд: 2 с, дальше вдвое больше; потолок 1 мин; переполнение — потолок.</summary>
    public static TimeSpan Backoff(int failures)
    {
        if (failures <= 0) return TimeSpan.Zero;
        // The shift doubles the 2 second start per failure: 1 gives 2 s, 2 gives 4 s, 5 gives 32 s
        // and 6 gives 64 s, which is capped to 1 minute; capping the shift at 16 keeps it from
        // overflowing.
        long t = BackoffFirst.Ticks << Math.Min(failures - 1, 16);
        return t > 0 && t <= BackoffMax.Ticks ? TimeSpan.FromTicks(t) : BackoffMax;
    }

    private static Uri? ToUri(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp) ? u : null;

    private async Task<(string? Path, Outcome Outcome)> RunAsync(string url, bool revalidate, MenuPhotoCacheLimits limits)
    {
        Uri? uri = ToUri(url);
        if (uri is null) return (null, Outcome.Neutral);
        string key = KeyOf(url);
        // A revalidation keeps the current file, which is returned whenever the new download does
        // not replace it.
        string? existing = revalidate ? Cached(url) : null;
        // Нет места — не качаем вовсе: рывок за резерв кончается отказом записи, а сеть уже потеряна зря.
        if (!HasRoom(0, limits)) return (existing, Outcome.DiskLow);
        // Revalidate без файла — обычное фоновое скачивание, без заголовка.
        string? etag = existing is null ? null : ReadEtag(key);
        MenuPhotoResponse resp;
        // CancellationToken.None: a download runs to its end even when every waiter cancelled.
        try { resp = await _fetch(uri, etag, CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) { _log?.Info("pos.photo", $"не загрузилось: {e.GetType().Name}"); return (existing, Outcome.Transient); }
        // Not modified: Touch renews the age, so the file is not old for another 12 hours.
        if (resp.Status == 304 && existing is not null) { Touch(existing); return (existing, Outcome.Ok); }
        // 5xx, 408 and 429 count as network trouble and pause the background; 200 and 304 are Ok;
        // others, such as 404 or the loader's 413, change no pause.
        Outcome outcome = resp.Status >= 500 || resp.Status == 408 || resp.Status == 429
            ? Outcome.Transient : resp.Status is 200 or 304 ? Outcome.Ok : Outcome.Neutral;
        if (resp.Status != 200) return (existing, outcome);
        byte[]? body = resp.Body;
        if (body is null || body.Length <= 0 || body.Length > MaxImageBytes) return (existing, outcome);
        if (KindOf(body) is not string kind) return (existing, outcome);
        // Перепакованная картинка без сменившегося ETag: не создаём бессмысленный новый файл.
        bool same;
        EnterIo();
        // Comparing bytes is a disk read, so it takes a place in the I/O gate.
        try { same = existing is not null && SameBytes(existing, body); }
        finally { ExitIo(); }
        // Identical bytes: only the write time and ETag are renewed, and the path stays as it is.
        if (same) { Touch(existing!); WriteEtag(key, resp.ETag); return (existing, outcome); }
        // Reserves the body size against the volume reserve before writing, and releases it once
        // Write returns or throws.
        if (!TryReserveRoom(body.Length, limits)) return (existing, Outcome.DiskLow);
        string? path;
        try { path = Write(key, kind, body, resp.ETag); }
        finally { ReleaseRoom(body.Length, limits); }
        // Revalidate сменил байты — открытый экран перерисует их.
        if (path is not null && existing is not null) Changed?.Invoke(url);
        return (path ?? existing, outcome);
    }

    /// <summary>Хватает ли места на томе сверх резерва. <paramref name="bytes"/>: сколько ещё будет записано.
    /// Свободное место не удалось узнать — место считается достаточным.</summary>
    private bool HasRoom(long bytes, MenuPhotoCacheLimits limits)
    {
        if (limits.ReserveBytes <= 0) return true;
        long? free;
        try { free = _freeSpace(_dir()); }
        catch (Exception e) when (e is not OutOfMemoryException) { free = null; }
        // Unknown free space counts as enough; with a 1 GB reserve, 1.5 GB free and 600 MB to
        // write, 900 MB would remain, so there is no room.
        return free is not { } f || f - bytes >= limits.ReserveBytes;
    }

    /// <summary>Резерв под скачанное: параллельные стримы иначе вдвоём тратили бы один и тот же остаток тома.</summary>
    private bool TryReserveRoom(long bytes, MenuPhotoCacheLimits limits)
    {
        if (limits.ReserveBytes <= 0) return true;
        // Counts bytes other downloads reserved but have not written yet: with 300 MB pending, a
        // 10 MB body needs 310 MB above the reserve.
        lock (_room) { if (!HasRoom(_pendingWrite + bytes, limits)) return false; _pendingWrite += bytes; return true; }
    }
    private void ReleaseRoom(long bytes, MenuPhotoCacheLimits limits)
    {
        // Mirrors TryReserveRoom: nothing was reserved when there is no reserve.
        if (limits.ReserveBytes <= 0) return;
        lock (_room) { _pendingWrite -= bytes; }
    }

    private void Pin(string url)
    {
        // The count check and TryAdd are separate steps, so the set may slightly overshoot
        // MaxPinned under concurrency.
        if (_shown.Count < MaxPinned) _shown.TryAdd(KeyOf(url), 0);
    }

    /// <summary>Шлюз дискового ввода-вывода: не больше DiskIoParallel одновременных операций; ожидание очереди в счёт не идёт.</summary>
    private void EnterIo()
    {
        while (true)
        {
            // The cap is reread on each attempt, so a budget change applies to waiting callers.
            int cap = Limits.DiskIoParallel;
            lock (_io)
            {
                if (_ioRunning < cap)
                {
                    _ioRunning++;
                    if (_ioRunning > _ioPeak) _ioPeak = _ioRunning;
                    return;
                }
                // Waits up to 200 ms or until ExitIo pulses, then retries with a fresh cap.
                Monitor.Wait(_io, 200);
            }
        }
    }

    private void ExitIo()
    {
        // PulseAll wakes every waiter, since each one rechecks the cap itself.
        lock (_io) { _ioRunning--; Monitor.PulseAll(_io); }
    }

    /// <summary>Удалить один файл под шлюзом.</summary>
    private bool DeleteIo(string path)
    {
        EnterIo();
        try { File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
        finally { ExitIo(); }
    }

    private void Forget(Entry entry)
    {
        // An entry of unknown size (-1) makes the total unknown; a known size is subtracted with a
        // floor of zero.
        if (_bytes is { } b) _bytes = entry.Size < 0 ? null : Math.Max(0, b - entry.Size);
    }

    /// <summary>Принудительная уборка: дожидается текущей и проводит свою.</summary>
    public void Prune()
    {
        MenuPhotoCacheLimits limits = Limits;
        SpinWait spin = new();
        while (Interlocked.Exchange(ref _cleaning, 1) == 1) spin.SpinOnce();
        try { Cleanup(limits, ReserveDeficit(limits)); }
        finally { Volatile.Write(ref _cleaning, 0); }
    }

    /// <summary>На сколько том недобрал до резерва; 0 — резерва нет или том виден свободным.</summary>
    private long ReserveDeficit(MenuPhotoCacheLimits limits)
    {
        if (limits.ReserveBytes <= 0) return 0;
        long? freeNullable;
        try { freeNullable = _freeSpace(_dir()); }
        catch (Exception e) when (e is not OutOfMemoryException) { return 0; }
        // With a 2 GB reserve and 500 MB free the deficit is 1.5 GB; a negative free value is
        // treated as zero.
        return freeNullable is { } free && free < limits.ReserveBytes ? limits.ReserveBytes - Math.Max(0, free) : 0;
    }

    private void MaybeCleanup(MenuPhotoCacheLimits limits)
    {
        // Repeats while cleanup stays due, at most 32 passes, so one trigger cannot loop forever.
        for (int pass = 0; pass < 32; pass++)
        {
            if (!Due(limits, out long deficit)) return;
            if (Interlocked.Exchange(ref _cleaning, 1) == 1) return;
            try
            {
                // Checked again after taking the flag, since another cleaner may have finished
                // between the two checks.
                if (!Due(limits, out deficit)) return;
                Cleanup(limits, deficit);
            }
            finally { Volatile.Write(ref _cleaning, 0); }
        }
    }

    private bool Due(MenuPhotoCacheLimits limits, out long deficit)
    {
        long? total;
        long stuck;
        DateTimeOffset last;
        lock (_indexLock) { total = _bytes; last = _lastCleanup; stuck = _stuckBytes; }
        deficit = ReserveDeficit(limits);
        long t = total ?? 0;
        // Unknown total or an elapsed trim interval always makes cleanup due; _lastCleanup starts
        // at MinValue, so the first check is due.
        if (total is null || _time.GetUtcNow() - last >= limits.TrimInterval) return true;
        long band = Math.Max(1, limits.HighWaterBytes - limits.LowWaterBytes);
        // Above high water, cleanup repeats only after growth beyond the stuck total by one band:
        // with high 500 MB, low 400 MB and stuck at 520 MB, the total must pass 620 MB.
        if (t > limits.HighWaterBytes && (stuck < 0 || t > stuck + band)) return true;
        // A volume reserve deficit asks for cleanup while there are bytes to free and the total
        // has grown since the stuck mark.
        return deficit > 0 && t > 0 && (stuck < 0 || t > stuck);
    }

    /// <summary>Имя фото в кэше: 32 hex и известное расширение. Частичные и ETag-хвосты фото не считаются.</summary>
    internal static bool IsPhotoFile(string name, out string key)
    {
        key = "";
        int dot = name.IndexOf('.');
        // The first dot must sit at index 32, so a name like key.png.part gives the extension
        // "png.part" and is rejected below.
        if (dot != 32 || !IsKey(name.AsSpan(0, 32))) return false;
        string ext = name.Substring(dot + 1);
        if (ext is not "png" and not "jpg" and not "webp" and not "gif") return false;
        key = name.Substring(0, 32);
        return true;
    }

    private static bool IsKey(ReadOnlySpan<char> s)
    {
        foreach (char c in s)
            if (c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))) return false;
        return true;
    }

    private static bool SameStamp(string path, long ticks)
    {
        try { return File.GetLastWriteTimeUtc(path).Ticks == ticks; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Индекс каталога: строится при первом обращении, размеры файлов пока неизвестны (-1).</summary>
    private Dictionary<string, Entry> Index()
    {
        // Callers hold _indexLock; the map is built once and then kept.
        if (_index is not null) return _index;
        Dictionary<string, Entry> map = new(StringComparer.Ordinal);
        try
        {
            string dir = _dir();
            if (Directory.Exists(dir))
                foreach (string file in Directory.EnumerateFiles(dir))
                {
                    string name = Path.GetFileName(file);
                    // Partial downloads and ETag sidecars share the key prefix and are not indexed
                    // as photos.
                    if (name.EndsWith(PartSuffix, StringComparison.Ordinal) || name.EndsWith(EtagSuffix, StringComparison.Ordinal)) continue;
                    // The key is the name without its last extension; the -1 size means the size
                    // is unknown.
                    map[Path.GetFileNameWithoutExtension(name)] = new Entry(file, -1);
                }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _log?.Warn("pos.photo", $"каталог кэша не прочитан: {e.GetType().Name}"); }
        // After a read error the partial map is still kept, so later calls do not list the
        // directory again.
        return _index = map;
    }

    private string? ReadEtag(string key)
    {
        try
        {
            string path = Path.Combine(_dir(), key + EtagSuffix);
            if (!File.Exists(path)) return null;
            string tag = File.ReadAllText(path).Trim();
            // A blank sidecar means no ETag, so no conditional request is sent.
            return tag.Length > 0 ? tag : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private void WriteEtag(string key, string? etag)
    {
        try
        {
            string path = Path.Combine(_dir(), key + EtagSuffix);
            // A response without an ETag removes the old sidecar, so a tag from earlier bytes is
            // not sent later.
            if (!string.IsNullOrEmpty(etag)) File.WriteAllText(path, etag);
            else TryDelete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void Touch(string path)
    {
        // Write time serves as the age clock for revalidation.
        try { File.SetLastWriteTimeUtc(path, _time.GetUtcNow().UtcDateTime); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool SameBytes(string path, byte[] body)
    {
        try
        {
            FileInfo f = new(path);
            // Lengths are compared first, so a different size skips reading the file.
            return f.Length == body.Length && File.ReadAllBytes(path).AsSpan().SequenceEqual(body);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Загрузчик по HTTP: If-None-Match по сохранённому ETag, тело не больше MaxImageBytes (иначе 413).</summary>
    public static Func<Uri, string?, CancellationToken, Task<MenuPhotoResponse>> Http(HttpClient http) => async (uri, etag, ct) =>
    {
        using HttpRequestMessage req = new(HttpMethod.Get, uri);
        // TryAddWithoutValidation sends the stored tag exactly as the server gave it, quotes
        // included.
        if (!string.IsNullOrEmpty(etag)) req.Headers.TryAddWithoutValidation("If-None-Match", etag);
        using HttpResponseMessage resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        string? tag = resp.Headers.ETag?.ToString();
        // A 304 keeps the previous ETag when the server sends none.
        if (resp.StatusCode == HttpStatusCode.NotModified) return new MenuPhotoResponse(304, null, tag ?? etag);
        if (!resp.IsSuccessStatusCode) return new MenuPhotoResponse((int)resp.StatusCode, null, null);
        // A declared length over the limit is rejected before any body byte is read.
        if (resp.Content.Headers.ContentLength is { } length && length > MaxImageBytes) return new MenuPhotoResponse(413, null, null);
        await using Stream s = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using MemoryStream ms = new();
        byte[] buf = new byte[81920];
        int read;
        while ((read = await s.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
        {
            ms.Write(buf, 0, read);
            // Without a declared length, the read stops as soon as the buffered body passes the
            // limit.
            if (ms.Length > MaxImageBytes) return new MenuPhotoResponse(413, null, null);
        }
        return new MenuPhotoResponse(200, ms.ToArray(), tag);
    };

    private sealed class Entry
    {
        public readonly string Path;
        /// <summary>
        /// -1 while the file size is unknown.
        /// </summary>
        public long Size;

        public Entry(string path, long size)
        {
            Path = path;
            Size = size;
        }
    }

    private sealed class Job
    {
        public readonly string Url;
        public readonly bool Revalidate;
        public readonly TaskCompletionSource<string?> Done;
        /// <summary>
        /// Node in _bg while queued there; null once promoted, started or dropped.
        /// </summary>
        public LinkedListNode<Job>? BgNode;
        public bool Foreground;
        /// <summary>
        /// Set by Pump; a started job is never moved between queues again.
        /// </summary>
        public bool Started;
        public bool CountedBackground;

        public Job(string url, bool revalidate)
        {
            Url = url;
            Revalidate = revalidate;
            // Waiters' continuations run asynchronously, not on the thread that completes the job.
            Done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Chooses what ExecuteAsync does to the pauses: Ok clears backoff, Transient extends it,
    /// DiskLow starts a one-minute disk pause, Neutral changes nothing.
    /// </summary>
    private enum Outcome
    {
        Ok = 0,
        Transient = 1,
        Neutral = 2,
        DiskLow = 3,
    }
}
