namespace Garvora.Tsd.Lookup;

/// <summary>Событие «над чеком» экрана лукапа: привязка произошла, фото не дошло до карточки и т.п.</summary>
public sealed record LookupNotice(LookupNoticeKind Kind, string? Arg = null, bool Error = false);

/// <summary>Под-экран лукапа для отсканированного кода.</summary>
public abstract record LookupSub(string Code)
{
    /// <summary>Создание новой карточки под код; <paramref name="Hint"/> — подсказка из каталога, если есть.</summary>
    public sealed record Create(string Code, GlobalHint? Hint) : LookupSub(Code);
    /// <summary>Привязка кода к существующему товару.</summary>
    public sealed record Attach(string Code) : LookupSub(Code);
}
