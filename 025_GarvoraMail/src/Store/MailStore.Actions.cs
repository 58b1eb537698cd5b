/*
 * Holds the mail screen's state as one immutable MailState snapshot behind a lock and publishes
 * each new snapshot through Changed. Most actions follow the same pattern: take a snapshot, apply
 * a loading or optimistic change through Set, call MailApi, then apply the reply. Two generation
 * counters drop replies that arrive too late: _listGen guards the message list and _openGen guards
 * the open message. Organising actions go through MutateAsync, which restores the list, mailboxes,
 * drafts and open metadata when a call fails. MailCache supplies cached mailboxes, lists, bodies
 * and offline local drafts, while MailTempFiles and IMailBlobTransport hold downloaded files.
 */
using Garvora.Mail.Api;
using Garvora.Mail.Logic;
using Garvora.Core.Support;

namespace Garvora.Mail.Store;

/// <summary>
/// Состояние почты и действия над ним: ящики и список писем, чтение, поиск,
/// перевод, отправка, черновики, вложения, уведомления и организация писем.
///
/// Действия по организации идут через один приёмник <see cref="MutateAsync"/>,
/// так что отмена и ошибка ведут себя везде одинаково.</summary>
public sealed class MailStore
{
    /// <summary>
    /// Tag passed with every warning and debug line this class writes to _log.
    /// </summary>
    private const string LogTag = "mail";

    private readonly MailApi _api;
    private readonly MailCache _cache;
    private readonly MailTempFiles _temp;
    private readonly IMailBlobTransport _blobs;
    /// <summary>
    /// Injected clock. It stamps MailboxesAt, decides mailbox staleness and judges how close an
    /// inline-image envelope is to expiry. The default is UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly ICoreLog _log;

    /// <summary>Поколения для устаревания. Список и письмо устаревают независимо:
    /// пришедший ответ обновляет состояние только если его поколение ещё актуально.</summary>
    private long _listGen;
    /// <summary>
    /// Bumped by OpenMessageAsync and SignOut. TranslateAsync and ShowOriginal only read it, so a
    /// translation attaches to whichever open was current when it started.
    /// </summary>
    private long _openGen;

    /// <summary>
    /// Guards both _state and _inline. Set swaps the state while holding it, and raises Changed
    /// only after releasing it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Never edited in place. Every change builds a new record with a with-expression and replaces
    /// this reference, so a snapshot a caller already holds does not change under it.
    /// </summary>
    private MailState _state = new();

    /// <summary>Конверты вставленных картинок за время сеанса, по ящику, папке
    /// и письму. Сбрасывается с сеансом.</summary>
    private readonly Dictionary<string, MailInlineImages> _inline = new(StringComparer.Ordinal);

    /// <summary>
    /// Features, clock and log are optional. Without them the store uses an empty feature set, UTC
    /// now and a log that discards everything.
    /// </summary>
    public MailStore(MailApi api, MailCache cache, MailTempFiles temp,
        IMailBlobTransport blobs, MailFeatures? features = null,
        Func<DateTimeOffset>? now = null, ICoreLog? log = null)
    {
        _api = api;
        _cache = cache;
        _temp = temp;
        _blobs = blobs;
        Features = features ?? new MailFeatures();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _log = log ?? NullCoreLog.Instance;
    }

    public MailFeatures Features { get; }

    public MailState State
    {
        // Each read may return a different snapshot, so methods read it once into s0 and work from
        // that copy.
        get { lock (_gate) return _state; }
    }

    /// <summary>
    /// Receives each new snapshot after the lock is released. Because awaits use
    /// ConfigureAwait(false), it can fire on a thread-pool thread.
    /// </summary>
    public event Action<MailState>? Changed;

    /// <summary>Убрать краткое пояснение после того как его показали — иначе
    /// следующая перерисовка вернула бы прочитанное сообщение.</summary>
    public void ClearNotice()
        => Set(s => s with { Notice = "", NoticeDetails = Array.Empty<string>() });

    // ================================================================= Ящики

    /// <summary>Первый запуск: чистка временных файлов, затем список ящиков —
    /// из кэша сразу, из сети без блокировки.</summary>
    public async Task StartAsync(bool isAccountOwner,
        string? requestedMailboxId = null, CancellationToken ct = default)
    {
        // Old temp files and cache entries are swept before anything is read from the cache.
        _temp.Sweep();
        _cache.Sweep();

        // Пока идёт обращение к сети, экран не пустой: сначала кэш.
        var cached = _cache.ReadMailboxes();
        Set(s =>
        {
            // Pending offline drafts appear right away, even when there is no cached mailbox list.
            var s1 = s with { Started = true, IsAccountOwner = isAccountOwner, LocalDrafts = _cache.LocalDrafts() };
            if (cached == null) return s1;
            // Features are declared from the cached list so that feature checks made before the
            // network replies already see the mailbox's capabilities.
            Features.Declare(cached.List.Features);
            // Passing SavedAt marks the state as coming from the cache, and sets both MailboxesAt
            // and CachedAt to that moment.
            var s2 = WithMailboxes(s1, cached.List, cached.SavedAt, requestedMailboxId);
            return WithCachedList(s2);
        });

        // If this refresh picks a different mailbox, it loads that list itself. The RefreshAsync
        // below then runs under a newer generation, and only its reply is applied.
        await RefreshMailboxesAsync(requestedMailboxId, ct).ConfigureAwait(false);
        if (State.HasMailboxes) await RefreshAsync(ct).ConfigureAwait(false);
    }

    public async Task RefreshMailboxesAsync(string? requestedMailboxId = null, CancellationToken ct = default)
    {
        Set(s => s with { LoadingMailboxes = true });
        try
        {
            var list = await _api.MailboxesAsync(ct).ConfigureAwait(false);
            // The list is written to the cache before the state changes, so the next cold start
            // sees it even if this run ends early.
            _cache.WriteMailboxes(list);
            Features.Declare(list.Features);

            // Assigned inside the Set lambda while the lock is held, so it compares against
            // exactly the state that was replaced.
            var mailboxChanged = false;
            Set(s =>
            {
                // cachedAt is null here, so MailboxesAt becomes now and CachedAt is left alone.
                var s2 = WithMailboxes(s with { LoadingMailboxes = false, Error = "" }, list, null, requestedMailboxId);
                mailboxChanged = s2.MailboxId != s.MailboxId;
                // A mailbox switch has emptied Messages in WithMailboxes, so the cached list of
                // the new mailbox's folder is put back in.
                return mailboxChanged ? WithCachedList(s2) : s2;
            });

            // Only a changed selection reloads here. Otherwise StartAsync or the caller decides
            // whether to load the list.
            if (mailboxChanged && State.Started && State.HasMailboxes)
                await RefreshAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter above lets an OperationCanceledException escape only when ct itself was
            // cancelled. A cancellation from anywhere else, such as a timeout, is handled here
            // like any other error.
            var code = MailErrors.CodeOf(ex);
            _log.Warn(LogTag, "GET /mailboxes: " + code);
            // When offline after something has already loaded, the earlier Error stays and the
            // Offline flag carries the problem. Offline is only ever added here, never cleared,
            // and CachedAt falls back to when the mailboxes were last stamped.
            Set(s => s with
            {
                LoadingMailboxes = false,
                // Сбой сети не затирает письма и ящики из кэша.
                Offline = code == "offline" || s.Offline,
                Error = code == "offline" && s.Loaded ? s.Error : code,
                CachedAt = s.MailboxesAt ?? s.CachedAt,
            });
            // 401: по этому пояснению хост решает, что делать с сеансом.
            if (MailErrors.IsSignOut(code)) Set(s => s with { Notice = code });
        }
    }

    /// <summary>Обновить ящики, если им давно пора.</summary>
    public Task RefreshMailboxesIfStaleAsync(TimeSpan maxAge, CancellationToken ct = default)
    {
        // Null MailboxesAt always refreshes. With maxAge 5 min and a stamp at 10:00, a call at
        // 10:03 returns a completed task, and a call at 10:06 starts RefreshMailboxesAsync.
        var at = State.MailboxesAt;
        return at is { } a && _now() - a < maxAge ? Task.CompletedTask : RefreshMailboxesAsync(null, ct);
    }

