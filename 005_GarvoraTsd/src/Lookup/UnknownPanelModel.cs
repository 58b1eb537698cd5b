namespace Garvora.Tsd.Lookup;

/// <summary>Панель про номер, которого нет в снимке: пользователю нужен тот же выбор, что и сканом,
/// а не «введите снова».</summary>
public sealed class UnknownPanelModel
{
    private LookupEnv env;

    /// <summary>Панель для неизвестного результата в среде <paramref name="env"/>.</summary>
    public UnknownPanelModel(CheckResult.Unknown result, LookupEnv env)
    {
        this.env = env;
        Result = result;
        Hint = result.Hint;
        // If the result needs no global search, the panel starts as already searched and never
        // asks the catalog.
        Searched = !result.SearchGlobal;
    }

    /// <summary>Неизвестный результат, о котором панель.</summary>
    public CheckResult.Unknown Result { get; }

    /// <summary>Подсказка из каталога, если нашлась.</summary>
    public GlobalHint? Hint { get; private set; }

    /// <summary>Идёт запрос <see cref="SearchGlobalAsync"/>.</summary>
    public bool Searching { get; private set; }

    /// <summary>Поиск в каталоге уже сделан или не нужен.</summary>
    public bool Searched { get; private set; }

    /// <summary>Изменились <see cref="Searching"/>, <see cref="Searched"/> или <see cref="Hint"/>.</summary>
    public event Action Changed;

    /// <summary>Ищет код в каталоге один раз и только при сети; найденное имя становится
    /// <see cref="Hint"/>, иначе подсказка остаётся прежней.</summary>
    public async Task SearchGlobalAsync()
    {
        // The Searching check keeps a repeat tap from sending a second request while the first is
        // still pending.
        if (!env.Online() || Searched || Searching) return;
        Searching = true;
        Changed?.Invoke();
        // Any non-Ok result, or an Ok with no value, keeps the earlier hint. The search is still
        // marked as done, so it won't be retried.
        if (await env.Backend.GlobalAsync(Result.Code) is TsdApiResult<GlobalHint>.Ok { Value: { } h })
            Hint = h;
        Searching = false;
        Searched = true;
        Changed?.Invoke();
    }

    /// <summary>Создать карточку можно: сеть есть и создание не заблокировано.</summary>
    public bool CanCreate => env.Online() && env.CreateBlock() is null;
}
