using Garvora.Core.Support;

namespace Garvora.Pos.Display;

/// <summary>
/// Держатель заставки экрана покупателя: качает медиа снимка агрегата в кэш и отдаёт <see cref="Shown"/>
/// набором локальных путей. Заставка без файлов (только текст) не ходит в сеть. Пока новая заставка не
/// скачана целиком, на табло остаётся прежняя; не докачалось — повтор через интервал.
/// </summary>
public sealed class CustomerScreenIdleHolder : IDisposable
{
    public static readonly TimeSpan RetryDefault = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private readonly CustomerScreenImageCache _cache;
    private readonly ICoreLog? _log;
    private readonly TimeSpan _retry;
    private readonly IReadOnlySet<string>? _hosts;
    private string? _key;
    private CustomerScreenIdleShown _shown = CustomerScreenIdleShown.None;
    // Режим опубликованной заставки: прежняя, пока качается новая, держит его в HeldMode.
    private string? _shownMode;
    private CancellationTokenSource? _cts;

    public CustomerScreenIdleHolder(CustomerScreenImageCache cache, ICoreLog? log = null,
        TimeSpan? retry = null, IReadOnlySet<string>? hosts = null)
    {
        _cache = cache;
        _log = log;
        _retry = retry ?? RetryDefault;
        _hosts = hosts;
    }

    /// <summary>Смена опубликованной заставки.</summary>
    public event Action<CustomerScreenIdleShown>? Changed;

    public CustomerScreenIdleShown Shown { get { lock (_gate) { return _shown; } } }

    /// <summary>Текущая фоновая загрузка заставки.</summary>
    public Task Pending { get; private set; } = Task.CompletedTask;

    /// <summary>Попыток загрузки по текущему снимку.</summary>
    public int Attempts { get; private set; }

    /// <summary>
    /// Новый снимок заставки. Тот же ключ — ничего не делает; новый ключ отменяет прежнюю загрузку.
    /// Если новая заставка ещё не в кэше, а на табло есть файлы прежней, — прежняя остаётся, пока новая
    /// не скачана целиком; иначе публикуется сразу то, что есть в кэше, и недостающее докачивается.
    /// </summary>
    public void Update(CustomerScreenIdle? idle, CustomerScreenVideo? video, string? logoUrl = null)
    {
        var mode = idle?.Mode;
        var interval = idle?.IntervalSec ?? 8;
        // The video counts only in video mode, so a video change in any other mode starts no
        // download.
        var set = CustomerScreenIdleSet.Of(idle, mode == "video" ? video : null, logoUrl, _hosts);
        // Mode, interval and every URL go into the key, so a change in any of them makes a new
        // snapshot. For example, mode "images", interval 8 and two URLs give
        // "images\n8\nurl1\nurl2".
        var key = (mode ?? "") + "\n" + interval + "\n" + string.Join("\n", set.Urls());
        var shown = CustomerScreenIdleShown.None;
        CancellationToken ct;
        lock (_gate)
        {
            if (key == _key)
            {
                return;
            }

            _key = key;
            // Cancelling the previous token makes its load and any pending retry stop without
            // publishing.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            ct = _cts.Token;
            // Attempts counts per snapshot, including retries.
            Attempts = 0;
            shown = _shown;
        }

        var cached = _cache.CachedFiles(set);
        // Holding applies only when there is something to download and the screen already shows
        // files. A text-only screen is replaced at once.
        if (!set.IsEmpty && !cached.Complete && shown.HasFiles)
        {
            if (shown.HeldMode == null)
            {
                // Прежняя заставка держит свой режим, пока качается новая.
                Set(key, shown with { HeldMode = _shownMode ?? "logo" });
            }

            _log?.Info("display", "экран покупателя: новая заставка качается заранее, на табло прежняя");
            Pending = Task.Run(() => LoadAsync(key, set, interval, mode, hold: true, ct));
            return;
        }

        // Whatever is already cached is shown at once, and the rest downloads in the background.
        Publish(key, Files(cached, interval), mode, set);
        if (!set.IsEmpty && !cached.Complete)
        {
            Pending = Task.Run(() => LoadAsync(key, set, interval, mode, hold: false, ct));
        }
    }

