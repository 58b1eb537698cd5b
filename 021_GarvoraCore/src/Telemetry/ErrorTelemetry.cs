/*
 * Collects client errors, HTTP failures, messages and device logs as scrubbed telemetry events and
 * delivers them in batches to the brand's receiver. Each capture goes through Build, which takes a
 * snapshot of the breadcrumbs, then through Enqueue, which applies deduplication, a per-minute
 * rate limit, daily budgets and size shrinking before adding the event to the queue and scheduling
 * a delayed FlushAsync. The server's flag projection decides the mode. In Enforce, admission goes
 * through AdmitDurable and the durable sender, which picks v1 or v2, pauses and retries. In
 * Shadow, the in-memory queue is sent over v1 and the code only counts what Enforce would have
 * done. All queue, counter, series and delivery state is shared under _lock, and EnsureLoaded must
 * run under that lock before the queue is read, so that outbox contents are merged first.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Core.Config;
using Garvora.Core.Json;
using Garvora.Core.Support;

namespace Garvora.Core.Telemetry;

/// <summary>
/// Телеметрия ошибок .NET-клиентов: скраббинг, дедупликация, лимит частоты, дневные бюджеты,
/// батчи, ограниченная очередь в памяти или на диске и отправка по v1 либо v2.
/// Режим (Shadow/Enforce) берётся из проекции флагов сервера; на диск пишется только в Enforce.
/// </summary>
public sealed class ErrorTelemetry
{
    public const string SdkName = "garvora-win/1";
    public const string SdkV2Version = "2.0.0";
    /// <summary>
    /// TakeBatch caps every batch at this many events, whatever their size.
    /// </summary>
    public const int MaxBatchEvents = 10;
    /// <summary>
    /// Byte cap for v1 batches, 60 KiB. The v2 path uses its own larger cap inside
    /// SendDurableOnceAsync.
    /// </summary>
    public const int MaxBatchBytes = 61_440;
    /// <summary>
    /// Shrink drops an event when its serialized JSON still exceeds this many bytes after every
    /// trimming step.
    /// </summary>
    public const int MaxEventBytes = 49_152;
    public const int MaxCrumbs = 40;
    /// <summary>
    /// Caps only the in-memory queue used outside Enforce. The oldest entries are removed first on
    /// admission, and the newest are removed after a failed v1 send. Durable admission leaves
    /// limits to TelemetryV2.QueueAdmit.
    /// </summary>
    public const int MaxQueue = 50;
    /// <summary>
    /// Also caps the delivery-state Attempt counter when the receiver asks for a pause.
    /// </summary>
    public const int RateLimitPerMinute = 30;
    /// <summary>
    /// Per-fingerprint daily cap for non-fatal events. Events without a fingerprint share one
    /// bucket keyed by the empty string.
    /// </summary>
    public const int BudgetPerFpDay = 10;
    public const int BudgetDayTotal = 100;
    /// <summary>
    /// Fatal events are limited only by this daily count, not by the total or per-fingerprint caps.
    /// </summary>
    public const int BudgetFatalDay = 20;
    public const string KindDiagnostics = "diagnostics";
    /// <summary>
    /// Two events with the same fingerprint less than this far apart count as duplicates. The
    /// comparison is strict, so a repeat exactly 60 s later is admitted.
    /// </summary>
    public static readonly TimeSpan DedupWindow = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Delay before a scheduled flush, so that events captured meanwhile join the same flush.
    /// </summary>
    public static readonly TimeSpan FlushDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Thirty-six symbols used by ToBase36 for timestamps and by RandomId for random identifiers.
    /// </summary>
    const string Alphabet = "0123456789abcdefghijklmnopqrstuvwxyz";

    static readonly Regex FrameLine = new(
        @"^at (?<fn>.+?) \((?<file>[^()]*?):(?<line>\d+)\)$",
        RegexOptions.CultureInvariant);

    /// <summary>Пауза между повторными запросами проекции флагов.</summary>
    public static readonly TimeSpan PolicyRetry = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Supplies product, platform, brand, environment and the optional callbacks that Build calls
    /// on every event.
    /// </summary>
    readonly ErrorTelemetryOptions _options;
    readonly ITelemetryTransport _transport;
    readonly TimeProvider _time;
    /// <summary>
    /// All waits before flushes and retries go through this delegate, so they can be replaced
    /// without real time passing.
    /// </summary>
    readonly Func<TimeSpan, CancellationToken, Task> _delay;
    readonly Func<double> _random;
    readonly ICoreLog _log;
    /// <summary>
    /// Guards every mutable field below. Network calls are always made outside it.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// Allows only one FlushAsync at a time, so two flushes never take overlapping batches from the
    /// queue.
    /// </summary>
    readonly SemaphoreSlim _flushGate = new(1, 1);
    /// <summary>
    /// Keeps only the newest MaxCrumbs breadcrumbs. Every built event receives a copy.
    /// </summary>
    readonly LinkedList<TelemetryCrumb> _crumbs = new();
    /// <summary>
    /// Kept oldest first. Failed batches are reinserted at the front, so their original order is
    /// preserved.
    /// </summary>
    readonly List<TelemetryQueued> _queue = [];
    /// <summary>
    /// Maps a fingerprint to the time it was last admitted, for deduplication.
    /// </summary>
    readonly Dictionary<string, DateTimeOffset> _recentFp = new(StringComparer.Ordinal);
    readonly TelemetryRelease _release;
    readonly TelemetryOutbox? _outbox;
    readonly string _appPrefix;
    /// <summary>
    /// Occurrence series per fingerprint. They feed the v2 "occurrences" block and the coalescing
    /// of dropped repeats.
    /// </summary>
    readonly Dictionary<string, Series> _series = new(StringComparer.Ordinal);
    /// <summary>
    /// Times of events admitted within the last minute, oldest first, for the sliding rate limit.
    /// </summary>
    readonly Queue<DateTimeOffset> _recentSends = new();
    /// <summary>
    /// Created once per instance. Every event carries it together with an increasing sequence
    /// number.
    /// </summary>
    readonly string _sessionId = "s_" + RandomId(12);

    /// <summary>
    /// Persisted delivery state: daily budget counters, pause and attempt, v2 downgrade deadline,
    /// the last projection text and when Enforce was last seen.
    /// </summary>
    TelemetryDeliveryState _state = new();
    JsonNode? _projection;
    /// <summary>
    /// Time of the last policy request in Unix milliseconds. It is stamped before the request, so a
    /// failed fetch also waits PolicyRetry.
    /// </summary>
    long? _policyTriedAt;
    /// <summary>
    /// Makes EnsureLoaded run its work only once per instance.
    /// </summary>
    bool _loaded;
    int _seq;
    /// <summary>
    /// _dup, _rate and _size count events dropped by deduplication, rate limit and oversize since
    /// the last report. They are sent with the next batch and then reset.
    /// </summary>
    int _dup;
    int _rate;
    int _size;
    Counters _lost;
    /// <summary>
    /// True while a delayed flush is pending. The send methods clear it when they take a batch, so
    /// later captures schedule a new one.
    /// </summary>
    bool _flushScheduled;
    /// <summary>
    /// Earliest pending retry time in Unix milliseconds. long.MaxValue means no retry is pending.
    /// </summary>
    long _retryAt = long.MaxValue;

    /// <param name="random">Источник jitter для повторов.</param>
    public ErrorTelemetry(
        ErrorTelemetryOptions options,
        ITelemetryTransport transport,
        TimeProvider? time = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        ICoreLog? log = null,
        Func<double>? random = null)
    {
        _options = options;
        _transport = transport;
        _time = time ?? TimeProvider.System;
        // Without an injected delay, waits use Task.Delay with the given cancellation token.
        _delay = delay ?? ((duration, ct) => Task.Delay(duration, ct));
        _random = random ?? Random.Shared.NextDouble;
        _log = log ?? NullCoreLog.Instance;
        _release = options.Release ?? TelemetryBuildInfo.Current;
        _appPrefix = TelemetryPlatforms.AppPrefix(options.Platform);
        // An outbox exists only when a pending directory is configured. Without one, durable
        // admission still runs but nothing reaches disk and SaveState does nothing.
        if (options.PendingDirectory is string dir)
            _outbox = new TelemetryOutbox(dir);
    }

    public string App => _appPrefix + _options.Product;
    public int Pending { get { lock (_lock) return _queue.Count; } }
    public TelemetryDeliveryState DeliveryState { get { lock (_lock) return _state; } }
    /// <summary>
    /// Computed under the lock because the mode reads the projection and the delivery state.
    /// </summary>
    public TelemetryMode V2Mode { get { lock (_lock) return PlatformMode(Now()); } }

    /// <summary>Production-отправитель; для тестов инжектируется собственный.</summary>
    public static Func<string, string, CancellationToken, Task<bool>> HttpSender(HttpClient http)
    {
        // Returns the transport's v1 send method as a delegate.
        var transport = new HttpTelemetryTransport(http);
        return transport.SendLegacyAsync;
    }

    /// <summary>
    /// Each call adds another pair of process-wide handlers.
    /// </summary>
    public void InstallGlobalHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Unhandled-exception objects that are not Exception instances are ignored.
            if (args.ExceptionObject is Exception e) CaptureFatal(e, "dotnet.unhandled");
        };
        // An aggregate that flattens to one exception is reported as its inner exception,
        // otherwise the whole aggregate is reported. Either way it is a handled error, so it goes
        // through deduplication and rate limiting like any capture.
        TaskScheduler.UnobservedTaskException += (_, args) =>
            Capture(args.Exception.Flatten().InnerExceptions.Count == 1
                ? args.Exception.InnerException!
                : args.Exception, "dotnet.unobserved-task", true, "error");
    }

    public void AddBreadcrumb(string type, string message, JsonObject? data = null)
    {
        // The timestamp and scrubbing are done outside the lock. The message is stripped, scrubbed
        // and cut to 1024 characters, and the data object is scrubbed separately.
        var crumb = new TelemetryCrumb(_time.GetUtcNow().ToUnixTimeMilliseconds(),
            type, TelemetryScrub.Cut(TelemetryScrub.ScrubString(TelemetryV2.StripLocal(message)), 1024),
            data is null ? null : TelemetryScrub.ScrubObject(data));
        lock (_lock)
        {
            // Appending the 41st crumb evicts the oldest one.
            _crumbs.AddLast(crumb);
            while (_crumbs.Count > MaxCrumbs) _crumbs.RemoveFirst();
        }
    }

    public TelemetryEvent? Capture(Exception error, string mechanism = "manual",
        bool handled = true, string level = "error",
        IReadOnlyDictionary<string, string>? tags = null)
    {
        // The stack is formatted from the exception itself. Build then scrubs it and limits it to
        // 50 lines.
        var ev = Build("exception", level, handled, mechanism,
            new TelemetryError(error.GetType().FullName ?? error.GetType().Name, error.Message,
                DotNetStack.Format(error)), tags);
        // Returns null whenever Enqueue refused the event, for example as a duplicate, over the
        // rate, over budget or too large.
        return Enqueue(ev, scheduleFlush: true) ? ev : null;
    }

    /// <summary>Ошибка HTTP-запроса к собственному API; стектрейса нет.</summary>
    public TelemetryEvent? CaptureHttp(string method, string url, int status,
        string? code = null, long ms = 0, IReadOnlyDictionary<string, string>? tags = null)
    {
        // Statuses 0, 401, 408 and 499 are dropped before anything is built, so they consume no
        // rate or budget.
        if (IsNoiseStatus(status)) return null;
        // The URL is normalized before scrubbing and then cut to 512 characters. The code is cut
        // to 64 characters, and an empty code becomes null.
        var cleanUrl = TelemetryScrub.Cut(TelemetryScrub.ScrubString(TelemetryScrub.NormalizeUrl(url)), 512);
        var cleanCode = code is { Length: > 0 } ? TelemetryScrub.Cut(TelemetryScrub.ScrubString(code), 64) : null;
        // The method is upper-cased and a negative duration is clamped to 0. There is no error
        // object, so the fingerprint comes from the HTTP fields.
        var ev = Build("http", "error", true, "manual", null, tags,
            new TelemetryHttp(method.ToUpperInvariant(), cleanUrl, status, Math.Max(0, ms), null, cleanCode, null));
        return Enqueue(ev, scheduleFlush: true) ? ev : null;
    }

    /// <summary>Status, которые не несут рекомендательной диагностики.</summary>
    public static bool IsNoiseStatus(int status) => status switch
    {
        0 or 401 or 408 or 499 => true,
        _ => false,
    };

    public TelemetryEvent? CaptureMessage(string message, string level = "warning",
        IReadOnlyDictionary<string, string>? tags = null, string mechanism = "manual")
    {
        // Uses the fixed error name "Message" and no stack, so the fingerprint depends on the
        // scrubbed text.
        var ev = Build("message", level, true, mechanism,
            new TelemetryError("Message", message, null), tags);
        return Enqueue(ev, scheduleFlush: true) ? ev : null;
    }

    public void CaptureFatal(Exception error, string mechanism)
    {
        // A fatal level exempts the event from deduplication and from the per-minute limit. Only
        // the daily fatal budget applies.
        var ev = Build("exception", "fatal", false, mechanism,
            new TelemetryError(error.GetType().FullName ?? error.GetType().Name, error.Message,
                DotNetStack.Format(error)), null);
        bool durable;
        List<TelemetryEvent> diskMissing;
        // The mode is read before enqueueing, so the branch below matches the way the event was
        // admitted.
        lock (_lock) durable = Durable(Now());
        // No delayed flush is scheduled, because delivery is attempted synchronously below. A
        // rejected event ends the method.
        if (!Enqueue(ev, scheduleFlush: false)) return;
        if (durable)
        {
            // Очередь на диске переживает обрыв; отправку ждём не дольше 2 с.
            try { FlushAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException) { }
            return;
        }
        // Outside Enforce, entries not already on disk are taken out of the queue and written as
        // v1 batch files. This lets SendPendingAsync deliver them on a later start if the process
        // dies.
        lock (_lock)
        {
            diskMissing = _queue.Where(q => !q.OnDisk).Select(q => q.Event).ToList();
            _queue.RemoveAll(q => !q.OnDisk);
        }
        PersistPending(diskMissing);
        // Then tries to post those files right away, again waiting no more than 2 s.
        try { SendPendingAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(2)); }
        catch (AggregateException) { }
    }

    internal TelemetryEvent Build(string kind, string level, bool handled, string mechanism,
        TelemetryError? error, IReadOnlyDictionary<string, string>? tags,
        TelemetryHttp? http = null)
    {
        // Message and stack are scrubbed before fingerprinting, so the fingerprint depends only on
        // scrubbed text. The message is cut to 2048 characters, and the stack is limited to 50
        // lines and 16384 characters.
        var now = _time.GetUtcNow();
        var brand = _options.Brand();
        var message = error is null ? null
            : TelemetryScrub.Cut(TelemetryScrub.ScrubString(TelemetryV2.StripLocal(error.Message)), 2048);
        var stack = error?.Stack is null ? null
            : LimitStack(TelemetryScrub.ScrubString(TelemetryV2.StripLocal(error.Stack), scrubPaths: true));
        var fingerprint = TelemetryFingerprint.Input(new FingerprintInput
        {
            App = App, Kind = kind, ErrorName = error?.Name, Message = message, Stack = stack,
            Method = http?.Method, Url = http?.Url, Status = http?.Status, Code = http?.Code,
        });
        List<TelemetryCrumb> crumbs;
        int seq;
        // The crumbs are copied and the sequence advanced under the lock, so each event gets a
        // distinct number starting at 1.
        lock (_lock)
        {
            crumbs = _crumbs.ToList();
            seq = ++_seq;
        }
        // The route, location and support-code callbacks run on every build. A throwing
        // support-code callback yields no user, and runtime details are read afresh each time.
        return new TelemetryEvent
        {
            Id = EventId(now), Ts = now.ToUnixTimeMilliseconds(),
            App = App, Brand = brand.Domain, Env = _options.Env, Release = _release,
            Kind = kind, Level = level, Handled = handled, Mechanism = mechanism,
            Error = error is null ? null : new TelemetryError(error.Name, message, stack),
            Http = http,
            Page = _options.Route?.Invoke() is { } route ? new TelemetryPage(Route: route) : null,
            Session = new TelemetrySession(_sessionId, seq),
            Location = _options.Location?.Invoke(),
            User = TelemetryUser.Of(SafeInvoke(_options.SupportCode)),
            Runtime = Runtime(_options),
            Breadcrumbs = crumbs.Count == 0 ? null : crumbs,
            Tags = ScrubTags(tags),
            Fp = TelemetryFingerprint.Fingerprint(fingerprint),
        };
    }

    /// <summary>
    /// Журнал устройства как диагностическое событие: хвост строк делится на части,
    /// каждая часть — отдельное событие с breadcrumbs и общим тегом diag.
    /// </summary>
    /// <returns>Сколько событий положено в очередь.</returns>
    public int EnqueueDeviceLog(IReadOnlyList<string> lines, int minutes, int droppedLines)
    {
        // Any exception is logged and turned into a return value of 0, so callers never see a
        // failure.
        try
        {
            var tail = DeviceLogsLogic.Tail(lines);
            // Lines cut by Tail are added to those dropped by the caller. With 500 lines, a
            // 300-line tail and 20 already dropped, the count is 220.
            var dropped = droppedLines + (lines.Count - tail.Count);
            var chunks = DeviceLogsLogic.Parts(DeviceLogsLogic.PackCrumbs(tail));
            // An empty log still produces one event with no breadcrumbs.
            if (chunks.Count == 0) chunks.Add([]);
            var product = _options.Product;
            // Общий идентификатор связывает все части одного журнала.
            var diag = "dl" + RandomId(10);
            // One base event is built and copied for every part. The copies share its session
            // sequence but each gets a new Id. Parts bypass deduplication, rate limit and budgets
            // because Enqueue is not used.
            var ev = Build(KindDiagnostics, "info", true, "manual",
                new TelemetryError("DeviceLog",
                    $"Device log: {product} (scheduled every {minutes} min)", null), null);
            var now = _time.GetUtcNow();
            var nowMs = now.ToUnixTimeMilliseconds();
            var admitted = 0;
            lock (_lock)
            {
                EnsureLoaded();
                // The mode is fixed once for all parts of this log.
                var diskPersist = Durable(nowMs);
                for (var i = 0; i < chunks.Count; i++)
                {
                    // Parts are labelled "i/n", for example "2/3", and all of them carry the same
                    // diag value.
                    var tags = new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["diag"] = diag,
                        ["part"] = $"{i + 1}/{chunks.Count}",
                        ["source"] = "device-log",
                        ["every"] = $"{minutes}m",
                        ["lines"] = tail.Count.ToString(CultureInfo.InvariantCulture),
                    };
                    // The "cut" tag appears only when some lines were lost.
                    if (dropped > 0) tags["cut"] = dropped.ToString(CultureInfo.InvariantCulture);
                    // The copy has no fingerprint, so it gets no series and is never coalesced. A
                    // part still too large after Shrink is skipped without being counted.
                    var part = Shrink(ev with
                    {
                        Id = EventId(now),
                        Page = new TelemetryPage(Route: product + "/device-log"),
                        Breadcrumbs = chunks[i].Count == 0 ? null : chunks[i]
                            .Select(c => new TelemetryCrumb(nowMs, "console", c, null))
                            .ToList(),
                        Tags = tags,
                        Fp = null,
                    });
                    if (part is null) continue;
                    var diagItem = new TelemetryQueued
                    {
                        Event = part, Priority = TelemetryPriority.Diagnostic, EnqueuedAt = nowMs
                    };
                    if (diskPersist)
                    {
                        // A part evicted by the durable queue at once is not counted as admitted.
                        if (!AdmitDurable(diagItem, nowMs)) continue;
                    }
                    else
                    {
                        _queue.Add(diagItem);
                        var dt = 0;
                        // In-memory admission removes the oldest entries, and NoteLegacyTrim
                        // records how many were removed.
                        while (_queue.Count > MaxQueue)
                        { _queue.RemoveAt(0); dt++; }
                        NoteLegacyTrim(dt, nowMs);
                    }
                    admitted++;
                }
                var schedule = admitted > 0 && !_flushScheduled;
                if (schedule) _flushScheduled = true;
                // Only the task is started under the lock. The delay and the flush run after the
                // lock has been released.
                if (schedule) _ = Task.Run(async () =>
                {
                    try
                    {
                        await _delay(FlushDelay, CancellationToken.None).ConfigureAwait(false);
                        await FlushAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _log.Debug("telemetry", "отправка не удалась: " + ex.GetType().Name);
                    }
                });
            }
            return admitted;
        }
        catch (Exception ex)
        {
            _log.Debug("telemetry", "журнал устройства: " + ex.GetType().Name);
            return 0;
        }
    }

    // MARK: - Очередь

    /// <summary>
    /// Дедупликация, лимит частоты, дневной бюджет и ограничение размера
    /// перед постановкой события в очередь.
    /// </summary>
    bool Enqueue(TelemetryEvent ev, bool scheduleFlush = true)
    {
        // The clock is read once, and every check below uses the same instant.
        var now = _time.GetUtcNow();
        bool schedule;
        lock (_lock)
        {
            // Loads stored events and state first, so the mode and budgets below reflect the
            // outbox.
            EnsureLoaded();
            var nowMs = now.ToUnixTimeMilliseconds();
            var durable = Durable(nowMs);
            // Events without a fingerprint skip deduplication entirely. Fatal events are never
            // treated as duplicates.
            if (ev.Fp is string fp)
            {
                if (_recentFp.TryGetValue(fp, out var previous) &&
                    now - previous < DedupWindow && ev.Level != "fatal")
                {
                    // For example, a repeat at 30 s is dropped, while one at 60 s passes because
                    // the 60 s window check is strict.
                    _dup++;
                    // In Enforce, the dropped repeat is still added to its series' cumulative
                    // count.
                    if (durable) Coalesce(fp, nowMs);
                    return false;
                }
                // The time is recorded before the rate and budget checks. An event rejected later
                // still restarts the deduplication window.
                _recentFp[fp] = now;
                // Entries are pruned only after the map passes 200, and only those older than the
                // window are removed, so the map can stay above 200.
                if (_recentFp.Count > 200)
                {
                    foreach (var key in _recentFp.Where(p => now - p.Value >= DedupWindow).Select(p => p.Key).ToList())
                        _recentFp.Remove(key);
                }
            }
            // Sends older than one minute are removed before counting, which gives a sliding
            // window.
            while (_recentSends.Count > 0 && now - _recentSends.Peek() >= TimeSpan.FromMinutes(1))
                _recentSends.Dequeue();
            // The 31st non-fatal event within a minute is dropped. Fatal events pass but still
            // occupy a slot.
            if (_recentSends.Count >= RateLimitPerMinute && ev.Level != "fatal")
            {
                _rate++;
                if (durable && ev.Fp is { } coalesceFp) Coalesce(coalesceFp, nowMs);
                return false;
            }
            // Бюджет списывается только в режиме Enforce.
            var mode = PlatformMode(nowMs);
            // The budget is charged only in Enforce. In Shadow it is only checked, so nothing is
            // consumed.
            var blocked = !BudgetAdmit(ev, nowMs, charge: mode == TelemetryMode.Enforce, persist: durable);
            // Only Enforce drops over-budget events, and it counts them as losses.
            if (blocked && durable)
            { _lost.Budget++; if (ev.Fp is { } bf) Coalesce(bf, nowMs); return false; }
            // Shadow keeps the event but records that Enforce would have dropped it.
            if (blocked && mode == TelemetryMode.Shadow) _lost.WouldDrop++;
            // The send is recorded before shrinking, so an event later rejected as oversize still
            // uses rate capacity.
            _recentSends.Enqueue(now);
            var bounded = Shrink(ev);
            if (bounded is null) { _size++; return false; }
            var item = new TelemetryQueued
            {
                Event = bounded, Priority = TelemetryV2.PriorityOf(bounded.Level), EnqueuedAt = nowMs,
            };
            if (durable)
            {
                // False means QueueAdmit evicted the new item itself.
                if (!AdmitDurable(item, nowMs)) return false;
            }
            else
            {
                _queue.Add(item);
                var trimmed = 0;
                // For example, the 51st entry causes one removal from the front.
                while (_queue.Count > MaxQueue)
                { _queue.RemoveAt(0); trimmed++; }
                NoteLegacyTrim(trimmed, nowMs);
            }
            // Only one delayed flush is pending at a time. Captures that arrive meanwhile ride on
            // it.
            schedule = scheduleFlush && !_flushScheduled;
            if (schedule) _flushScheduled = true;
        }
        // This is fire-and-forget: failures are only logged, and the events stay queued for a
        // later flush.
        if (schedule)
            _ = Task.Run(async () =>
            {
                try
                {
                    await _delay(FlushDelay, CancellationToken.None).ConfigureAwait(false);
                    await FlushAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _log.Debug("telemetry", "отправка не удалась: " + ex.GetType().Name);
                }
            });
        return true;
    }

    // MARK: - Отправка

    public async Task FlushAsync(CancellationToken ct = default)
    {
        // The gate is held for the whole loop, so a second caller waits until this flush ends.
        await _flushGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The policy is refreshed first, so the mode chosen for each batch uses the newest
            // projection.
            await RefreshPolicyAsync(ct).ConfigureAwait(false);
            // Sends one batch per pass. The loop stops when the queue is empty or a send reports
            // no progress.
            while (true)
            {
                bool durable;
                lock (_lock)
                {
                    EnsureLoaded();
                    if (_queue.Count == 0) { _flushScheduled = false; return; }
                    // The mode is re-read on every pass, because the refresh or the previous
                    // response can change it.
                    durable = Durable(Now()); // Shadow никогда не пишет на диск
                }
                var advanced = durable ? await SendDurableOnceAsync(ct).ConfigureAwait(false)
                    : await SendLegacyOnceAsync(ct).ConfigureAwait(false);
                if (!advanced) return;
            }
        }
        finally { _flushGate.Release(); }
    }

    /// <summary>Отправка батча по v1; при неудаче батч возвращается в начало очереди.</summary>
    async Task<bool> SendLegacyOnceAsync(CancellationToken ct)
    {
        TelemetryDropped? dropped;
        List<TelemetryQueued> batch;
        lock (_lock)
        {
            // Clearing the flag lets captures made during the send schedule another flush.
            _flushScheduled = false;
            if (_queue.Count == 0) return false;
            // Removes up to 10 events within 60 KiB from the front of the queue.
            batch = TakeBatch(_queue, _ => true, MaxBatchBytes, q => q.Event);
            // Pending drop counters are attached to this batch and reset.
            dropped = TakeDropped();
        }
        // Status 0 stands for "no response" when the transport throws. Cancellation is not caught
        // and propagates.
        var response = new TelemetryResponse(0);
        try
        {
            response = await _transport.PostAsync(_options.Brand().TelemetryUrl,
                    SerializeBatch(batch.Select(q => q.Event).ToList(), dropped), ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Debug("telemetry", "приёмник недоступен: " + ex.GetType().Name);
        }
        if (response.Ok)
        {
            // Entries loaded from the outbox also have disk copies, which are deleted once
            // accepted.
            foreach (var q in batch.Where(q => q.OnDisk)) _outbox?.Delete(q.Id);
            return true;
        }
        lock (_lock)
        {
            // В режиме Shadow считаем, что сделал бы Enforce с этим батчем.
            var lostMs = Now();
            if (PlatformMode(lostMs) == TelemetryMode.Shadow)
            {
                var ids = new List<string>();
                ids.AddRange(batch.Select(q => q.Id));
                // In Shadow, the plan is computed as Enforce would with attempt 0 and jitter 0.5,
                // only to fill the would-retry, would-pause and would-drop counters.
                var p = TelemetryV2.PlanV1(ids, response, lostMs, 0, 0.5);
                if (p.Permanent.Count > 0) _lost.WouldDrop += p.Remove.Count;
                else { if (response.Status is 410 or 429 or 503) _lost.WouldPause++; _lost.WouldRetry += batch.Count; }
            }
            // The failed batch goes back in front. Trimming then removes the newest entries from
            // the end.
            _queue.InsertRange(0, batch);
            var trimmed = 0;
            while (_queue.Count > MaxQueue)
            { _queue.RemoveAt(_queue.Count - 1); trimmed++; }
            NoteLegacyTrim(trimmed, lostMs);
        }
        // No retry is scheduled here. The queue waits for the next capture or an explicit flush.
        return false;
    }

    async Task<bool> SendDurableOnceAsync(CancellationToken ct)
    {
        long now;
        TelemetryTransportPlan transport;
        List<TelemetryQueued> batch;
        string body, url;
        Counters lost;
        int dup, rate, size;
        lock (_lock)
        {
            // Lets captures made during the send schedule another flush.
            _flushScheduled = false;
            now = Now();
            // Removes entries older than 72 hours before any sending.
            DropExpired(now);
            if (_queue.Count == 0) return false;
            // While the receiver's pause is active nothing is sent, and a retry is set for when
            // the pause ends.
            if (now < _state.PauseUntil) { ScheduleRetry(_state.PauseUntil); return false; }
            // Диагностика всегда уходит по v1.
            transport = TelemetryV2.ChooseTransport(FreshProjection(now),
                V2Sdk, now, _state.DowngradedUntil);
            var head = _queue[0].Event;
            // If the head is a diagnostics event, the plan falls back to v1 even when v2 was
            // chosen.
            if (transport.V2 && head.Kind == KindDiagnostics)
                transport = new TelemetryTransportPlan("v1", false, "diagnostics-v1");
            var v2 = transport.V2;
            // A batch keeps the head's brand. In v2 it also keeps the head's release and app
            // version and leaves out diagnostics, because SerializeV2 describes the whole batch
            // from its first event. The v2 cap is 62 KiB and entries are measured in v2 form.
            batch = TakeBatch(_queue,
                q => q.Event.Brand == head.Brand && (!v2 ||
                    (q.Event.Kind != KindDiagnostics && q.Event.Release?.Sha == head.Release?.Sha
                     && q.Event.Runtime.AppVersion == head.Runtime.AppVersion)),
                v2 ? 63_488 : MaxBatchBytes,
                q => v2 ? V2Event(q) : (object)q.Event);
            // Counters are snapshotted and reset. They are restored below unless the batch was
            // fully accepted.
            lost = _lost;
            dup = _dup;
            rate = _rate;
            size = _size;
            _lost = default;
            _dup = _rate = _size = 0;
        }
        var ids = batch.Select(q => q.Id).ToList();
        var batchId = TelemetryV2.NewId("bat_");
        // Every event in the batch has the head's brand, so one API base serves all of them.
        var api = BrandOf(batch[0].Event.Brand).ApiBase;
        if (transport.V2)
        {
            url = api + "/telemetry/errors/v2";
            // v2 reports deduplication and rate drops as coalesced. The v1 branch sends them as
            // drop counts without the Shadow preview fields.
            body = SerializeV2(batch, batchId, lost, dup + rate, now);
        }
        else
        {
            url = api + "/telemetry/errors";
            body = SerializeBatch(batch.Select(q => q.Event).ToList(), DroppedOf(dup, rate, size, lost, false));
        }
        var response = new TelemetryResponse(0);
        try { response = await _transport.PostAsync(url, body, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Debug("telemetry", "приёмник недоступен: " + ex.GetType().Name);
        }
        lock (_lock)
        {
            // The clock is re-read after the await, so planning uses the response time.
            now = Now();
            var plan = transport.V2
                ? TelemetryV2.PlanAfterResponse(batchId, ids, response, now, _state.Attempt, _random())
                : TelemetryV2.PlanV1(ids, response, now, _state.Attempt, _random());
            var byId = batch.ToDictionary(q => q.Id, StringComparer.Ordinal);
            // Entries the plan removes are deleted from disk and are not requeued, whether they
            // were accepted or rejected.
            foreach (var id in plan.Remove) { byId.Remove(id); _outbox?.Delete(id); }
            foreach (var (_, count) in plan.Permanent) _lost.Permanent += count;
            if (plan.Degraded is { Count: > 0 })
                _log.Debug("telemetry", "приёмник: " + string.Join(",", plan.Degraded));
            // Неудалённые события возвращаются в начало очереди.
            _queue.InsertRange(0, batch.Where(q => byId.ContainsKey(q.Id)));
            if (!response.Ok || plan.Retry.Count > 0)
            {
                _lost.Add(lost); _dup += dup; _rate += rate; _size += size;
            }
            if (plan.DowngradeToV1)
            {
                // Switches to v1 for 21_600_000 ms, which is six hours. Returning true makes the
                // flush loop resend the requeued events at once.
                _state = _state with { DowngradedUntil = now + 21_600_000 };
                SaveState();
                return true; // сразу повторить по v1
            }
            if (plan.PauseUntil is { } pause)
            {
                // Each pause raises Attempt by one up to 30, so later plans see how many times the
                // receiver has pushed back.
                _state = _state with { PauseUntil = pause,
                    Attempt = Math.Min(_state.Attempt + 1, RateLimitPerMinute) };
                SaveState();
                ScheduleRetry(pause);
                return false;
            }
            // A plan with no pause resets the backoff. State is saved only when something changed.
            if (_state.Attempt != 0 || _state.PauseUntil != 0)
            { _state = _state with { Attempt = 0, PauseUntil = 0 }; SaveState(); }
            return true;
        }
    }

    /// <summary>
    /// Отправляет батчи, сохранённые на диск при аварийном завершении, затем очередь.
    /// </summary>
    public async Task SendPendingAsync(CancellationToken ct = default)
    {
        // These files are v1 batches written by PersistPending, and they are posted as stored.
        var dir = _options.PendingDirectory;
        if (dir is not null && Directory.Exists(dir))
        {
            // Names begin with a millisecond timestamp, so ordinal order roughly follows the time
            // they were written.
            foreach (var file in Directory.EnumerateFiles(dir, "*.json").Order(StringComparer.Ordinal).ToList())
            {
                string text;
                // A file that cannot be read is skipped and left in place.
                try { text = await File.ReadAllTextAsync(file, ct).ConfigureAwait(false); }
                catch (IOException) { continue; }
                var response = new TelemetryResponse(0);
                try { response = await _transport.PostAsync(_options.Brand().TelemetryUrl, text, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _log.Debug("telemetry", "отложенный батч не ушёл: " + ex.GetType().Name);
                }
                bool enforce;
                lock (_lock)
                {
                    // In Enforce, a 400 or 413 is treated as undeliverable and the file is removed
                    // anyway.
                    enforce = Durable(Now()) && response.Status is 400 or 413;
                }
                // Any other failure stops at this file. It and the files after it stay for a later
                // run.
                if (!response.Ok && !enforce) break; // оставляем до следующего запуска
                File.Delete(file);
            }
        }
        bool drain;
        // After the files, the live queue is flushed, or at least the policy is refreshed when the
        // queue is empty.
        lock (_lock) { EnsureLoaded(); drain = _queue.Count > 0; }
        if (drain) await FlushAsync(ct).ConfigureAwait(false);
        else await RefreshPolicyAsync(ct).ConfigureAwait(false);
    }

    long Now() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>
    /// Must be called under _lock. The flag is set first, so a call reached again from a scheduled
    /// retry does nothing.
    /// </summary>
    void EnsureLoaded()
    {
        if (_loaded) return;
        _loaded = true;
        if (_outbox is null) return;
        _state = _outbox.LoadState();
        if (_state.Projection is string projection)
        {
            // A stored projection that fails to parse is discarded. The mode then relies on
            // EnforceSeenAt.
            try { _projection = JsonNode.Parse(projection); }
            catch (JsonException) { _projection = null; }
        }
        var stored = _outbox.Load();
        if (stored.Count == 0) return;
        // Stored entries with ids already in memory are skipped, and the rest go ahead of entries
        // captured in this run.
        var known = new HashSet<string>(_queue.Select(q => q.Id), StringComparer.Ordinal);
        _queue.InsertRange(0, stored.Where(q => known.Add(q.Id)));
        // Restarts delivery of loaded events when any pause ends, or immediately.
        ScheduleRetry(Math.Max(_state.PauseUntil, Now()));
    }

    TelemetryMode PlatformMode(long now)
    {
        // A mode set in the options overrides the server completely.
        if (_options.V2Mode is { } forced) return forced;
        var projection = FreshProjection(now);
        if (projection is not null)
            return TelemetryV2.ReadPublicMode(projection, TelemetryV2.PlatformFlagOf(V2Sdk), now);
        // Without a fresh projection, Enforce holds for 259_200_000 ms (72 hours) after it was
        // last seen. A zero EnforceSeenAt means Shadow.
        return _state.EnforceSeenAt <= 0 || now - _state.EnforceSeenAt >= 259_200_000
            ? TelemetryMode.Shadow
            : TelemetryMode.Enforce;
    }

    bool Durable(long now) => PlatformMode(now) == TelemetryMode.Enforce;

    /// <summary>
    /// Any platform other than "linux" is treated as the Windows SDK.
    /// </summary>
    string V2Sdk => _options.Platform == "linux" ? "linux" : "windows";

    /// <summary>
    /// A projection counts only while its expiresAt lies strictly in the future. A missing or
    /// unparsable expiry counts as stale.
    /// </summary>
    JsonNode? FreshProjection(long now) =>
        _projection is JsonObject projection
        && TelemetryV2.IsoMs(projection["expiresAt"]) is { } expires && expires > now
            ? projection
            : null;

    async Task RefreshPolicyAsync(CancellationToken ct)
    {
        string url;
        lock (_lock)
        {
            EnsureLoaded();
            var now = Now();
            // A fresh projection or a request made within the last five minutes skips the fetch.
            if (FreshProjection(now) is not null) return;
            if (_policyTriedAt is { } tried && now - tried < (long)PolicyRetry.TotalMilliseconds) return;
            _policyTriedAt = now;
            url = _options.Brand().ApiBase + "/telemetry/errors/policy?app=" + Uri.EscapeDataString(App);
        }
        string? text = null;
        // A null reply or a failed request leaves the current projection unchanged.
        try { text = await _transport.GetAsync(url, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Debug("telemetry", "проекция флагов недоступна: " + ex.GetType().Name);
        }
        if (text is null) return;
        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException) { return; }
        lock (_lock)
        {
            var now = Now();
            // Accepts only version 1 with both timestamps, not yet expired, issued at most 300_000
            // ms (5 min) in the future and valid for at most 86_400_000 ms (24 h). For example,
            // issued 10:00, expiring 10:30, checked at 10:10 is accepted.
            if (node is not JsonObject projection
                || TelemetryV2.Int(projection["v"]) != 1
                || TelemetryV2.IsoMs(projection["issuedAt"]) is not { } issued
                || TelemetryV2.IsoMs(projection["expiresAt"]) is not { } expires
                || expires <= now || issued > now + 300_000 || expires - issued > 86_400_000)
                return;
            _projection = projection;
            var mode = TelemetryV2.ReadPublicMode(projection, TelemetryV2.PlatformFlagOf(V2Sdk), now);
            // Text over 8192 characters is not stored, so after a restart the mode falls back to
            // EnforceSeenAt. A non-Enforce projection resets EnforceSeenAt to 0.
            _state = _state with
            {
                Projection = text.Length <= 8192 ? text : null,
                EnforceSeenAt = mode == TelemetryMode.Enforce ? now : 0,
            };
            SaveState();
        }
    }

    bool AdmitDurable(TelemetryQueued item, long now)
    {
        // For a fingerprinted event, both the sequence and the cumulative count advance, and the
        // item becomes the series' latest member that later repeats update.
        if (item.Event.Fp is string fp)
        {
            var series = SeriesOf(fp, now);
            series.Sequence++;
            series.Cumulative++;
            item.Series = new TelemetrySeriesMark(series.Id, series.Sequence, series.Cumulative, series.WindowStart);
            series.Last = item;
        }
        // Put returns the stored size. Without an outbox the result is -1, and the size is then
        // computed from the encoded form.
        var bytes = _outbox?.Put(item) ?? -1;
        item.OnDisk = bytes > 0;
        item.Bytes = bytes > 0 ? bytes : Encoding.UTF8.GetByteCount(TelemetryOutbox.Encode(item));
        // The admission decision sees the existing queue plus the new item. The item is added
        // first, and anything the decision expires or evicts is then removed, which may include
        // the item itself.
        var result = TelemetryV2.QueueAdmit([.. _queue.Select(q => q.AsQueueItem())], item.AsQueueItem(), now);
        _queue.Add(item);
        foreach (var id in result.Expired) { _lost.Expired++; RemoveQueued(id); }
        foreach (var id in result.Evicted) { _lost.Evicted++; RemoveQueued(id); }
        return !result.Evicted.Contains(item.Id);
    }

    void DropExpired(long now)
    {
        // Entries are selected by time since admission, not by event timestamp. ToList allows
        // removal while iterating.
        foreach (var item in _queue.Where(q => now - q.EnqueuedAt > 259_200_000).ToList())
        {
            _lost.Expired++;
            RemoveQueued(item.Id);
        }
    }

    void RemoveQueued(string id)
    {
        // The disk copy is deleted only when the id was actually queued.
        if (_queue.RemoveAll(q => q.Id == id) > 0) _outbox?.Delete(id);
    }

    void Coalesce(string fp, long now)
    {
        var series = SeriesOf(fp, now);
        series.Cumulative++;
        _lost.Coalesced++;
        // The queued latest member gets the new total and is rewritten to disk. For example, one
        // admitted event followed by three coalesced repeats carries cumulative 4. Once that
        // member has left the queue, only the count grows.
        if (series.Last is { Series: { } mark } last && _queue.Contains(last))
        {
            last.Series = mark with { Cumulative = series.Cumulative };
            _outbox?.Put(last);
        }
    }

    Series SeriesOf(string fp, long now)
    {
        if (_series.TryGetValue(fp, out var existing)) return existing;
        // At 200 series, the 50 with the oldest window start are removed before a new one is
        // added.
        if (_series.Count >= 200)
        {
            foreach (var key in _series.OrderBy(p => p.Value.WindowStart).Take(50).Select(p => p.Key).ToList())
                _series.Remove(key);
        }
        // The window start is fixed at creation and never moves afterwards.
        var created = new Series(TelemetryV2.NewId("ser_"), now);
        _series[fp] = created;
        return created;
    }

    bool BudgetAdmit(TelemetryEvent ev, long now, bool charge, bool persist)
    {
        // Budgets reset when the UTC date changes, and the date string is the key.
        var day = DateTimeOffset.FromUnixTimeMilliseconds(now).UtcDateTime
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var state = _state.BudgetDay == day
            ? _state
            : _state with { BudgetDay = day, BudgetTotal = 0, BudgetFatal = 0, BudgetPerFp = null };
        var perFp = state.BudgetPerFp ?? new Dictionary<string, int>(StringComparer.Ordinal);
        var key = ev.Fp ?? "";
        var fatal = ev.Level == "fatal";
        // For example, the tenth charged event of a fingerprint brings its count to 10, and the
        // eleventh is refused.
        var allowed = fatal
            ? state.BudgetFatal < BudgetFatalDay
            : state.BudgetTotal < BudgetDayTotal && perFp.GetValueOrDefault(key) < BudgetPerFpDay;
        if (!charge || !allowed)
        {
            // When charging on a new day, even a refusal stores the reset counters, without saving
            // them.
            if (charge && !ReferenceEquals(state, _state)) _state = state;
            return allowed;
        }
        // A new dictionary is built and the stored state is replaced instead of mutated. Fatal
        // events also add to the per-fingerprint counts.
        var counts = new Dictionary<string, int>(perFp, StringComparer.Ordinal)
        {
            [key] = perFp.GetValueOrDefault(key) + 1,
        };
        // Above 300 fingerprints, only the 200 with the highest counts are kept.
        if (counts.Count > 300)
            counts = counts.OrderByDescending(p => p.Value).Take(200)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        _state = fatal
            ? state with { BudgetFatal = state.BudgetFatal + 1, BudgetPerFp = counts }
            : state with { BudgetTotal = state.BudgetTotal + 1, BudgetPerFp = counts };
        if (persist) SaveState();
        return true;
    }

    /// <summary>
    /// Counts in-memory trims as evictions. In Shadow they are also counted as entries Enforce
    /// would have kept.
    /// </summary>
    void NoteLegacyTrim(int trimmed, long now)
    {
        if (trimmed <= 0) return;
        _lost.Evicted += trimmed;
        if (PlatformMode(now) == TelemetryMode.Shadow) _lost.WouldKeep += trimmed;
    }

    void SaveState() => _outbox?.SaveState(_state);

    /// <summary>
    /// A later request is ignored while an earlier retry is pending. An earlier request starts
    /// another waiting task.
    /// </summary>
    void ScheduleRetry(long atMs)
    {
        if (atMs >= _retryAt) return;
        _retryAt = atMs;
        var wait = TimeSpan.FromMilliseconds(Math.Max(0L, atMs - Now()));
        _ = Task.Run(async () =>
        {
            try
            {
                await _delay(wait, CancellationToken.None).ConfigureAwait(false);
                lock (_lock)
                {
                    // The marker is cleared only if no earlier retry replaced it, and then a flush
                    // runs.
                    if (_retryAt == atMs) _retryAt = long.MaxValue;
                }
                await FlushAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.Debug("telemetry", "повтор не удался: " + ex.GetType().Name);
            }
        });
    }

    /// <summary>
    /// Unknown domains fall back to the default brand.
    /// </summary>
    static BrandInfo BrandOf(string domain) => Brands.ByDomain(domain) ?? Brands.Default;

    TelemetryDropped? TakeDropped()
    {
        // Reports preview counters and resets all counters, whatever happens to the send.
        var dropped = DroppedOf(_dup, _rate, _size, _lost, true);
        _dup = _rate = _size = 0;
        _lost = default;
        return dropped;
    }

    static TelemetryDropped? DroppedOf(int dup, int rate, int size, Counters c, bool preview)
    {
        // Zero or negative values become null, so they are omitted. The result is null when
        // nothing is left to report.
        static int? Nz(int v) => v <= 0 ? null : v;
        var previewTotal = preview ? c.WouldRetry + c.WouldPause + c.WouldDrop + c.WouldKeep : 0;
        if (dup + rate + size + c.Budget + c.Evicted + c.Expired + c.Permanent + previewTotal <= 0) return null;
        return new TelemetryDropped(dup, rate, size)
        {
            Budget = Nz(c.Budget),
            Evicted = Nz(c.Evicted),
            Expired = Nz(c.Expired),
            Permanent = Nz(c.Permanent),
            V2WouldRetry = preview ? Nz(c.WouldRetry) : null,
            V2WouldPause = preview ? Nz(c.WouldPause) : null,
            V2WouldDrop = preview ? Nz(c.WouldDrop) : null,
            V2WouldKeep = preview ? Nz(c.WouldKeep) : null,
        };
    }

    internal static JsonObject V2Event(TelemetryQueued q)
    {
        var ev = q.Event;
        var obj = new JsonObject
        {
            ["eventId"] = ev.Id,
            ["sessionEpoch"] = ev.Session.Id,
            ["seq"] = ev.Session.Seq,
            ["occurredAt"] = TelemetryV2.Iso(ev.Ts),
            ["kind"] = ev.Kind,
            ["priority"] = TelemetryV2.PriorityName(q.Priority),
            ["mechanism"] = TelemetryV2.MechanismOf(ev.Mechanism, ev.Kind),
            ["handled"] = ev.Handled,
        };
        // A fingerprint is sent only when it is exactly 16 characters long.
        if (ev.Fp is { Length: 16 } fp)
            obj["fingerprint"] = new JsonObject { ["version"] = 1, ["value"] = fp };
        if (q.Series is { } series)
            obj["occurrences"] = new JsonObject
            {
                ["seriesId"] = series.SeriesId,
                ["sequence"] = series.Sequence,
                ["cumulative"] = series.Cumulative,
                ["windowStart"] = TelemetryV2.Iso(series.WindowStart),
            };
        var sample = new JsonObject();
        // An HTTP event becomes class "HTTP 500" with a message such as "GET /x → 500". Other
        // events use the error name, cut with TelemetryV2.TruncateUtf8 to 200, and take a code
        // from the "code" tag.
        if (ev.Http is { } http)
        {
            var status = http.Status.ToString(CultureInfo.InvariantCulture);
            sample["errorClass"] = "HTTP " + status;
            sample["message"] = $"{http.Method} {http.Url} → {status}";
            if (http.Code is { Length: > 0 } code) sample["code"] = code;
        }
        else
        {
            if (ev.Error?.Name is { Length: > 0 } name) sample["errorClass"] = TelemetryV2.TruncateUtf8(name, 200);
            if (ev.Error?.Message is { Length: > 0 } message) sample["message"] = message;
            if (ev.Tags?.GetValueOrDefault("code") is { Length: > 0 } tagCode) sample["code"] = tagCode;
        }
        var frames = new JsonArray();
        // At most 50 matching lines become frames. A frame is marked in-app when its function
        // starts with "Garvora".
        foreach (var line in (ev.Error?.Stack ?? "").Split('\n'))
        {
            if (frames.Count >= 50) break;
            var match = FrameLine.Match(line.Trim());
            if (!match.Success) continue;
            var fn = match.Groups["fn"].Value;
            frames.Add(new JsonObject
            {
                ["function"] = fn,
                ["sourceId"] = match.Groups["file"].Value,
                ["line"] = long.Parse(match.Groups["line"].Value, CultureInfo.InvariantCulture),
                ["inApp"] = fn.StartsWith("Garvora", StringComparison.Ordinal),
            });
        }
        sample["frames"] = frames;
        obj["sample"] = sample;
        var context = new JsonObject();
        if (ev.Page?.Route is { Length: > 0 } route) context["routeTemplate"] = route;
        var where = ev.Tags?.GetValueOrDefault("where");
        // For example, mechanism "manual" with where "sync" gives the operation "manual sync".
        context["operation"] = where is { Length: > 0 } ? ev.Mechanism + " " + where : ev.Mechanism;
        obj["context"] = context;
        if (ev.User?.Sc is string sc) obj["support"] = new JsonObject { ["sc"] = sc };
        return TelemetryV2.PrepareEventForDisk(obj);
    }

    string SerializeV2(List<TelemetryQueued> batch, string batchId, Counters lost, int coalescedDrops, long now)
    {
        var head = batch[0].Event;
        var brand = BrandOf(head.Brand);
        var release = new JsonObject();
        if (head.Release?.Sha is { Length: > 0 } sha) release["sha"] = sha;
        if (head.Release?.BuildId is { Length: > 0 } buildId) release["buildId"] = buildId;
        if (head.Runtime.AppVersion is { Length: > 0 } version) release["version"] = version;
        var counters = new JsonObject();
        // Only positive counters are written, and the block is left out when it is empty.
        void Put(string name, int value)
        {
            if (value > 0) counters[name] = value;
        }
        // In Enforce, deduplication and rate drops with a fingerprint raise both _dup or _rate and
        // Coalesced, so the larger number is taken instead of the sum.
        Put("coalesced", Math.Max(lost.Coalesced, coalescedDrops));
        Put("budgetDropped", lost.Budget);
        Put("queueEvicted", lost.Evicted);
        Put("queueExpired", lost.Expired);
        Put("permanentRejected", lost.Permanent);
        var body = new JsonObject
        {
            ["v"] = 2,
            ["batchId"] = batchId,
            ["sdk"] = new JsonObject { ["name"] = V2Sdk, ["version"] = SdkV2Version },
            ["sentAt"] = TelemetryV2.Iso(now),
            ["source"] = new JsonObject
            {
                ["app"] = head.App,
                ["brand"] = head.Brand,
                ["environment"] = head.Env switch
                {
                    "production" or "prod" => "prod",
                    "stand" => "stand",
                    _ => "test",
                },
                ["cloudHint"] = brand.Circuit == BrandCircuit.Yc ? "yc" : "aws",
            },
            ["release"] = release,
            ["events"] = new JsonArray(batch.Select(q => (JsonNode)V2Event(q)).ToArray()),
        };
        if (counters.Count > 0) body["counters"] = counters;
        return body.ToJsonString();
    }

    void PersistPending(List<TelemetryEvent> events)
    {
        var dir = _options.PendingDirectory;
        // Does nothing without a directory or without events.
        if (dir is null || events.Count == 0) return;
        try
        {
            Directory.CreateDirectory(dir);
            // Each pass removes at least one event from the list, so the loop always ends.
            while (events.Count > 0)
            {
                var batch = TakeBatch(events);
                var name = $"{_time.GetUtcNow().ToUnixTimeMilliseconds()}-{RandomId(6)}.json";
                File.WriteAllText(Path.Combine(dir, name), SerializeBatch(batch, null), new UTF8Encoding(false));
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    internal static List<TelemetryEvent> TakeBatch(List<TelemetryEvent> source) =>
        TakeBatch(source, _ => true, MaxBatchBytes, e => e);

    /// <summary>
    /// Skips entries that don't match and leaves them in place. Stops at the first matching entry
    /// that would overflow, but the first one is always taken, so an oversize entry still moves the
    /// queue forward.
    /// </summary>
    static List<T> TakeBatch<T>(List<T> source, Func<T, bool> match, int maxBytes, Func<T, object> wire)
    {
        var batch = new List<T>();
        // 200 bytes are reserved for the envelope, and each entry adds one byte for its separator.
        // With 30000-byte events under 61440 the running total is 30201, then 60202, and the third
        // event would overflow.
        var bytes = 200;
        var i = 0;
        while (i < source.Count && batch.Count < MaxBatchEvents)
        {
            if (!match(source[i])) { i++; continue; }
            var payload = wire(source[i]);
            var size = Encoding.UTF8.GetByteCount(payload is JsonNode node
                ? node.ToJsonString()
                : GarvoraJson.Serialize(payload)) + 1;
            if (batch.Count > 0 && bytes + size > maxBytes) break;
            bytes += size;
            batch.Add(source[i]);
            source.RemoveAt(i);
        }
        return batch;
    }

    internal string SerializeBatch(List<TelemetryEvent> events, TelemetryDropped? dropped) =>
        GarvoraJson.Serialize(new TelemetryBatch
        {
            Sdk = TelemetryPlatforms.SdkName(_options.Platform),
            SentAt = _time.GetUtcNow().ToUnixTimeMilliseconds(),
            Events = events,
            Dropped = dropped,
        });

    internal static TelemetryEvent? Shrink(TelemetryEvent ev)
    {
        // Events within the limit are returned unchanged.
        if (Size(ev) <= MaxEventBytes) return ev;
        var current = ev;
        // Halving keeps the newest crumbs: 40 become 19, then 9, 4, 1 and none, until the event
        // fits.
        while (current.Breadcrumbs is { Count: > 0 } crumbs && Size(current) > MaxEventBytes)
            current = current with
            {
                Breadcrumbs = crumbs.Count == 1 ? null : crumbs.Skip(crumbs.Count / 2 + 1).ToList(),
            };
        // Next the stack is cut to its first five lines, then the message to 512 characters, and
        // null is returned if the event still does not fit.
        if (Size(current) > MaxEventBytes && current.Error is { Stack: string stack } stackError)
            current = current with
            {
                Error = stackError with { Stack = string.Join('\n', stack.Split('\n').Take(5)) },
            };
        if (Size(current) > MaxEventBytes && current.Error is { } error)
            current = current with { Error = error with { Message = TelemetryScrub.Cut(error.Message, 512) } };
        return Size(current) > MaxEventBytes ? null : current;
    }

    static string? SafeInvoke(Func<string>? f)
    {
        try { return f?.Invoke(); }
        catch (Exception) { return null; }
    }

    static int Size(TelemetryEvent ev) => Encoding.UTF8.GetByteCount(GarvoraJson.Serialize(ev));

    static string LimitStack(string stack)
    {
        var limited = string.Join('\n', stack.Split('\n').Take(50));
        return limited.Length > 16384 ? TelemetryScrub.Cut(limited, 16384) : limited;
    }

    static Dictionary<string, string>? ScrubTags(IReadOnlyDictionary<string, string>? tags)
    {
        if (tags is null || tags.Count == 0) return null;
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Keys are taken in ordinal order and only the first ten are kept. Keys are trimmed and
        // cut to 40 characters, and keys that end up empty are skipped. Denied keys get a fixed
        // placeholder, and other values are scrubbed and cut to 100.
        foreach (var (rawKey, value) in tags.OrderBy(t => t.Key, StringComparer.Ordinal).Take(10))
        {
            var key = TelemetryScrub.Cut(rawKey.Trim(), 40);
            if (key.Length == 0) continue;
            result[key] = TelemetryScrub.IsDeniedKey(key)
                ? "[redacted]"
                : TelemetryScrub.Cut(TelemetryScrub.ScrubString(TelemetryV2.StripLocal(value)), 100);
        }
        return result;
    }

    internal static TelemetryRuntime Runtime(ErrorTelemetryOptions o)
    {
        // Dash-separated product words are capitalized and joined, so "my-app" becomes "MyApp" in
        // the user-agent.
        var product = string.Concat(o.Product.Split('-', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1)));
        var linux = o.Platform == "linux";
        var os = linux ? RuntimeInformation.OSDescription : Environment.OSVersion.Version.ToString();
        var ua = linux
            ? $"Garvora{product}/{o.Version} ({os}; {RuntimeInformation.OSArchitecture})"
            : $"Garvora{product}/{o.Version} (Windows {Environment.OSVersion.Version}; {RuntimeInformation.OSArchitecture})";
        var tz = TimeZoneInfo.Local.Id;
        // Windows time-zone ids are converted to IANA ids where a mapping exists. Otherwise the
        // local id is kept.
        if (TimeZoneInfo.TryConvertWindowsIdToIanaId(tz, out var iana)) tz = iana;
        return new TelemetryRuntime
        {
            Ua = TelemetryScrub.Cut(TelemetryScrub.ScrubString(ua, false, true), 200),
            Lang = CultureInfo.CurrentUICulture.Name,
            Tz = tz,
            Online = NetworkInterface.GetIsNetworkAvailable(),
            Platform = o.Platform,
            AppVersion = TelemetryScrub.Cut(o.Version, 32),
            Os = TelemetryScrub.Cut(os, 64),
        };
    }

    /// <summary>
    /// A base-36 millisecond prefix followed by 10 random characters, so ids from later
    /// milliseconds usually sort after earlier ones.
    /// </summary>
    static string EventId(DateTimeOffset now) => ToBase36(now.ToUnixTimeMilliseconds()) + RandomId(10);

    /// <summary>
    /// Builds digits from the lowest end by inserting at the front. For example, 71 gives "1z",
    /// since 71 = 1·36 + 35, and 0 gives "0".
    /// </summary>
    static string ToBase36(long value)
    {
        var sb = new StringBuilder();
        do
        {
            sb.Insert(0, Alphabet[(int)(value % 36)]);
            value /= 36;
        } while (value > 0);
        return sb.ToString();
    }

    /// <summary>
    /// Uses the cryptographic generator, so each character is uniform over the 36 symbols.
    /// </summary>
    static string RandomId(int length)
    {
        Span<char> chars = stackalloc char[length];
        for (var i = 0; i < length; i++)
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(chars);
    }

    /// <summary>
    /// Occurrence record of one fingerprint. Sequence counts admitted events, Cumulative counts
    /// admitted events plus coalesced repeats, and Last is the newest admitted item.
    /// </summary>
    sealed class Series(string id, long windowStart)
    {
        public string Id { get; } = id;
        public long WindowStart { get; } = windowStart;
        public int Sequence { get; set; }
        public long Cumulative { get; set; }
        public TelemetryQueued? Last { get; set; }
    }

    /// <summary>
    /// Being a value type, assigning it takes a snapshot and assigning default resets every count
    /// at once.
    /// </summary>
    struct Counters
    {
        public int Budget;
        public int Evicted;
        public int Expired;
        public int Permanent;
        public int Coalesced;
        public int WouldRetry;
        public int WouldPause;
        public int WouldDrop;
        public int WouldKeep;

        /// <summary>
        /// Adds a snapshot back after a failed send, so its losses are reported with a later batch.
        /// </summary>
        public void Add(Counters o)
        {
            Budget += o.Budget;
            Evicted += o.Evicted;
            Expired += o.Expired;
            Permanent += o.Permanent;
            Coalesced += o.Coalesced;
            WouldRetry += o.WouldRetry;
            WouldPause += o.WouldPause;
            WouldDrop += o.WouldDrop;
            WouldKeep += o.WouldKeep;
        }
    }
}
