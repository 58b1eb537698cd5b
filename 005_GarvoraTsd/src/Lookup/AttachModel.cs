namespace Garvora.Tsd.Lookup;

/// <summary>
/// Состояние панели «прикрепить к товару»: поиск продукта по имени и
/// присоединение кода к выбранному продукту.
/// </summary>
public sealed class AttachModel
{
    private LookupEnv _env;

    private string _query;

    public AttachModel(LookupEnv env, string code)
    {
        _env = env;
        _query = "";
        Code = code;
    }

    public string Code { get; }

    /// <summary>Строка поиска — не длиннее сотни символов, как во всех полях ответа.</summary>
    public string Query
    {
        get => _query;
        // Anything longer is cut to its first 100 characters, so a pasted 150-character string
        // keeps only the first 100.
        set => _query = value.Length <= 100 ? value : value[..100];
    }

    /// <summary>
    /// Результаты поиска по имени, не больше тридцати. Короче двух символов
    /// строка ничего не ищет.
    /// </summary>
    public IReadOnlyList<TsdProduct> Found => Query.Trim().Length < 2 ? [] : _env.Snapshot.SearchByName(_env.Scope, Query, 30);

    /// <summary>Ни одного продукта под строку — отдельный текст, не пустой список.</summary>
    public bool NoResults => Query.Trim().Length >= 2 && Found.Count == 0;

    /// <summary>Идёт запись продукта, который уже выбран.</summary>
    public string? Busy { get; private set; }

    public CatalogError? Error { get; private set; }

    /// <summary>
    /// Присоединить код к выбранному продукту. Результат — удачный запрос,
    /// <c>null</c> при отказе: причина остаётся в <see cref="Error"/>.
    /// </summary>
    public async Task<CatalogOutcome.Done?> PickAsync(TsdProduct p)
    {
        // A second tap while a write is running returns null without calling the flow, so one code
        // is never attached twice at once.
        if (Busy != null) return null;
        // Holding the product id lets the view mark which row is being written; finally clears it
        // on success, refusal and exception alike.
        Busy = p.Id;
        Error = null;
        try
        {
            var r = await _env.Flow.AttachAsync(p.Id, Code);
            if (r is CatalogOutcome.Done d)
            {
                _env.Feedback(TsdScanEventClass.Ok);
                // An empty or blank name in the reply is replaced by the name of the picked
                // product, so the caller always has something to show.
                return string.IsNullOrWhiteSpace(d.Name) ? d with { Name = p.Name } : d;
            }
            // Any outcome other than Done becomes the error; the previous error was cleared before
            // the call.
            Error = CatalogError.Of(r);
            return null;
        }
        finally { Busy = null; }
    }
}