    /// <summary>Публикация набора, если снимок ещё текущий: запоминает режим опубликованной заставки
    /// и закрепляет её файлы в кэше.</summary>
    private void Publish(string key, CustomerScreenIdleShown shown, string? mode, CustomerScreenIdleSet set)
    {
        lock (_gate)
        {
            // A load for an older snapshot must not overwrite the current one.
            if (_key != key)
            {
                return;
            }

            _shownMode = mode;
        }

        _cache.Pin(set.Urls()); // Файлы текущей заставки закреплены в кэше.
        Set(key, shown);
    }

    private void Set(string key, CustomerScreenIdleShown shown)
    {
        lock (_gate)
        {
            // Unchanged content raises no Changed event.
            if (_key != key || shown.Equals(_shown))
            {
                return;
            }

            _shown = shown;
        }

        // The event is raised outside the lock, so handlers don't run while _gate is held.
        Changed?.Invoke(shown);
    }

    private static CustomerScreenIdleShown Files(CustomerScreenIdleFiles f, int interval) =>
        new(f.Images, interval, f.Video, f.Poster, Logo: f.Logo);

    /// <summary>
    /// Фоновая загрузка заставки. С hold публикуется только целиком скачанная заставка, иначе прежняя
    /// остаётся на табло; без hold публикуется и частично скачанная. Не докачалось — повтор.
    /// </summary>
    private async Task LoadAsync(string key, CustomerScreenIdleSet set, int interval, string? mode, bool hold, CancellationToken ct)
    {
        var complete = false;
        try
        {
            lock (_gate)
            {
                Attempts++;
            }

            var files = await _cache.PrefetchAsync(set, ct).ConfigureAwait(false);
            // Cancellation here means a newer snapshot or Dispose took over, so return without
            // publishing or retrying.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            complete = files.Complete;
            if (complete || !hold)
            {
                var shown = Files(files, interval);
                // This applies only without hold. A held load publishes only when complete, so its
                // poster is already present.
                if (shown.Poster == null && set.Poster != null && !hold)
                {
                    // Постер не скачался — остаётся постер, что уже на табло.
                    shown = shown with { Poster = Shown.Poster };
                }

                Publish(key, shown, mode, set);
                _log?.Info("display", complete
                    ? "экран покупателя: заставка готова (картинок " + files.Images.Count + ", видео " + (files.Video == null ? "нет" : "есть") + ")"
                    : "экран покупателя: заставка не докачалась (сеть) — повтор");
            }
            else
            {
                _log?.Info("display", "экран покупателя: новая заставка не докачалась (сеть) — на табло прежняя, повтор");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the chain with no retry.
            return;
        }
        catch (Exception ex)
        {
            // Any other failure leaves complete false, so a retry is scheduled.
            _log?.Warn("display", "заставка не загрузилась", ex);
        }

        if (!complete)
        {
            Retry(key, set, interval, mode, hold, ct);
        }
    }

    /// <summary>Спустя таймаут — повтор загрузки; снимок сменился — не наш.</summary>
    private void Retry(string key, CustomerScreenIdleSet set, int interval, string? mode, bool hold, CancellationToken ct)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                // Waiting on the token lets a new snapshot or Dispose end the retry during the
                // delay.
                await Task.Delay(_retry, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            lock (_gate)
            {
                if (_key != key || ct.IsCancellationRequested)
                {
                    return;
                }
            }

            // Pending now tracks the retry load.
            Pending = LoadAsync(key, set, interval, mode, hold, ct);
        }, CancellationToken.None);
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
            // A null key makes Publish and Set from loads still running do nothing.
            _key = null;
        }
    }
}
