using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Taslak gönderici için KDS kanalı.</summary>
public sealed record PosKdsDraftChannel
{
    /// <summary>Taslak kaydını gönderir.</summary>
    public required Func<JsonObject, CancellationToken, Task> Send { get; init; }

    /// <summary>KDS bağlantısı açık mı.</summary>
    public required Func<bool> Online { get; init; }

    /// <summary>Politikayı okur; <c>null</c> = okunamadı (eski politika korunur).</summary>
    public required Func<CancellationToken, Task<KdsDraftConfig?>> LoadConfig { get; init; }

    /// <summary>Bu POS'un taslak kimliği.</summary>
    public string DraftId { get; init; } = "pos-" + Guid.NewGuid().ToString("N")[..12];
}

/// <summary>KDS canlı taslağın UI kolu: sepet değiştikçe taslağı <see cref="PosKdsLiveDraft.FromTaking"/>
/// ile hesaplar; hal değiştiyse uçuştaki işi iptal eder, <see cref="PosKdsLiveDraft.Debounce"/> sonrası en yeni
/// hali gönderir ve taslak varken <see cref="PosKdsLiveDraft.Pulse"/> aralığıyla yeniden gönderir.
/// Bağlantı yoksa taslak boş sayılır; önceden gönderilmiş taslak temizlenir.</summary>
public sealed class PosKdsDraftSender
{
    /// <summary>Aktif olmaya geçişte politikanın yeniden okunmadan kullanılabileceği en uzun süre.</summary>
    private static readonly TimeSpan ConfigMaxAge = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The sender observes this cell; Start and Stop attach and detach the handler.
    /// </summary>
    private readonly StateCell<TakingUi> _taking;
    private readonly PosKdsDraftChannel _channel;
    private readonly TimeProvider _time;
    private readonly CancellationToken _life;
    private readonly Lock _lock = new();
    private readonly KdsDraftPump _pump = new();
    private KdsDraftConfig _config = new();
    private CancellationTokenSource? _job;
    private JsonObject? _wanted;
    private bool _wasActive;
    /// <summary>
    /// MinValue makes the first inactive-to-active transition always count as stale.
    /// </summary>
    private DateTimeOffset _loadedAt = DateTimeOffset.MinValue; // hiç yüklenmedi → ilk aktif geçiş yeniler

    public PosKdsDraftSender(StateCell<TakingUi> taking, PosKdsDraftChannel channel,
        TimeProvider time, CancellationToken life)
        => (_taking, _channel, _time, _life) = (taking, channel, time, life);

    public void Start()
    {
        _taking.Changed += OnTaking;
        Kick();
    }

    public void Stop() => _taking.Changed -= OnTaking;

    /// <summary>Güncel ekran durumundan taslağı hesaplar; istenen hal değiştiyse uçuştaki işi iptal edip
    /// yenisini başlatır.</summary>
    public void Kick()
    {
        var t = _taking.Value;
        CancellationToken ct;
        JsonObject? draft;
        lock (_lock)
        {
            // When the channel is offline the wanted draft is null, so the pump later sends a
            // clear for any draft it already sent.
            draft = _channel.Online() ? PosKdsLiveDraft.FromTaking(t, _channel.DraftId, _config) : null;
            // The comparison is against the wanted state, not the sent one, so repeated change
            // events with no real difference do not restart the debounce.
            if (JsonNode.DeepEquals(draft, _wanted)) return; // aynı hal: yeni iş başlatılmaz
            _wanted = draft;
            // Cancelling the previous job also ends its pulse loop, so at most one job owned by
            // this sender resends at a time.
            _job?.Cancel();
            _job?.Dispose();
            _job = CancellationTokenSource.CreateLinkedTokenSource(_life);
            ct = _job.Token;
        }
        // The job is started outside the lock; RunAsync takes the same lock, and the debounce
        // delay comes first.
        _ = RunAsync(draft, ct);
    }

    private void OnTaking(TakingUi t)
    {
        // Aktif olmayan halden aktife geçişte, son yükleme ConfigMaxAge'den eskiyse politika yeniden okunur.
        var refresh = false;
        lock (_lock)
        {
            // Reloads only on the inactive-to-active edge, and only when the last load is at least
            // 5 minutes old.
            if (t.Active && !_wasActive && _time.GetUtcNow() - _loadedAt >= ConfigMaxAge)
            {
                // The timestamp is set before the load, so a burst of transitions starts only one
                // reload, even if that reload fails.
                _loadedAt = _time.GetUtcNow();
                refresh = true;
            }
            _wasActive = t.Active;
        }
        if (refresh) _ = ReloadAsync();
        Kick();
    }

    private async Task ReloadAsync()
    {
        try
        {
            var fresh = await _channel.LoadConfig(_life).ConfigureAwait(false);
            // Okunamadı → eski politika korunur.
            if (fresh is null) return;
            lock (_lock) _config = fresh;
            // Kick recomputes with the new config; if the result is unchanged, no new job starts.
            Kick(); // yeni politikayla taslağı yeniden hesapla
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !_life.IsCancellationRequested) { }
        catch (OperationCanceledException) { }
    }

    private async Task RunAsync(JsonObject? draft, CancellationToken ct)
    {
        try
        {
            await Task.Delay(PosKdsLiveDraft.Debounce, _time, ct).ConfigureAwait(false);
            JsonObject? next;
            // The pump is updated only after the debounce survives, so cancelled intermediate
            // states never reach the pump or the wire.
            lock (_lock) next = _pump.Next(draft);
            if (next is not null) await TrySendAsync(next, ct).ConfigureAwait(false);
            // A null draft ends after one clear; a non-null draft repeats every Pulse until the
            // job is cancelled.
            while (draft is not null)
            {
                await Task.Delay(PosKdsLiveDraft.Pulse, _time, ct).ConfigureAwait(false);
                JsonObject? cur;
                lock (_lock) cur = _pump.Current;
                // The pump's current state is resent, not the local draft, so the value stays
                // correct even if the pump has since moved on.
                if (cur is not null) await TrySendAsync(cur, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or HttpRequestException) { }
    }

    private async Task TrySendAsync(JsonObject obj, CancellationToken ct)
    {
        try { await _channel.Send(obj, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or HttpRequestException) { }
    }
}
