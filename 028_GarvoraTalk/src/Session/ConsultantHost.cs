using Garvora.Core.Support;
using Garvora.Talk.Api;

namespace Garvora.Talk.Session;

/// <summary>
/// Единый узел, который строят оба слоя над компонентом. UI знает только его: спрашивает —
/// <see cref="Start"/>; показывает — подписывается на <see cref="ScopeChanged"/> и берёт
/// <see cref="Collections"/>. Мост и трей строят его через фабрику, окна получают готовым —
/// выбор БЗ в одном месте, а не по копии в каждом редакторе.
/// </summary>
public sealed class ConsultantHost
{
    /// <summary>
    /// Until the server list arrives only "main" is offered; its empty title is filled by the UI or
    /// by the loaded list.
    /// </summary>
    public IReadOnlyList<KbCollectionRef> Collections { get; private set; } =
        new[] { new KbCollectionRef("main", "") };

    public ConsultantHost(
        ConsultantSession session,
        Func<CancellationToken, Task<IReadOnlyList<KbCollectionRef>>> loadCollections,
        ConsultantPrefs prefs, ICoreLog? log = null)
    {
        _session = session;
        _loadCollections = loadCollections;
        _prefs = prefs;
        _log = log ?? NullCoreLog.Instance;
        // The saved choice is pushed into the session at once, so the first question already goes
        // to that collection.
        Selected = prefs.Collection;
        session.CollectionId = Selected;
    }

    /// <summary>Сессия — где-то нужно задать язык, когда станет известен язык интерфейса.</summary>
    public ConsultantSession Session => _session;

    public string Selected { get; private set; }

    /// <summary>Сменился язык интерфейса — слой впишет его чипом на каждом ходу.</summary>
    public void SetLocale(string locale) => _session.Lang = ConsultantText.LangKey(locale);

    public async Task LoadCollectionsAsync(bool signedIn, CancellationToken ct = default)
    {
        // Signed out, the list stays as it is; nothing is fetched and the event is not raised.
        if (!signedIn) return;
        IReadOnlyList<KbCollectionRef> loaded;
        try
        {
            loaded = await _loadCollections(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.Info("talk", "сборки БЗ не загрузились: " + ex.Message);
            return;
        }
        // A failed or empty load keeps the previous list and selection rather than leaving the
        // picker blank.
        if (loaded.Count == 0) return;

        // "main" is always offered: if the server list lacks it, it is put first, e.g. [a, b]
        // becomes [main, a, b].
        Collections = loaded.Any(c => c.Id == "main")
            ? loaded
            : new[] { new KbCollectionRef("main", "") }.Concat(loaded).ToArray();
        // A saved collection the server no longer has falls back to "main"; Select raises the
        // event itself, so it fires once either way.
        if (loaded.All(c => c.Id != Selected)) Select("main");
        else ScopeChanged?.Invoke();
    }

    /// <summary>
    /// Select also resets the session's ChatId through CollectionId when the id differs, and
    /// persists the choice.
    /// </summary>
    public void Select(string id)
    {
        Selected = id;
        _session.CollectionId = id;
        _prefs.Collection = id;
        ScopeChanged?.Invoke();
    }

    /// <summary>Пользователь спрашивает — клавишей, галочкой или жестом мыши.</summary>
    public void Start(Trigger trigger) => _session.Activate(trigger);

    public event Action? ScopeChanged;
    readonly ConsultantSession _session;
    readonly Func<CancellationToken, Task<IReadOnlyList<KbCollectionRef>>> _loadCollections;
    readonly ConsultantPrefs _prefs;
    readonly ICoreLog _log;
}
