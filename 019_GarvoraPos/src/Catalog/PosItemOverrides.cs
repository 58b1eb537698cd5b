namespace Garvora.Pos.Catalog;

/// <summary>Форма цены и названия в диалоге «Изменить позицию»: имя, перевод ли это, область заведения,
/// цена, базовая цена, есть ли своя цена и цена-переопределение.</summary>
public sealed record ItemEditForm(string Name, bool NameIsTranslation, bool LocationScope,
    double Price, double BasePrice, bool HasOwnPrice, double? OverridePrice = null);

/// <summary>То, что вводит оператор: имя и цена строками и «вернуть как в каталоге».</summary>
public sealed record ItemEditDraft(string Name, string Price, bool ResetToBase = false);
