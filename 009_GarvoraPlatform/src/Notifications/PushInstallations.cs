/*
 * Keeps one installation's push registration on the server in line with the current sign-in and
 * push channel, counts first deliveries of incoming pushes, and pages through the server's event
 * feed. Each public entry point takes the same one-slot semaphore, loads PushState from the store,
 * lets PushRules decide, calls PushApi and saves the new state, so loads and saves never
 * interleave. Sign-out removes the server record and marks channel rotation as pending. A later
 * sync finishes that rotation if it failed. Providers are tried in list order, and the first
 * available one supplies tokens and rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Support;

namespace Garvora.Platform.Notifications;

/// <summary>
/// Реестр одной установки.
/// </summary>
/// <remarks>
/// Решения «что делать с регистрацией» и учёт доставок — в <see cref="PushRules"/>; здесь — их выполнение
/// под одним замком, сохранение состояния и вызовы сервера.
/// </remarks>
public sealed class PushInstallations
{
    private readonly IPushStateStore _store;
    private readonly PushApi _api;
    /// <summary>
    /// Called again on every provider choice, so the list can change between calls. Its order sets
    /// priority.
    /// </summary>
    private readonly Func<CancellationToken, Task<IReadOnlyList<IPushProvider>>> _providers;
    private readonly Func<CancellationToken, Task<PushIdentity?>> _identity;
    /// <summary>
    /// Read only by OnPushAsync to decide whether a delivery is counted.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _signedIn;
    private readonly Func<string> _installationId;
    private readonly string _surface;
    private readonly string _appId;
    private readonly string _appVersion;
    private readonly Func<string?> _locale;
    private readonly Func<long> _nowMs;
    private readonly Garvora.Core.Support.ICoreLog _log;
    /// <summary>
    /// Acts as an async mutex. It is not reentrant, so code that already holds it must not call a
    /// public method of this class, or it waits forever.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    /// <param name="installationId">Выдаёт id этой установки.</param>
    /// <param name="surface">Приложение, под которым записывается установка.</param>
    public PushInstallations(
        IPushStateStore store, PushApi api,
        Func<CancellationToken, Task<IReadOnlyList<IPushProvider>>> providers,
        Func<CancellationToken, Task<PushIdentity?>> identity, Func<string> installationId,
        string surface, string appId, string appVersion,
        Func<CancellationToken, Task<bool>>? signedIn = null, Func<string?>? locale = null, Func<long>? nowMs = null, Garvora.Core.Support.ICoreLog? log = null)
    {
        _store = store;
        _api = api;
        _providers = providers;
        _identity = identity;
        // По умолчанию вошёл тот, у кого есть личность.
        _signedIn = signedIn ?? (async ct => await identity(ct).ConfigureAwait(false) is not null);
        _installationId = installationId;
        _surface = surface;
        _appId = appId;
        _appVersion = appVersion;
        // Read on each PUT, so a UI culture change reaches the next registration, e.g. "en".
        _locale = locale ?? (() => System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        // Unix milliseconds, used for the plan, the stored registration time and the delivery
        // times in Seen.
        _nowMs = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? Garvora.Core.Support.NullCoreLog.Instance;
    }

    /// <summary>Каждый пришедший push — после учёта доставки.</summary>
    public event Action<IReadOnlyDictionary<string, string>>? Signal;

    /// <summary>Приложение, под которым записывается установка.</summary>
    public string Surface => _surface;

    /// <summary>
    /// Приводит регистрацию на сервере в соответствие с текущим входом и каналом.
    /// </summary>
    public async Task<PushSyncResult> SyncAsync(bool force = false, CancellationToken ct = default)
    {
        // Waiting sits outside the try, so a wait cancelled before the slot is acquired never
        // releases it.
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await SyncLockedAsync(force, ct).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<PushSyncResult> SyncLockedAsync(bool force, CancellationToken ct)
    {
        var state = await _store.LoadAsync(ct).ConfigureAwait(false);
        var who = await _identity(ct).ConfigureAwait(false);

        // Не вошли: довести ротацию канала, если выход её не смог.
        if (who is null)
        {
            if (state.RotatePending)
            {
                // RotateAsync saves the outcome itself. The result is ignored and SignedOut is
                // returned either way.
                await RotateAsync(state, ct).ConfigureAwait(false);
            }

            return PushSyncResult.SignedOut;
        }

        var provider = await ChooseAsync(ct).ConfigureAwait(false);
        if (provider is null)
        {
            return PushSyncResult.NoProvider;
        }

        var token = await provider.TokenAsync(ct).ConfigureAwait(false);
        if (token is null)
        {
            // Канал ещё не выдал токен — регистрация подождёт следующего вызова.
            return PushSyncResult.NoToken;
        }

        var inst = _installationId();
        // Every decision about rotating, deleting and putting comes from PushRules. The stored
        // registration, the pending flag and force are all inputs.
        var plan = PushRules.Plan(state.Registered, state.RotatePending, who.Key, inst, _surface, provider.Id, token, _nowMs(), force);

        if (plan.RotateFirst)
        {
            if (!await provider.RotateAsync(ct).ConfigureAwait(false))
            {
                // Only the pending flag is saved. The old registration stays, and the next sync
                // tries rotation again.
                await _store.SaveAsync(state with { RotatePending = true }, ct).ConfigureAwait(false);
                return PushSyncResult.RotateFailed;
            }

            // Clearing Registered here means prev below is null, so the delete step is skipped
            // after a rotation.
            state = state with { RotatePending = false, Registered = null };
            await _store.SaveAsync(state, ct).ConfigureAwait(false);

            // После ротации токен новый.
            token = await provider.TokenAsync(ct).ConfigureAwait(false);
            if (token is null)
            {
                return PushSyncResult.NoToken;
            }
        }

        var prev = state.Registered;
        if (plan.DeletePrevious && prev is not null)
        {
            // The delete uses the installation, surface and owner that were stored, not the
            // current ones. A failure is only logged, and the PUT still follows.
            var del = await _api.DeleteInstallationAsync(prev.InstallationId, prev.Surface, prev.OwnerId, ct).ConfigureAwait(false);
            if (!del.Ok)
            {
                _log.Warn("push", $"прежняя регистрация не снята ({del.Code} {del.Error})");
            }
        }

        // Unchanged is returned even when a previous record was just deleted.
        if (!plan.Put)
        {
            return PushSyncResult.Unchanged;
        }

        // The platform is fixed as "windows", and the owner comes from the current identity.
        var body = new InstallationBody(_surface, provider.Id, token, who.OwnerId, "windows", _appId, _appVersion, _locale());
        var put = await _api.PutInstallationAsync(inst, body, ct).ConfigureAwait(false);
        if (put.Ok)
        {
            // Stores exactly the values that Plan receives as state.Registered on the next sync,
            // together with the time of registration.
            await _store.SaveAsync(state with
            {
                Registered = new Registered(who.Key, who.OwnerId, inst, _surface, provider.Id, token, _nowMs())
            }, ct).ConfigureAwait(false);
            _log.Info("push", $"установка зарегистрирована ({_surface}/{provider.Id})");
            return PushSyncResult.Registered;
        }

        // Сервер отклонил запрос по существу — забыть запись, чтобы следующая синхронизация
        // зарегистрировала заново. В остальных случаях запись остаётся, поможет повтор.
        _log.Warn("push", $"регистрация не принята {put.Code} {put.Error}");
        if (put.Code is 400 or 403 or 422)
        {
            await _store.SaveAsync(state with { Registered = null }, ct).ConfigureAwait(false);
            return PushSyncResult.Rejected;
        }

        return PushSyncResult.Failed;
    }

    // =======================================================================
    // ВЫХОД
    // =======================================================================

    /// <summary>
    /// Выход: снять свою запись на сервере, забыть её локально, очистить сеанс и повернуть канал.
    /// Сеанс очищается <em>всегда</em>, даже если что-то до этого не удалось.
    /// </summary>
    public async Task SignOutAsync(Func<Task> clearSession, CancellationToken ct = default)
    {
        // Records whether clearSession already ran inside, so the outer finally calls it at most
        // once. If clearSession itself throws, it is not called a second time.
        var cleared = false;
        try
        {
            // The wait sits inside the outer try, so a cancelled wait still clears the session. It
            // sits outside the inner try, so there is no release without an acquire.
            await _lock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                PushState state;
                try
                {
                    state = await _store.LoadAsync(ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    // An unreadable store counts as empty: there is no server delete, and sign-out
                    // continues.
                    state = new PushState();
                }

                var prev = state.Registered;

                // Снимается только своя запись.
                if (prev is not null)
                {
                    var del = await _api.DeleteInstallationAsync(prev.InstallationId, prev.Surface, prev.OwnerId, ct).ConfigureAwait(false);
                    if (!del.Ok)
                    {
                        _log.Warn("push", $"DELETE при выходе не дошёл ({del.Code}) — выключит ротация канала");
                    }
                }

                // Запись забыта в любом случае; ротация отмечена как ожидающая.
                var pending = state with { Registered = null, RotatePending = true };
                try
                {
                    await _store.SaveAsync(pending, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
                {
                    // When this save fails, the pending flag reaches the store only if
                    // RotateAsync's own save succeeds.
                    _log.Warn("push", "состояние выхода не записано", ex);
                }

                // Set before the call, so an exception from clearSession does not trigger a second
                // call in the outer finally.
                cleared = true;

                await clearSession().ConfigureAwait(false);

                try
                {
                    // Passing pending keeps Registered null in what RotateAsync saves. Exceptions
                    // from its save are caught here too, except cancellation.
                    await RotateAsync(pending, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Локально выход уже закончен.
                    _log.Warn("push", "ротация канала при выходе не удалась", ex);
                }
            }
            finally
            {
                _lock.Release();
            }
        }
        finally
        {
            if (!cleared)
            {
                await clearSession().ConfigureAwait(false);
            }
        }
    }

    private async Task<PushState> RotateAsync(PushState state, CancellationToken ct)
    {
        var provider = await ChooseAsync(ct).ConfigureAwait(false);
        // No available provider counts as success. For example, with no provider the flag is saved
        // as false, and nothing is retried.
        var ok = provider is null || await provider.RotateAsync(ct).ConfigureAwait(false);

        // Неудачную ротацию — отметить, чтобы сделать её при следующей синхронизации.
        var next = state with { RotatePending = !ok };
        await _store.SaveAsync(next, ct).ConfigureAwait(false);
        return next;
    }

    private async Task<IPushProvider?> ChooseAsync(CancellationToken ct)
    {
        // Exceptions from the provider factory itself are not caught and propagate to the caller.
        var all = await _providers(ct).ConfigureAwait(false);
        foreach (var provider in all)
        {
            try
            {
                // A provider that throws is logged and skipped. Cancellation stops the whole
                // search.
                if (await provider.IsAvailableAsync(ct).ConfigureAwait(false))
                {
                    return provider;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Warn("push", "провайдер " + provider.Id + " недоступен", ex);
            }
        }

        return null;
    }

    // =======================================================================
    // ПРИБЫЛО
    // =======================================================================

    /// <returns><c>true</c> — доставлено впервые, можно показывать.</returns>
    public async Task<bool> OnPushAsync(IReadOnlyDictionary<string, string> data, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        bool first;
        try
        {
            // Не вошли — доставку не учитывать.
            if (!await _signedIn(ct).ConfigureAwait(false))
            {
                first = false;
            }
            else
            {
                var state = await _store.LoadAsync(ct).ConfigureAwait(false);
                (first, var seen) = PushRules.FirstDelivery(state.Seen, data.GetValueOrDefault("eventId"), _nowMs());
                // The save is skipped when the returned map has the same keys and times, which
                // avoids a write for every duplicate push.
                if (!SameKeys(seen, state.Seen))
                {
                    await _store.SaveAsync(state with { Seen = seen }, ct).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            _lock.Release();
        }

        // Raised after the lock is released, so handlers may call back into this class. It fires
        // for every push, including duplicates and pushes while signed out.
        Signal?.Invoke(data);
        return first;
    }

    // =======================================================================
    // ЛЕНТА СОБЫТИЙ
    // =======================================================================

    /// <summary>
    /// Догоняет ленту событий после сохранённого курсора, не больше <paramref name="maxPages"/> страниц.
    /// Без курсора начинает с того, что сервер считает прочитанным.
    /// </summary>
    public async Task<IReadOnlyList<InboxEvent>> RefreshInboxAsync(int maxPages = 5, CancellationToken ct = default)
    {
        await _lock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var who = await _identity(ct).ConfigureAwait(false);
            if (who is null)
            {
                return Array.Empty<InboxEvent>();
            }

            var state = await _store.LoadAsync(ct).ConfigureAwait(false);
            // Cursors are kept per identity key, so each account resumes from its own position.
            var cursor = state.Cursors.GetValueOrDefault(who.Key);
            // Kept to detect below whether the cursor moved.
            var start = cursor;

            var collected = new List<InboxEvent>();
            // from is the paging position sent to the server. It starts as the cursor and then
            // follows Next.
            string? from = cursor;
            for (var page = 0; page < maxPages; page++)
            {
                // The page size is 100. With maxPages of 0 no request is made, and an empty list
                // comes back.
                var got = await _api.InboxAsync(from, 100, who.OwnerId, ct).ConfigureAwait(false);
                if (!got.Ok || got.Value is null)
                {
                    // A failed page ends the loop, but events already collected are returned and
                    // the cursor is still saved.
                    break;
                }

                // Applies only while there is no cursor, typically on the first page. The server's
                // read position then filters the events.
                cursor ??= got.Value.ReadUpTo;
                // A page without an Events list counts as empty.
                var fresh = PushRules.After(got.Value.Events ?? new List<InboxEvent>(), cursor);
                collected.AddRange(fresh);
                if (fresh.Count > 0)
                {
                    // The next page is filtered against the last event kept.
                    cursor = fresh[fresh.Count - 1].EventId;
                }

                if (string.IsNullOrEmpty(got.Value.Next))
                {
                    break;
                }

                from = got.Value.Next;
            }

            // For example, with no stored cursor, ReadUpTo "e9" and no events, "e9" is saved
            // locally but not sent, because collected is empty.
            if (cursor is not null && cursor != start)
            {
                // Builds a new map instead of writing into state.Cursors. MemoryPushStateStore
                // returns its own instance, which would otherwise change before the save.
                var cursors = new Dictionary<string, string>(state.Cursors, StringComparer.Ordinal) { [who.Key] = cursor };
                await _store.SaveAsync(state with { Cursors = cursors }, ct).ConfigureAwait(false);

                // Серверу курсор отправляется, только если пришло новое.
                if (collected.Count > 0)
                {
                    // The result of this call is not checked.
                    await _api.PutCursorAsync(cursor, who.OwnerId, ct).ConfigureAwait(false);
                }
            }

            return collected;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Two maps match only with equal counts and equal values for every key.
    /// </summary>
    private static bool SameKeys(IReadOnlyDictionary<string, long> a, IReadOnlyDictionary<string, long> b)
        => a.Count == b.Count && a.All(p => b.TryGetValue(p.Key, out var v) && v == p.Value);
}