    private MailState WithMailboxes(MailState s, MailboxList list, DateTimeOffset? cachedAt,
        string? requested)
    {
        // MailListOps.PickMailbox takes the new list, the current selection and the requested id,
        // and decides which mailbox ends up selected.
        var mailboxId = MailListOps.PickMailbox(list.Mailboxes, s.MailboxId, requested);

        // SharedToMe is kept only when its Total is above zero. A zero or missing total becomes
        // null.
        var s1 = s with
        {
            Loaded = true,
            Mailboxes = list.Mailboxes,
            Unrouted = list.Unrouted,
            SharedToMe = list.SharedToMe is { Total: > 0 } sh ? sh : null,
            MailboxesAt = cachedAt ?? _now(),
            MailboxId = mailboxId,
        };
        // CachedAt changes only when the list came from the cache. A network list leaves it as it
        // was.
        if (cachedAt is { } a) s1 = s1 with { CachedAt = a };
        // When the selection changes, the view, search, filter, open message, rows and cursor are
        // all reset, so rows from the previous mailbox never show under the new one.
        if (mailboxId != s.MailboxId)
            s1 = s1 with
            {
                View = MailView.Inbox,
                SearchText = "",
                Filter = MailFilter.None,
                Open = null,
                Messages = Array.Empty<MailMessageMeta>(),
                NextCursor = null,
            };
        return s1;
    }

    /// <summary>Подставить сохранённый список открытой папки до ответа сети — чтобы
    /// холодный запуск показывал прошлое почтовое окно, а не только карточки и письмо.</summary>
    private MailState WithCachedList(MailState s)
    {
        // With no mailbox selected, or with a drafts view, the state is returned untouched. Drafts
        // never go through the list cache.
        if (s.MailboxId.Length == 0 || s.View.IsDrafts) return s;
        var snap = _cache.ReadList(s.MailboxId, s.View.Key);
        // With no snapshot, the list is emptied instead of keeping rows from the previous folder.
        if (snap == null)
            return s with { Messages = Array.Empty<MailMessageMeta>(), NextCursor = null, ListFromCache = false };
        return s with
        {
            Messages = snap.Messages,
            NextCursor = snap.NextCursor,
            IndexCapped = snap.IndexCapped,
            ListFromCache = true,
            CachedAt = snap.SavedAt,
        };
    }

    public Task SelectMailboxAsync(string mailboxId, CancellationToken ct = default)
    {
        // Choosing the mailbox that is already selected only reloads its list.
        if (State.MailboxId == mailboxId) return RefreshAsync(ct);
        // SearchLocalOnly is reset, so a search in the new mailbox goes to the server again before
        // falling back to local filtering.
        Set(s => WithCachedList(s with
        {
            MailboxId = mailboxId,
            View = MailView.Inbox,
            SearchText = "",
            Filter = MailFilter.None,
            Open = null,
            SearchLocalOnly = false,
        }));
        return RefreshAsync(ct);
    }

    public Task SelectViewAsync(MailView view, CancellationToken ct = default)
    {
        // The new view's cached rows show at once, and search progress is reset so the server
        // search starts over.
        Set(s => WithCachedList(s with
        {
            View = view,
            SearchText = "",
            Filter = MailFilter.None,
            Open = null,
            SearchComplete = true,
            ScannedTo = null,
        }));
        return RefreshAsync(ct);
    }

    // ================================================================= Список

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Every branch below builds its request from this one snapshot, even if the state changes
        // while the request is out.
        var s0 = State;
        if (s0.MailboxId.Length == 0) return;
        // Each refresh takes a new generation. A newer RefreshAsync or a SignOut makes every SetIf
        // below drop this call's results.
        var gen = Interlocked.Increment(ref _listGen);
        Set(s => s with { ListLoading = true, Error = "" });

