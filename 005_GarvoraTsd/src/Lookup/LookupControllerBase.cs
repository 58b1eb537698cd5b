using System.Runtime.CompilerServices;
using Garvora.Scan;
using Garvora.Scan.Classify;

namespace Garvora.Tsd.Lookup;

/// <summary>
/// Общее ядро контроллеров TSD: состояние коллектора с хранилищем, уведомление,
/// дополнительная панель и три исхода дополнительной панели, которые одинаковы
/// и у кассира, и у просмотра цен.
/// </summary>
public abstract class LookupControllerBase
{
    protected LookupControllerBase(LookupEnv env)
    {
        Env = env;
        // State is loaded from the store at construction, so a list saved before an interruption
        // reappears for the same scope.
        State = env.Store.Load(env.Scope);
    }

    public LookupEnv Env { get; }

    public CollectState State { get; private set; }

    public LookupNotice? Notice { get; protected set; }

    public LookupSub? Sub { get; private set; }

    public event Action? Changed;

    protected void Raise() => Changed?.Invoke();

    /// <summary>
    /// Состояние - только через это: каждая запись сразу на хранилище, потому
    /// что устройство могут отнять посреди набора.
    /// </summary>
    public void Update(Func<CollectState, CollectState> f)
    {
        // Order matters: the new state is saved before listeners are told, so a screen redraw
        // never shows state that is not yet stored.
        State = f(State);
        Env.Store.Save(Env.Scope, State);
        Raise();
    }

    public void OpenCreate(string code, GlobalHint? hint)
    {
        Sub = new LookupSub.Create(code, hint);
        Raise();
    }

    public void OpenAttach(string code)
    {
        Sub = new LookupSub.Attach(code);
        Raise();
    }

    public void CloseSub()
    {
        Sub = null;
        Raise();
    }

    /// <summary>
    /// Удачное создание: код разрешён в этой области. <c>unsupported_cloud</c>
    /// означает, что создание только записано на потом.
    /// </summary>
    public virtual Task OnCreatedAsync(string code, CatalogOutcome.Done done)
    {
        // Both success handlers write State and save it directly instead of going through Update,
        // so Changed is raised only once, after Sub and Notice are also set.
        State = State.Resolved(code, done.ProductId, done.Name);
        Env.Store.Save(Env.Scope, State);
        Sub = null;
        // Only the exact marker "unsupported_cloud" yields the recorded-later notice; any other
        // MenuItem, including null, counts as created.
        Notice = new LookupNotice(done.MenuItem == "unsupported_cloud" ? LookupNoticeKind.CreatedNoMenu : LookupNoticeKind.Created);
        Raise();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Удачное присоединение: код разрешён, уведомление несёт имя товара.
    /// </summary>
    public virtual Task OnAttachedAsync(string code, CatalogOutcome.Done done)
    {
        State = State.Resolved(code, done.ProductId, done.Name);
        Env.Store.Save(Env.Scope, State);
        Sub = null;
        Notice = new LookupNotice(LookupNoticeKind.Attached, done.Name);
        Raise();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Убрать код из очереди неизвестных.
    /// </summary>
    public void DiscardPending(string code)
        => Update(s => s.Dequeue(code));
}
