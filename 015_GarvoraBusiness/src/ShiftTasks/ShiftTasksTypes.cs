namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Переводы задачи или тега из ответа API.
/// </summary>
/// <param name="Src">Исходный текст.</param>
/// <param name="SL">Переводы текста по языкам.</param>
/// <param name="F">Переводы по полям.</param>
/// <param name="Pending">Переводы, которых ещё нет.</param>
public sealed record ShiftTr(
    string Src,
    IReadOnlyDictionary<string, string> SL,
    IReadOnlyDictionary<string, string> F,
    IReadOnlyList<string> Pending)
{
    /// <summary>
    /// Keys into F: title and note for a task, name for a tag. Text treats a whitespace-only value
    /// as missing, so callers get null rather than a blank string.
    /// </summary>
    public const string Title = "title";
    public const string Note = "note";
    public const string Name = "name";

    /// <summary>Перевод остановлен: нужно согласие на условия.</summary>
    public const string PausedConsent = "consent_required";

    /// <summary>
    /// Перевод поля или <c>null</c>, когда его нет или он пустой.
    /// </summary>
    public string Text(string field) =>
        F.TryGetValue(field, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;
}

/// <summary>
/// Состояние переводов доски.
/// </summary>
/// <param name="Lang">Язык переводов; пуст, когда переводов нет.</param>
/// <param name="Paused">Почему перевод остановлен: <see cref="ShiftTr.PausedConsent"/> — нужно согласие на условия.</param>
public sealed record ShiftTrInfo(string Lang = "", string Paused = "");

/// <summary>Пользователь экрана задач смены.</summary>
/// <param name="Sub">Идентификатор пользователя.</param>
/// <param name="Name">Имя пользователя.</param>
public sealed record ShiftUser(string Sub = "", string Name = "");