        try
        {
            // There are four paths: the drafts view, server search, local search over the loaded
            // rows, and the plain folder list.
            if (s0.View.IsDrafts)
            {
                // The Scheduled view asks for "scheduled" and every other drafts view asks for
                // "draft". The list is emptied because drafts live in Drafts, not Messages.
                var d = await _api.DraftsAsync(s0.MailboxId, s0.View.Kind == MailViewKind.Scheduled ? "scheduled" : "draft", ct).ConfigureAwait(false);
                SetIf(gen, s => s with
                {
                    Drafts = d.Drafts, DraftCounts = d.Counts,
                    LocalDrafts = _cache.LocalDrafts(), Messages = Array.Empty<MailMessageMeta>(), NextCursor = null,
                });
            }
            else if (s0.SearchActive && !s0.SearchLocalOnly)
            {
                // Search pages are not cached, so a cold start never brings back search results.
                var page = await _api.SearchAsync(SearchQuery(s0, null), ct).ConfigureAwait(false);
                SetIf(gen, s => s with
                {
                    Messages = page.Messages, NextCursor = page.NextCursor,
                    SearchComplete = page.IsComplete, ScannedTo = page.ScannedTo,
                });
            }
            else if (s0.SearchActive)
                SetIf(gen, s => s with { Messages = LocalSearch(s.Messages, s), NextCursor = null });
            else
            {
                // This is the plain folder list, the only path that writes to the list cache.
                var page = await _api.MessagesAsync(s0.View.ToQuery(s0.MailboxId), ct).ConfigureAwait(false);
                // The page is stored under the mailbox and view key, which WithCachedList later
                // reads back.
                _cache.WriteList(s0.MailboxId, s0.View.Key, page.Messages, page.NextCursor, page.IndexCapped);
                SetIf(gen, s => s with { Messages = page.Messages, NextCursor = page.NextCursor, IndexCapped = page.IndexCapped });
            }

            // Сеть снова доступна — pending-черновики уходят наружу.
            var wasOffline = false;
            // If the generation has gone stale, the lambda never runs and wasOffline stays false.
            SetIf(gen, s =>
            {
                wasOffline = s.Offline;
                // A successful load clears the offline flag, the cache markers and any error.
                return s with { ListLoading = false, ListFromCache = false, Offline = false, CachedAt = null, Error = "" };
            });
            // Local drafts are pushed when the store has just come back online, or whenever any
            // are still pending.
            if (wasOffline || State.LocalDrafts.Count > 0) await SyncLocalDraftsAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            _log.Warn(LogTag, $"list {s0.View.Kind}: {code}");

            // Ящик не поддерживает строку поиска: дальше ищем по тому, что уже загружено.
            if (ex is MailApiException ma && ma.IsUnsupported && s0.SearchActive && !s0.View.IsDrafts)
            {
                Features.MarkMissing("search");
                SetIf(gen, s => s with
                {
                    ListLoading = false, SearchLocalOnly = true,
                    Messages = MailStore.LocalSearch(s.Messages, s), NextCursor = null,
                });
                return;
            }
            // Курсор истёк или вид не распознан — следующей страницы нет.
            if (ex is MailApiException m2 && m2.Code is "invalid_cursor" or "invalid_view")
            {
                SetIf(gen, s => s with { ListLoading = false, NextCursor = null });
                return;
            }
            // Unlike the mailbox refresh, this sets Offline strictly from this error. Any other
            // code clears it.
            SetIf(gen, s => s with
            {
                ListLoading = false,
                Offline = code == "offline",
                Error = code == "offline" ? "" : code,
                CachedAt = code == "offline" ? s.CachedAt ?? s.MailboxesAt : s.CachedAt,
                // 401/403: обратный вызов хоста решает про сеанс и заглушку; остальное не трогаем.
                Notice = MailErrors.IsSignOut(code) || MailErrors.IsForbidden(code) ? code : s.Notice,
            });
            // On 403 the mailbox list is reloaded. Through WithMailboxes this can switch mailbox
            // and load another list.
            if (MailErrors.IsForbidden(code)) await RefreshMailboxesAsync(null, ct).ConfigureAwait(false);
        }
    }

    public async Task LoadMoreAsync(CancellationToken ct = default)
    {
        var s0 = State;
        // Guarded by CanLoadMore, so a call with nothing more to load does nothing.
        if (!s0.CanLoadMore || s0.MailboxId.Length == 0) return;
        // The generation is read, not incremented. A page started before a new RefreshAsync is
        // then dropped, so it cannot be appended to a fresh list.
        var gen = Interlocked.Read(ref _listGen);
        Set(s => s with { LoadingMore = true });
        try
        {
            if (s0.SearchActive)
            {
                // Search paging sends the stored cursor with the same query and updates search
                // progress from the reply.
                var page = await _api.SearchAsync(SearchQuery(s0, s0.NextCursor), ct).ConfigureAwait(false);
                SetIf(gen, s => s with
                {
                    Messages = MailListOps.Append(s.Messages, page.Messages), NextCursor = page.NextCursor,
                    SearchComplete = page.IsComplete, ScannedTo = page.ScannedTo,
                });
                return;
            }
            var p = await _api.MessagesAsync(s0.View.ToQuery(s0.MailboxId, s0.NextCursor), ct).ConfigureAwait(false);
            // New rows are appended through MailListOps.Append. Pages loaded this way are not
            // written to the cache.
            SetIf(gen, s => s with { Messages = MailListOps.Append(s.Messages, p.Messages), NextCursor = p.NextCursor });
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Warn(LogTag, "list more: " + MailErrors.CodeOf(ex));
            // invalid_cursor clears the cursor so paging stops. Any other error keeps the cursor
            // so the user can try again, and an offline error shows action_offline.
            SetIf(gen, s => s with
            {
                NextCursor = ex is MailApiException { Code: "invalid_cursor" } ? null : s.NextCursor,
                Notice = MailErrors.CodeOf(ex) == "offline" ? "action_offline" : MailErrors.CodeOf(ex),
            });
        }
        finally
        {
            // This is a plain Set, not SetIf, so the spinner is cleared even after a stale or
            // failed page.
            Set(s => s with { LoadingMore = false });
        }
    }

    // ================================================================= Поиск

    /// <summary>Поиск по тексту и/или фильтру; пустой запрос возвращает сохранённый
    /// список папки.</summary>
    public Task SearchAsync(string text, MailFilter? filter = null, CancellationToken ct = default)
    {
        // A null text becomes an empty string. A null filter keeps the current filter, while
        // ClearSearchAsync passes None to reset it.
        Set(s =>
        {
            var s1 = s with
            {
                SearchText = text ?? "",
                Filter = filter ?? s.Filter,
                SearchComplete = true,
                ScannedTo = null,
                Open = null,
            };
            // When the result is not an active search, the cached folder list is restored straight
            // away, so cleared search results do not stay on screen while RefreshAsync runs.
            return s1.SearchActive ? s1 : WithCachedList(s1);
        });
        return RefreshAsync(ct);
    }

    /// <summary>
    /// Clears both the text and the filter, then reloads through SearchAsync.
    /// </summary>
    public Task ClearSearchAsync(CancellationToken ct = default) => SearchAsync("", MailFilter.None, ct);

    /// <summary>
    /// Maps the view to the server's scope. Sent becomes "sent", Inbox, Snoozed and Folder become
    /// "incoming", and other kinds send no folder. FolderId is set only for folders and Tag only
    /// for labels. Flagged asks for MailListOps.FlagTags.
    /// </summary>
    private static MailSearchQuery SearchQuery(MailState s, string? cursor)
    {
        var v = s.View;
        return new MailSearchQuery
        {
            MailboxId = s.MailboxId,
            Q = s.SearchText.Trim(),
            Folder = v.Kind switch
            {
                MailViewKind.Sent => "sent",
                MailViewKind.Inbox or MailViewKind.Snoozed or MailViewKind.Folder => "incoming",
                _ => null,
            },
            FolderId = v.Kind == MailViewKind.Folder ? v.Id : null,
            Tag = v.Kind == MailViewKind.Label ? v.Id : null,
            Unread = s.Filter.Unread,
            Attachments = s.Filter.Attachments,
            Tags = s.Filter.Flagged ? MailListOps.FlagTags : null,
            Cursor = cursor,
        };
    }

    /// <summary>Поиск по загруженному — для ящика без серверного поиска.</summary>
    internal static IReadOnlyList<MailMessageMeta> LocalSearch(IReadOnlyList<MailMessageMeta> rows, MailState s)
    {
        // After trimming, an empty query skips the text test, so only the filter flags narrow the
        // list.
        var q = s.SearchText.Trim();
        return rows.Where(r =>
        {
            // A row matches when the query occurs in the subject, the sender, the snippet or any
            // To address.
            if (q.Length > 0 && !(ContainsText(r.Subject, q) || ContainsText(r.From, q) || ContainsText(r.Snippet, q) || r.To.Any(t => ContainsText(t, q)))) return false;
            // Only Unread == true counts as unread. Null is treated as read.
            if (s.Filter.Unread && r.Unread != true) return false;
            if (s.Filter.Attachments && !r.HasAttachments) return false;
            // Null Tags count as an empty set, so a row without tags never passes the Flagged
            // filter.
            if (s.Filter.Flagged && !(r.Tags ?? new List<string>()).Any(t => MailListOps.FlagTags.Contains(t))) return false;
            return true;
        }).ToList();
    }

    /// <summary>
    /// Null becomes empty, and matching ignores case using the current culture's rules.
    /// </summary>
    internal static bool ContainsText(string? v, string q) => (v ?? "").Contains(q, StringComparison.CurrentCultureIgnoreCase);

    // ================================================================= Письмо

    /// <summary>Открыть письмо: из кэша сразу (без спиннера по тем же правилам,
    /// что и холодный старт), с сети потом, с обнулением непрочитанного.</summary>
    public async Task OpenMessageAsync(string messageId, string? folder = null, CancellationToken ct = default)
    {
        // The row comes from the loaded list. The folder is the explicit argument, otherwise the
        // view's folder for that row, otherwise the view's default when the row is not loaded.
        var s0 = State;
        var row = s0.Messages.FirstOrDefault(r => r.MessageId == messageId);
        var f = folder ?? (row == null ? s0.View.DefaultFolder : s0.View.FolderOf(row));
        var mailboxId = s0.MailboxId;
        // Each open takes a new generation, so replies for messages opened earlier are ignored by
        // SetOpen.
        var gen = Interlocked.Increment(ref _openGen);

        var cached = _cache.ReadBody(mailboxId, f, messageId);
        // Open is replaced at once, with the cached body if there is one. Loading stays true even
        // then, because the network copy still replaces it.
        Set(s => s with
        {
            Open = new MailOpenMessage
            {
                MailboxId = mailboxId,
                Folder = f,
                MessageId = messageId,
                Row = row,
                Message = cached?.Message,
                FromCache = cached != null,
                Loading = true,
            },
        });

        // Отметка прочитанным — сразу, без ожидания ответа.
        if (row != null && MailListOps.IsUnread(row) && s0.Abilities.CanOrganize) _ = MarkReadQuietAsync(mailboxId, messageId);

        // The discarded task above marks the message read without waiting. It runs only for a
        // loaded row known to be unread and only when the mailbox allows organising.
        try
        {
            // The body is written to the cache before SetOpen. A reply that has gone stale still
            // updates the cache but not the screen. If the row was not in the list, the reply's
            // Unread flag decides whether to mark it read.
            var msg = await _api.MessageAsync(mailboxId, f, messageId, ct).ConfigureAwait(false);
            _cache.WriteBody(mailboxId, f, msg);
            SetOpen(gen, o => o with { Message = msg, Loading = false, FromCache = false, Error = "" });
            // Письма не было в списке — непрочитанность берём из ответа.
            if (row == null && msg.Meta.Unread == true && s0.Abilities.CanOrganize)
                _ = MarkReadQuietAsync(mailboxId, messageId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            _log.Warn(LogTag, "GET /messages/{id}: " + code);
            // A message that no longer exists is removed from the body cache and the list, and
            // closed if it is still the open one. This uses Set, not SetOpen, so it applies even
            // after another open has started.
            if (code == "message_not_found")
            {
                _cache.DeleteBody(mailboxId, f, messageId);
                Set(s => s with
                {
                    Messages = MailListOps.Remove(s.Messages, messageId),
                    Open = s.Open?.MessageId == messageId ? null : s.Open,
                    Notice = code,
                });
                return;
            }
            // A cached body keeps showing without an error. The error code appears only when there
            // is nothing to display.
            SetOpen(gen, o => o with { Loading = false, Error = o.Message == null ? code : "" });
            Set(s => s with { Offline = code == "offline" || s.Offline });
        }
    }

    /// <summary>
    /// Does not bump _openGen. A late reply then finds Open null, and SetOpen leaves the state as
    /// it is.
    /// </summary>
    public void CloseMessage() => Set(s => s with { Open = null });

    /// <summary>Соседнее письмо — только в загруженной части.</summary>
    public string? Neighbour(int delta)
    {
        // Looks only among loaded rows. With A,B,C loaded and B open, +1 gives C and -1 gives A.
        // -1 from A gives null, and an open message missing from the list gives null.
        var s = State;
        if (s.Open == null) return null;
        var list = s.Messages.ToList();
        var i = list.FindIndex(r => r.MessageId == s.Open!.MessageId);
        var j = i + delta;
        return i >= 0 && j >= 0 && j < s.Messages.Count ? s.Messages[j].MessageId : null;
    }

    /// <summary>Фоновое «прочитано» — промах не откатывает (не важно совсем),
    /// учётчик обнуляется оптимистично.</summary>
    private async Task MarkReadQuietAsync(string mailboxId, string messageId)
    {
        // The counters drop before the request goes out. A failed request is only logged at debug
        // level, and nothing is rolled back.
        ApplyRead(mailboxId, messageId, false);
        try
        {
            // No cancellation token is passed, so the request is not cancelled along with the
            // open.
            await _api.MarkReadAsync(mailboxId, messageId).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.Debug(LogTag, "POST /messages/{id}/read: " + MailErrors.CodeOf(ex));
        }
    }

    private void ApplyRead(string mailboxId, string messageId, bool unread)
    {
        Set(s =>
        {
            // The previous flag comes from the list row, or else from the open message's metadata.
            // Unread true→false gives -1, false→true gives +1, and null or no change gives 0, so
            // the mailbox counter moves only on a known change.
            var was = s.Messages.FirstOrDefault(r => r.MessageId == messageId)?.Unread ?? s.Open?.Meta?.Unread;
            var delta = was == true && !unread ? -1 : was == false && unread ? 1 : 0;
            return s with
            {
                Messages = MailListOps.Update(s.Messages, messageId, r => MailListOps.WithUnread(r, unread)),
                Mailboxes = delta == 0 ? s.Mailboxes : MailListOps.AdjustUnread(s.Mailboxes, mailboxId, delta),
                Open = s.Open?.MessageId == messageId ? WithOpenMeta(s.Open, m => MailListOps.WithUnread(m, unread)) : s.Open,
            };
        });
        // The cached rows of the mailbox get the same flag, so the next cold start agrees with the
        // screen.
        _cache.UpdateRows(mailboxId, r => r.MessageId == messageId ? MailListOps.WithUnread(r, unread) : r);
    }

    /// <summary>
    /// Applies the change to both the list row and the loaded message's metadata. A null part stays
    /// null.
    /// </summary>
    private static MailOpenMessage WithOpenMeta(MailOpenMessage o, Func<MailMessageMeta, MailMessageMeta> change) => o with
    {
        Row = o.Row == null ? null : change(o.Row),
        Message = o.Message == null ? null : o.Message with { Meta = change(o.Message.Meta) },
    };

    // ================================================================= Перевод

    /// <summary>Перевести открытое письмо на язык интерфейса. Перевод держится только
    /// в памяти и прикреплён к открытию: ответ для уже закрытого письма не применяется.</summary>
    public async Task TranslateAsync(string targetLang, CancellationToken ct = default)
    {
        // Needs translation enabled and a loaded body. The generation is read, not incremented, so
        // the translation belongs to the open that was current when it started.
        var s0 = State;
        if (!s0.CanTranslate || s0.Open?.Message == null) return;
        var open = s0.Open;
        var gen = Interlocked.Read(ref _openGen);

        SetOpen(gen, o => o with { Translating = true });
        try
        {
            // Uses the ids of the captured open message, not whatever is open when the reply
            // arrives.
            var t = await _api.TranslateAsync(open.MailboxId, open.Folder, open.MessageId, targetLang, ct).ConfigureAwait(false);
            // The translation lives only on Open. It is not cached, and closing or opening another
            // message discards it.
            SetOpen(gen, o => o with { Translating = false, Translation = t });
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Warn(LogTag, "POST /messages/{id}/translate: " + MailErrors.CodeOf(ex));
            // The spinner is cleared only for the same open. The notice is set regardless of
            // generation.
            SetOpen(gen, o => o with { Translating = false });
            Set(s => s with { Notice = MailErrors.CodeOf(ex) });
        }
    }

    /// <summary>
    /// Removes the translation from the current open. The next TranslateAsync asks the server
    /// again.
    /// </summary>
    public void ShowOriginal() => SetOpen(Interlocked.Read(ref _openGen), o => o with { Translation = null });

    // ================================================================= Организация

    public Task<bool> SetUnreadAsync(string messageId, bool unread, CancellationToken ct = default)
    {
        var mailboxId = State.MailboxId;
        // Marking unread on a mailbox without the "unread" feature returns false and sends
        // nothing.
        if (unread && !Features.IsSupported("unread")) return Task.FromResult(false);
        // MutateAsync restores the state on failure. The rollback here also puts the cached row
        // back to the opposite flag. The feature name is passed only when marking unread, so an
        // unsupported reply marks it missing and shows no notice.
        return MutateAsync(
            optimistic: () => ApplyRead(mailboxId, messageId, unread),
            call: c => unread ? _api.MarkUnreadAsync(mailboxId, messageId, c) : _api.MarkReadAsync(mailboxId, messageId, c),
            rollback: () => _cache.UpdateRows(mailboxId, r => r.MessageId == messageId ? MailListOps.WithUnread(r, !unread) : r),
            feature: unread ? "unread" : null,
            ct: ct);
    }

    /// <summary>Полный набор флажков — набор целиком, что-то уже мог снять другой клиент.</summary>
    public async Task<bool> SetTagsAsync(string messageId, IReadOnlyList<string> tags, CancellationToken ct = default)
    {
        var s0 = State;
        var mailboxId = s0.MailboxId;
        var folder = FolderOf(s0, messageId);
        // Filled in by the call lambda. Null means the call did not complete.
        IReadOnlyList<string>? result = null;

        // Shows the requested set right away.
        var ok = await MutateAsync(
            optimistic: () => Set(s => WithRow(s, messageId, r => MailListOps.WithTags(r, tags))),
            call: async c => result = await _api.SetTagsAsync(mailboxId, folder, messageId, tags, c).ConfigureAwait(false),
            ct: ct).ConfigureAwait(false);

        // On success the set returned by the server replaces the optimistic one, in the state and
        // in the cache. A failed call leaves the cached row as it was.
        if (ok && result != null)
        {
            Set(s => WithRow(s, messageId, r => MailListOps.WithTags(r, result)));
            _cache.UpdateRows(mailboxId, r => r.MessageId == messageId ? MailListOps.WithTags(r, result) : r);
        }
        return ok;
    }

    /// <summary>Переключить флажок — пишем полный набор с ним или без него.</summary>
    public Task<bool> ToggleTagAsync(string messageId, string tag, CancellationToken ct = default)
    {
        // Current tags come from the list row, or else from the open message. The result of
        // MailListOps.Toggle is sent as the full new set.
        var s0 = State;
        var current = s0.Messages.FirstOrDefault(r => r.MessageId == messageId)?.Tags
                      ?? s0.Open?.Meta?.Tags;
        return SetTagsAsync(messageId, MailListOps.Toggle(current, tag), ct);
    }

    /// <summary>Убрать письмо из списка, если после переноса ему в нём не место;
    /// открытое не закрываем.</summary>
    public Task<bool> MoveToFolderAsync(string messageId, string folderId, CancellationToken ct = default)
    {
        // If MailListOps.StaysAfterMove says the row no longer belongs in this view, it is
        // removed; otherwise only its FolderId changes. The open message stays open either way.
        var s0 = State;
        var mailboxId = s0.MailboxId;
        return MutateAsync(
            call: c => _api.MoveToFolderAsync(mailboxId, messageId, folderId, c),
            optimistic: () => Set(s =>
            {
                if (!MailListOps.StaysAfterMove(s.View, folderId))
                    return s with { Messages = MailListOps.Remove(s.Messages, messageId) };
                return WithRow(s, messageId, r => r with { FolderId = folderId });
            }),
            onSuccess: () => _cache.UpdateRows(mailboxId, r => r.MessageId == messageId ? null : r),
            ct: ct);
    }

    /// <summary>Отложить до момента или снять до срока; null — снять.</summary>
    public Task<bool> SnoozeAsync(string messageId, DateTimeOffset? until, CancellationToken ct = default)
    {
        // Snapshot taken before the call, so the unread flag and the leave rule come from the
        // state at the moment of the request.
        var s0 = State;
        var mailboxId = s0.MailboxId;
        var row = s0.Messages.FirstOrDefault(r => r.MessageId == messageId);
        var unread = row?.Unread == true;
        // Вне отложенных письмо уходит из списка; в отложенных — только когда снято.
        var leaves = s0.View.Kind != MailViewKind.Snoozed || until == null;

        // Only a row that leaves because it was snoozed while unread lowers the mailbox's unread
        // count by one. The new time is stored as an "O" round-trip string.
        return MutateAsync(
            optimistic: () => Set(s => leaves
                ? s with { Messages = MailListOps.Remove(s.Messages, messageId), Mailboxes = unread && until != null ? MailListOps.AdjustUnread(s.Mailboxes, mailboxId, -1) : s.Mailboxes }
                : MailStore.WithRow(s, messageId, r => r with { SnoozedUntil = until?.ToString("O") })),
            call: c => _api.SnoozeAsync(mailboxId, messageId, until, c),
            onSuccess: () => _cache.UpdateRows(mailboxId, r => r.MessageId == messageId ? null : r),
            ct: ct);
    }

    /// <summary>В корзину: письмо уходит из списка и снимается с непрочитанных.</summary>
    public Task<bool> TrashAsync(string messageId, CancellationToken ct = default)
    {
        // The counter drops only for a loaded unread row in the "incoming" folder. Other folders
        // do not feed the count.
        var s0 = State;
        var mailboxId = s0.MailboxId;
        var folder = FolderOf(s0, messageId);
        var unread = s0.Messages.FirstOrDefault(r => r.MessageId == messageId)?.Unread == true
                     && folder == "incoming";

        // In the Trash view the row stays. Elsewhere it is removed, and it is closed if open.
        return MutateAsync(
            optimistic: () => Set(s => s with
            {
                // В корзине письмо остаётся в списке.
                Messages = s.View.Kind == MailViewKind.Trash ? s.Messages : MailListOps.Remove(s.Messages, messageId),
                Mailboxes = unread ? MailListOps.AdjustUnread(s.Mailboxes, mailboxId, -1) : s.Mailboxes,
                Open = s.Open?.MessageId == messageId ? null : s.Open,
            }),
            call: c => _api.TrashAsync(mailboxId, folder, messageId, c),
            onSuccess: () => _cache.UpdateRows(mailboxId, r => r.MessageId == messageId ? null : r),
            ct: ct);
    }

    /// <summary>Вернуть из корзины: за сервером снова последнее слово.</summary>
    public Task<bool> RestoreAsync(string messageId, MailMessageMeta? row = null, CancellationToken ct = default)
    {
        // A supplied row decides the folder and the unread flag. Without it, FolderOf is used and
        // the counter is not changed.
        var s0 = State;
        var mailboxId = s0.MailboxId;
        var folder = row != null ? s0.View.FolderOf(row) : FolderOf(s0, messageId);
        var unread = row?.Unread == true && folder == "incoming";

        // The Trash view removes the row. Other views insert the supplied row with TrashedAt
        // cleared, or change nothing when no row was given. There is no onSuccess, so the cache
        // stays as it was.
        return MutateAsync(
            optimistic: () => Set(s => s with
            {
                Messages = s.View.Kind == MailViewKind.Trash ? MailListOps.Remove(s.Messages, messageId)
                    : row != null ? MailListOps.Insert(s.Messages, row with { TrashedAt = null }) : s.Messages,
                Mailboxes = unread ? MailListOps.AdjustUnread(s.Mailboxes, mailboxId, 1) : s.Mailboxes,
            }),
            call: c => _api.RestoreAsync(mailboxId, folder, messageId, c),
            ct: ct);
    }

    /// <summary>Навсегда: в списке письма нет и без подтверждения сервера.</summary>
    public Task<bool> DeleteForeverAsync(string messageId, CancellationToken ct = default)
    {
        var s0 = State;
        var mailboxId = s0.MailboxId;
        var folder = FolderOf(s0, messageId);
        // The row is removed and closed before the server confirms. On success only the cached
        // body is deleted, and the cached list rows are left as they are.
        return MutateAsync(
            optimistic: () => Set(s => s with
            {
                Messages = MailListOps.Remove(s.Messages, messageId),
                Open = s.Open?.MessageId == messageId ? null : s.Open,
            }),
            call: c => _api.DeleteForeverAsync(mailboxId, folder, messageId, c),
            onSuccess: () =>
            {
                // Письма больше нет — тело в кэше только место занимает.
                _cache.DeleteBody(mailboxId, folder, messageId);
            },
            ct: ct);
    }

    /// <summary>Пометить всё прочитанным: задача на сервере, а число в ящике — оптимистично.</summary>
    public Task<bool> ReadAllAsync(CancellationToken ct = default)
    {
        // Rows are marked read and the mailbox's UnreadCount is set to 0, unless the count is
        // null. The cached rows change only after success.
        var mailboxId = State.MailboxId;
        string? job = null;
        return MutateAsync(
            optimistic: () => Set(s => s with
            {
                Messages = s.Messages.Select(r => MailListOps.WithUnread(r, false)).ToList(),
                Mailboxes = s.Mailboxes.Select(b => b.MailboxId == mailboxId && b.UnreadCount != null ? b with { UnreadCount = 0 } : b).ToList(),
            }),
            call: async c => job = (await _api.ReadAllAsync(mailboxId, c).ConfigureAwait(false)).JobId,
            onSuccess: () =>
            {
                _cache.UpdateRows(mailboxId, r => r.Unread == true ? MailListOps.WithUnread(r, false) : r);
                // The "read_all_started" notice appears only when the server returned a job id.
                if (!string.IsNullOrEmpty(job)) Set(s => s with { Notice = "read_all_started" });
            },
            ct: ct);
    }

    /// <summary>Опустошить корзину: одной командой не уходит всё — цикл, пока сервер
    /// сообщает, что осталось ещё.</summary>
    public Task<bool> EmptyTrashAsync(CancellationToken ct = default)
    {
        var mailboxId = State.MailboxId;
        // The Trash view is emptied at once. Any other view is left untouched, because the lambda
        // returns the same state.
        return MutateAsync(
            optimistic: () => Set(s => s.View.Kind != MailViewKind.Trash ? s : s with
            {
                Messages = Array.Empty<MailMessageMeta>(), NextCursor = null, Open = null,
            }),
            call: async c =>
            {
                // Keeps asking while the server reports More, up to 50 calls. It stops early when
                // a JobId comes back. After 50 calls with More still true it stops anyway, and the
                // action counts as a success.
                for (var guard = 0; guard < 50; guard++)
                {
                    var r = await _api.EmptyTrashAsync(mailboxId, c).ConfigureAwait(false);
                    if (!r.More || !string.IsNullOrEmpty(r.JobId)) break;
                }
            },
            onSuccess: () => Set(s => s with { Notice = "trash_emptied" }),
            ct: ct);
    }

    /// <summary>Снять с отложенной отправки — письмо возвращается в черновики.</summary>
    public Task<bool> UnscheduleAsync(string draftId, CancellationToken ct = default)
    {
        var mailboxId = State.MailboxId;
        // Moves one unit from Scheduled to Draft, never letting Scheduled go below 0. The draft
        // leaves the list only in the Scheduled view.
        return MutateAsync(
            optimistic: () => Set(s => s with
            {
                Drafts = s.View.Kind == MailViewKind.Scheduled ? s.Drafts.Where(d => d.Id != draftId).ToList() : s.Drafts,
                DraftCounts = s.DraftCounts with
                {
                    Scheduled = Math.Max(0, s.DraftCounts.Scheduled - 1),
                    Draft = s.DraftCounts.Draft + 1,
                },
            }),
            call: c => _api.UnscheduleAsync(mailboxId, draftId, c),
            onSuccess: () => Set(s => s with { Notice = "unscheduled" }),
            ct: ct);
    }

    public Task<bool> DeleteDraftAsync(string draftId, CancellationToken ct = default)
    {
        var mailboxId = State.MailboxId;
        // The draft is removed from Drafts in any view, but the Draft counter drops, never below
        // 0, only in the Drafts view.
        return MutateAsync(
            optimistic: () => Set(s => s with
            {
                Drafts = s.Drafts.Where(d => d.Id != draftId).ToList(),
                DraftCounts = s.View.Kind == MailViewKind.Drafts
                    ? s.DraftCounts with { Draft = Math.Max(0, s.DraftCounts.Draft - 1) }
                    : s.DraftCounts,
            }),
            call: c => _api.DeleteDraftAsync(mailboxId, draftId, c),
            ct: ct);
    }

    /// <summary>
    /// Local only, with no server call. The list in the state is re-read from the cache afterwards.
    /// </summary>
    public void DeleteLocalDraft(string localId)
    {
        _cache.DeleteLocalDraft(localId);
        Set(s => s with { LocalDrafts = _cache.LocalDrafts() });
    }

    /// <summary>Приёмник действия: сначала оптимистичное изменение, затем вызов сервера.
    /// На ошибку список, ящики, черновики и метаданные открытого письма возвращаются
    /// к снимку до действия; прочее состояние остаётся текущим.</summary>
    private async Task<bool> MutateAsync(
        Action optimistic,
        Func<CancellationToken, Task> call,
        Action? onSuccess = null,
        Action? rollback = null,
        string? feature = null,
        CancellationToken ct = default)
    {
        // The snapshot is taken under the lock before the optimistic change, so it is exactly the
        // state the rollback returns to.
        MailState before;
        lock (_gate) before = _state;
        // Runs outside the try, so an exception here reaches the caller and the server is never
        // called.
        optimistic();
        try
        {
            await call(ct).ConfigureAwait(false);
            // onSuccess runs only after the call completes. It is where cache writes and success
            // notices go.
            onSuccess?.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            _log.Warn(LogTag, "action: " + code);
            // Treated as unsupported only when a feature name was passed and the server said so.
            // The notice is then kept silent.
            var unsupported = feature != null && ex is MailApiException m && m.IsUnsupported;
            if (unsupported) Features.MarkMissing(feature!);
            // The caller's rollback, which may touch the cache, runs before the state is restored.
            rollback?.Invoke();
            // Messages, Mailboxes, Drafts and DraftCounts go back to the snapshot, replacing
            // whatever those fields held at failure time. Other fields, such as the view or
            // loading flags, stay current.
            Set(s => s with
            {
                Messages = before.Messages,
                Mailboxes = before.Mailboxes,
                Open = s.Open != null && before.Open != null && s.Open.MessageId == before.Open.MessageId
                    ? s.Open with
                    {
                        Row = before.Open.Row,
                        Message = s.Open.Message != null && before.Open.Message != null
                            ? s.Open.Message with { Meta = before.Open.Message.Meta } : s.Open.Message,
                    }
                    : s.Open,
                Drafts = before.Drafts,
                DraftCounts = before.DraftCounts,
                Notice = unsupported ? s.Notice : code == "offline" ? "action_offline" : code,
            });
            // A 403 reloads the mailbox list before false is returned.
            if (MailErrors.IsForbidden(code)) await RefreshMailboxesAsync().ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// The folder comes from the loaded row through the view, otherwise from the open message,
    /// otherwise from the view's default.
    /// </summary>
    private static string FolderOf(MailState s, string messageId)
    {
        var row = s.Messages.FirstOrDefault(r => r.MessageId == messageId);
        if (row != null) return s.View.FolderOf(row);
        if (s.Open?.MessageId == messageId) return s.Open.Folder;
        return s.View.DefaultFolder;
    }

    /// <summary>
    /// Applies one change to both the list row and the open message, so the two stay consistent.
    /// </summary>
    private static MailState WithRow(MailState s, string messageId, Func<MailMessageMeta, MailMessageMeta> change) =>
        s with
        {
            Messages = MailListOps.Update(s.Messages, messageId, change),
            Open = s.Open?.MessageId == messageId ? MailStore.WithOpenMeta(s.Open, change) : s.Open,
        };

    // ================================================================= Отправка

    public async Task<MailSendOutcome> SendAsync(MailSendRequest request, string? serverDraftId = null,
        string? localDraftId = null, CancellationToken ct = default)
    {
        try
        {
            // After a successful send, a server draft is deleted as a best effort. Failures are
            // only logged, and the send still counts as done.
            var r = await _api.SendAsync(request, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(serverDraftId))
            {
                try { await _api.DeleteDraftAsync(request.MailboxId, serverDraftId, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { _log.Debug(LogTag, "DELETE /drafts/{id}: " + MailErrors.CodeOf(ex)); }
            }
            // The local draft is removed only after the send succeeded.
            if (!string.IsNullOrEmpty(localDraftId)) _cache.DeleteLocalDraft(localDraftId);

            // Only a Sent view of the same mailbox reloads. Other folders keep their list until
            // their next refresh.
            Set(s => s with { Notice = "sent", LocalDrafts = _cache.LocalDrafts() });
            // На «Отправленных» новое письмо появляется. Прочие папки — дело свежести (TTL).
            if (State.View.Kind == MailViewKind.Sent && State.MailboxId == request.MailboxId)
                await RefreshAsync(ct).ConfigureAwait(false);
            return new MailSendOutcome(MailSendStatus.Sent, "", null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            _log.Warn(LogTag, "POST /send: " + code);
            // Offline turns the request into a local draft through ToDraft. The caller gets
            // SavedLocally with the new local id, and the store is marked offline.
            if (code == "offline")
            {
                var d = _cache.SaveLocalDraft(ToDraft(request), serverDraftId, true, localDraftId);
                Set(s => s with { Notice = "draft_saved_local", LocalDrafts = _cache.LocalDrafts(), Offline = true });
                return new MailSendOutcome(MailSendStatus.SavedLocally, code, d.LocalId);
            }
            // Addresses from the error body, if any, go to NoticeDetails. An empty list replaces
            // any earlier details.
            var recipients = (ex as MailApiException)?.Body?.Recipients;
            Set(s => s with { Notice = code, NoticeDetails = recipients ?? new List<string>() });
            // A 403 reloads the mailbox list. Status Failed carries the code and the recipients.
            if (MailErrors.IsForbidden(code)) await RefreshMailboxesAsync().ConfigureAwait(false);
            return new MailSendOutcome(MailSendStatus.Failed, code, null, recipients);
        }
    }

    // ================================================================= Черновик

    public async Task<(MailServerDraft? draft, MailLocalDraft? local, string notice)> SaveDraftAsync(
        string? serverDraftId, MailDraftInput input, string? localDraftId = null, CancellationToken ct = default)
    {
        try
        {
            // On success the local copy, if one was named, is deleted. Only the server draft is
            // returned.
            var d = await _api.SaveDraftAsync(serverDraftId, input, ct).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(localDraftId)) _cache.DeleteLocalDraft(localDraftId);
            Set(s => s with { Notice = "draft_saved", LocalDrafts = _cache.LocalDrafts() });
            return (d, null, "");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            // Errors other than offline are only shown, and nothing is stored locally. The tuple
            // then holds null, null and the code.
            if (code != "offline")
            {
                Set(s => s with { Notice = code });
                return (null, null, code);
            }
            // Offline saves a local copy. When a localDraftId is given it is passed along, and the
            // tuple returns that local draft.
            var d = _cache.SaveLocalDraft(input, serverDraftId, false, localDraftId);
            Set(s => s with { Notice = "draft_saved_local", LocalDrafts = _cache.LocalDrafts(), Offline = true });
            return (null, d, code);
        }
    }

    /// <summary>
    /// Drafts that the server accepted are deleted locally and counted. Any other error skips to
    /// the next draft. An offline error stops the loop, and the remaining drafts wait. With three
    /// drafts where the first succeeds, the second fails with a server error and the third
    /// succeeds, the result is 2 and the second one stays.
    /// </summary>
    public async Task<int> SyncLocalDraftsAsync(CancellationToken ct = default)
    {
        int moved = 0;
        foreach (var d in _cache.LocalDrafts())
        {
            try
            {
                await _api.SaveDraftAsync(d.ServerDraftId, d.Input, ct).ConfigureAwait(false);
                _cache.DeleteLocalDraft(d.LocalId);
                moved++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                _log.Debug(LogTag, "PUT /drafts (локальный): " + MailErrors.CodeOf(ex));
                if (MailErrors.CodeOf(ex) == "offline") break;
            }
        }
        // The notice and the re-read list appear only when at least one draft moved.
        if (moved > 0) Set(s => s with { Notice = "local_drafts_synced", LocalDrafts = _cache.LocalDrafts() });
        return moved;
    }

    /// <summary>
    /// Copies the send fields into a draft input. Null attachments become an empty list.
    /// </summary>
    internal static MailDraftInput ToDraft(MailSendRequest r) => new()
    {
        MailboxId = r.MailboxId, To = r.To, Cc = r.Cc, Subject = r.Subject,
        Text = r.Text, Html = r.Html, InReplyTo = r.InReplyTo, FromLocal = r.FromLocal,
        SendAsMailboxId = r.SendAsMailboxId, Attachments = r.Attachments ?? new List<MailUploadedFile>(),
    };

    // ================================================================= Файлы

    public async Task<MailUploadedFile> UploadAsync(string mailboxId, string name, string? mime,
        Stream content, long size, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // Повтор проверки здесь же: источник мог отдать размер или поток, которые
        // список не измерил, а серверу ошибка пришла бы долгой загрузкой в конце.
        var error = MailAttachmentRules.Validate(System.Array.Empty<MailPickedFile>(),
            new[] { new MailPickedFile(name, size) });
        // Validation runs against this single file, with nothing else counted, and fails with a
        // 400 before any network call.
        if (error != null) throw new MailApiException(error, 400);

        // A missing mime is derived from the file name by MailAttachmentRules.MimeOf.
        var type = string.IsNullOrEmpty(mime) ? MailAttachmentRules.MimeOf(name) : mime!;
        // The ticket gives the upload URL and mime. The bytes go through _blobs, and the ticket is
        // turned into the file record that a send or draft can reference.
        var ticket = await _api.UploadTicketAsync(mailboxId, name, type, size, ct).ConfigureAwait(false);
        await _blobs.PutAsync(ticket.Url, content, ticket.Mime, size, progress, ct).ConfigureAwait(false);
        return ticket.ToFile();
    }

    // ================================================ Вложения и картинки

    public async Task<string> DownloadAttachmentAsync(string mailboxId, string folder, string messageId,
        MailAttachment attachment, IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // A file already present under this mailbox, folder, message and attachment path is
        // returned without any network call.
        var path = _temp.PathFor(mailboxId, folder, messageId, attachment.Index, attachment.Name);
        var existing = _temp.Existing(path);
        if (existing != null) return existing;

        var link = await _api.AttachmentLinkAsync(mailboxId, folder, messageId, attachment.Index, false, ct).ConfigureAwait(false);
        // The link's URL is downloaded into the path through a .part file.
        await DownloadToAsync(link.Url, path, progress, ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>Одна картинка из конверта письма. null — конверта нет (старый сервер или
    /// нет картинок): вставленное изображение есть только в кадре, и без конверта его
    /// не показать.</summary>
    public async Task<string?> InlineImageAsync(string mailboxId, string folder, string messageId,
        int index, CancellationToken ct = default)
    {
        // Returns null at once when the mailbox has no "inline" feature. A file already fetched is
        // reused.
        if (!Features.IsSupported("inline")) return null;
        var path = _temp.PathFor(mailboxId, folder, messageId, index, $"inline-{index}");
        var existing = _temp.Existing(path);
        if (existing != null) return existing;

        // Адреса в конверте живут недолго: конверт держим в памяти и берём заново,
        // когда его срок почти истёк.
        var key = $"{mailboxId}\u001F{folder}\u001F{messageId}";
        MailInlineImages? conv;
        lock (_gate) _inline.TryGetValue(key, out conv);
        // Refetched when absent or when it expires within 30 seconds. With expiry at 12:00:20 and
        // now at 12:00:00, 12:00:30 is past it, so it is refetched. An ExpiresAt that does not
        // parse keeps the stored envelope.
        if (conv == null || MailDateFormat.Parse(conv.ExpiresAt) is { } at && at <= _now().AddSeconds(30))
        {
            try { conv = await _api.InlineImagesAsync(mailboxId, folder, messageId, ct).ConfigureAwait(false); }
            catch (MailApiException x) when (x.IsUnsupported) { Features.MarkMissing("inline"); return null; }
            lock (_gate) _inline[key] = conv;
        }
        // A missing entry, or one with an empty URL, gives null and no download.
        var img = conv.Items.FirstOrDefault(i => i.Index == index);
        if (img == null || img.Url.Length == 0) return null;
        await DownloadToAsync(img.Url, path, null, ct).ConfigureAwait(false);
        return path;
    }

    public async Task<MailInlineImages?> InlineImagesAsync(string mailboxId, string folder, string messageId,
        CancellationToken ct = default)
    {
        // Same feature check. A successful reply also replaces the stored envelope, so
        // InlineImageAsync reuses it.
        if (!Features.IsSupported("inline")) return null;
        try
        {
            var c = await _api.InlineImagesAsync(mailboxId, folder, messageId, ct).ConfigureAwait(false);
            lock (_gate) _inline[$"{mailboxId}\u001F{folder}\u001F{messageId}"] = c;
            return c;
        }
        catch (MailApiException x) when (x.IsUnsupported) { Features.MarkMissing("inline"); return null; }
    }

    public async Task<string> DownloadArchiveAsync(string mailboxId, string folder, string messageId,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        var a = await _api.AttachmentArchiveAsync(mailboxId, folder, messageId, ct).ConfigureAwait(false);
        // Index -1 keeps the archive apart from individual attachments. An empty name falls back
        // to "attachments.zip".
        var path = _temp.PathFor(mailboxId, folder, messageId, -1, string.IsNullOrEmpty(a.Name) ? "attachments.zip" : a.Name);
        await DownloadToAsync(a.Url, path, progress, ct).ConfigureAwait(false);
        return path;
    }

    /// <summary>Переслать = заново залить каждое вложение: адрес на скачивание истекает,
    /// а вложение пересылки должно жить дольше него.</summary>
    public async Task<IReadOnlyList<MailUploadedFile>> ReuploadForForwardAsync(string mailboxId, string folder,
        string messageId, IReadOnlyList<MailAttachment> attachments, CancellationToken ct = default)
    {
        // Проверка до скачивания: если итог заведомо не пролезет, не надо ждать.
        if (!MailAttachmentRules.FitsForward(attachments))
            throw new MailApiException("attachments_total_too_large", 413);

        // Files are added in the order of attachments. Any failure propagates, and the files
        // uploaded so far are not returned.
        var result = new List<MailUploadedFile>();
        foreach (var a in attachments)
        {
            // Reuses an attachment already downloaded to the temp folder.
            var path = await DownloadAttachmentAsync(mailboxId, folder, messageId, a, null, ct).ConfigureAwait(false);
            // The stream is disposed at the end of each iteration, after the upload that reads it.
            await using var fs = File.OpenRead(path);
            // Each file passes UploadAsync's own size validation again.
            result.Add(await UploadAsync(mailboxId, a.Name, a.Mime, fs, fs.Length, null, ct).ConfigureAwait(false));
        }
        return result;
    }

    /// <summary>Скачать в файл рядом и переименовать — обрыв не оставит урезанный
    /// файл под тем же именем, который потом был бы принят за целый.</summary>
    private async Task DownloadToAsync(string url, string path, IProgress<long>? progress, CancellationToken ct)
    {
        // The target folder is created first, so the .part file can be opened.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var part = path + ".part";
        try
        {
            // FileMode.Create truncates any .part left over from an earlier attempt. The using
            // block closes the file before the move.
            await using (var fs = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                await _blobs.GetAsync(url, fs, progress, ct).ConfigureAwait(false);
            }
            // The finished file replaces any older file under the final name.
            File.Move(part, path, overwrite: true);
        }
        catch
        {
            // Removes the partial file, ignoring an IOException from that delete, and rethrows the
            // original error.
            try { File.Delete(part); } catch (IOException) { }
            throw;
        }
    }

    // ================================================================= Уведомления

    /// <summary>Загрузить настройки уведомлений.</summary>
    public async Task LoadNotifyAsync(CancellationToken ct = default)
    {
        try
        {
            // On failure Notify keeps its previous value. The error is only logged.
            var n = await _api.NotifySettingsAsync(ct).ConfigureAwait(false);
            Set(s => s with { Notify = n });
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Debug(LogTag, "GET /notify: " + MailErrors.CodeOf(ex));
        }
    }

    /// <summary>Переключить режим по ящику: оптимистично, откат на провале.
    /// true — переключено; false — откатилось.</summary>
    public async Task<bool> SetNotifyModeAsync(string mailboxId, string mode, CancellationToken ct = default)
    {
        // Without loaded settings nothing is sent and false is returned. before keeps the old
        // value for rollback.
        var before = State.Notify;
        if (before == null) return false;
        // A new dictionary is built, so the mailbox map in before stays untouched for the
        // rollback.
        Set(s => s with
        {
            Notify = before with
            { Prefs = before.Prefs with { Mailboxes = new Dictionary<string, string>(before.Prefs.Mailboxes) { [mailboxId] = mode } } },
        });
        try
        {
            // The server's reply replaces the optimistic settings.
            var n = await _api.SetNotifyModeAsync(mailboxId, mode, ct).ConfigureAwait(false);
            Set(s => s with { Notify = n });
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            // Failure puts back the exact earlier settings. Offline shows action_offline.
            Set(s => s with { Notify = before, Notice = code == "offline" ? "action_offline" : code });
            return false;
        }
    }

    /// <summary>Переключить формат уведомления (none/mailbox/full): оптимистично,
    /// откат на провале. Тот же приём, что и у SetNotifyModeAsync.</summary>
    public async Task<bool> SetNotifyPreviewAsync(string preview, CancellationToken ct = default)
    {
        // Same pattern: nothing is done when settings are not loaded, the change is optimistic,
        // and failure rolls back.
        var before = State.Notify;
        if (before == null) return false;
        Set(s => s with
        {
            Notify = before with { Prefs = before.Prefs with { Preview = preview } },
        });
        try
        {
            var n = await _api.SetNotifyPreviewAsync(preview, ct).ConfigureAwait(false);
            Set(s => s with { Notify = n });
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var code = MailErrors.CodeOf(ex);
            Set(s => s with { Notify = before, Notice = code == "offline" ? "action_offline" : code });
            return false;
        }
    }

    /// <summary>Есть ли неотправленные локальные черновики.</summary>
    public bool HasLocalDrafts => _cache.HasLocalDrafts;

    // ================================================================= Сессия

    /// <summary>Сбросить кэш, временные файлы и конверты картинок.</summary>
    public void ClearCache()
    {
        // Cache, temp files and image envelopes are dropped, and the local drafts in the state are
        // emptied. Generations and the rest of the state stay as they are.
        _cache.Clear();
        _temp.Clear();
        lock (_gate) _inline.Clear();
        Set(s => s with { LocalDrafts = Array.Empty<MailLocalDraft>() });
    }

    /// <summary>Выйти в пустое состояние, сменив все поколения — опоздавший ответ
    /// старого сеанса не перезапишет состояние нового.</summary>
    public void SignOut()
    {
        // Both generations are bumped first, so replies still in flight are dropped by SetIf and
        // SetOpen.
        Interlocked.Increment(ref _listGen);
        Interlocked.Increment(ref _openGen);
        _cache.Clear();
        _temp.Clear();
        Features.Reset();
        lock (_gate)
        {
            _inline.Clear();
            // The empty state is stored under the same lock that guards _inline.
            _state = new MailState();
        }
        // Raised outside the lock with an empty state, bypassing Set.
        Changed?.Invoke(new MailState());
    }

    /// <summary>
    /// The change runs while holding _gate. Values that lambdas capture, such as mailboxChanged or
    /// wasOffline, therefore describe exactly the state they replaced.
    /// </summary>
    private void Set(Func<MailState, MailState> change)
    {
        MailState copy;
        lock (_gate)
        {
            copy = change(_state);
            // A lambda returning its input unchanged stores nothing and raises no Changed. SetOpen
            // with nothing open and EmptyTrash outside Trash rely on this.
            if (ReferenceEquals(copy, _state)) return;
            _state = copy;
        }
        Changed?.Invoke(copy);
    }

    private void SetIf(long gen, Func<MailState, MailState> change)
    {
        // With gen 5 captured and another RefreshAsync having moved _listGen to 6, the change is
        // skipped.
        if (Interlocked.Read(ref _listGen) != gen) return;
        Set(change);
    }

    private void SetOpen(long gen, Func<MailOpenMessage, MailOpenMessage> change)
    {
        if (Interlocked.Read(ref _openGen) != gen) return;
        // Also skipped when nothing is open, so a reply never creates an Open.
        Set(s => s.Open == null ? s : s with { Open = change(s.Open) });
    }
}

/// <summary>Результат отправки: отправлено; сеть упала — письмо локальным черновиком;
/// иначе ошибка с причиной и, для recipient_not_allowed, адресатами.</summary>
public sealed class MailSendOutcome
{
    /// <summary>
    /// Error is empty on success. LocalDraftId is set only for SavedLocally. Recipients are set
    /// only on a failure whose error body listed them.
    /// </summary>
    public MailSendOutcome(MailSendStatus status, string error, string? localDraftId,
        IReadOnlyList<string>? recipients = null)
    {
        Status = status;
        Error = error;
        LocalDraftId = localDraftId;
        Recipients = recipients;
    }

    public MailSendStatus Status { get; }

    public string Error { get; }

    public string? LocalDraftId { get; }

    public IReadOnlyList<string>? Recipients { get; }
}

