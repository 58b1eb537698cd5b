namespace Garvora.Tsd.Lookup;

/// <summary>Почему карточка не создалась или фото не дошло — для надписи в чеке.</summary>
/// <param name="Kind">Причина.</param>
/// <param name="Arg"><see cref="CatalogErrorKind.BarcodeTaken"/> — имя занявшей карточки;
/// <see cref="CatalogErrorKind.PhotoFailed"/> — код сбоя фото
/// (<c>upload</c>/<c>unauthorized</c>/код сервера); <see cref="CatalogErrorKind.SaveFailed"/> — код сбоя
/// сохранения; иначе <c>null</c>.</param>
public sealed record CatalogError(CatalogErrorKind Kind, string? Arg = null)
{
    /// <summary>Причина отказа или <c>null</c>, когда исход этого не назначает.</summary>
    public static CatalogError? Of(CatalogOutcome o) => o switch
    {
        CatalogOutcome.Taken t => new(CatalogErrorKind.BarcodeTaken, t.Name),
        CatalogOutcome.Denied d => new(d.Code == "operation_disabled" ?
            CatalogErrorKind.Disabled : CatalogErrorKind.NoRight),
        CatalogOutcome.Offline => new(CatalogErrorKind.NeedsNetwork),
        CatalogOutcome.Failed f => new(CatalogErrorKind.SaveFailed, f.Reason),
        _ => null,
    };
}
