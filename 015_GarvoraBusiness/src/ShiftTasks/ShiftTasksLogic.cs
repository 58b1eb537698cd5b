using System.Globalization;

namespace Garvora.Business.ShiftTasks;

/// <summary>
/// Вычисления экрана задач смены — чистые функции, без сервера и стораджа: фильтры,
/// колонки канбана, сроки, цвета тегов, переходы статусов и показ переводов.
/// </summary>
public static class ShiftTasksLogic
{
    /// <summary>Порядок колонок канбана.</summary>
    public static readonly IReadOnlyList<string> Statuses = new[] { "open", "doing", "done" };

    /// <summary>Палитра цветов для тегов.</summary>
    public static readonly IReadOnlyList<string> TagPalette =
    [
        "#e11d48", "#f97316", "#f59e0b", "#eab308", "#22c55e",
        "#10b981", "#0ea5e9", "#6366f1", "#a855f7", "#ec4899", "#64748b",
    ];

    /// <summary>Задачи, прошедшие текущие фильтры: «Скрыть выполненные» и тег.</summary>
    public static IReadOnlyList<ShiftTask> Filter(IReadOnlyList<ShiftTask> tasks, string tagFilter,
        bool hideDone) =>
    [
        .. tasks.Where(t => (tagFilter == null || t.Tags.Contains(tagFilter))
                         && (!hideDone || !t.IsDone))
    ];

    /// <summary>Задачи колонки канбана — по <see cref="ShiftTask.SortOrder"/>.</summary>
    public static IReadOnlyList<ShiftTask> Column(IReadOnlyList<ShiftTask> tasks, string status) =>
        [.. tasks.Where(t => t.Status == status).OrderBy(t => t.SortOrder)];

    /// <summary>
    /// Просрочена ли невыполненная задача: срок раньше сегодняшнего дня; срок на сегодня
    /// ещё не просрочка.
    /// </summary>
    public static bool IsOverdue(string dueDate, bool isDone, DateOnly today) =>
        !isDone && ParseDueDate(dueDate) is { } d && d < today;

    /// <summary>
    /// <c>yyyy-MM-dd</c> — календарная дата без времени.
    /// </summary>
    public static DateOnly? ParseDueDate(string dueDate) =>
        string.IsNullOrWhiteSpace(dueDate)
            ? null
            : DateOnly.TryParseExact(dueDate.Trim(), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
              ? d
              : null;

    /// <summary>Дата срока в виде <c>yyyy-MM-dd</c>.</summary>
    public static string FormatDueDate(DateOnly d) =>
        d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Четырёхбайтный ключ цвета: <c>RRGGBB</c> (непрозрачный) или <c>AARRGGBB</c>.</summary>
    public static uint? TagColor(string hex)
    {
        // One or more leading '#' are stripped. Null reads as empty and yields null.
        var h = (hex ?? "").Trim().TrimStart('#');

        // Parsed before the length check. A sign or "0x" prefix fails the parse, and more than
        // eight digits overflow, also giving null.
        if (!uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            return null;

        // Example: "#22c55e" gives 0xFF22C55E. Three-digit short forms and any length other than 6
        // or 8 give null.
        return h.Length switch
        {
            6 => 0xFF000000u | v,
            8 => v,
            _ => null,
        };
    }

    /// <summary>
    /// Объекты тегов задачи в порядке задачи. Ссылки на теги, которых нет в справочнике
    /// (удалённые), пропускаются.
    /// </summary>
    public static IReadOnlyList<ShiftTag> TagsOf(ShiftTask task, IReadOnlyList<ShiftTag> catalogue)
    {
        var byId = new Dictionary<string, ShiftTag>();
        // For a duplicate id, the first catalogue entry wins.
        foreach (var c in catalogue) byId.TryAdd(c.Id, c);

        // A tag id repeated on the task appears repeatedly in the result.
        return [.. task.Tags.Select(id => byId.GetValueOrDefault(id)).OfType<ShiftTag>()];
    }

    /// <summary>
    /// Куда в виде списка двигает глагол строки: в <c>doing</c>, если задача не там,
    /// и в <c>done</c> либо обратно в <c>open</c>.
    /// </summary>
    public static IReadOnlyList<string> RowMoves(ShiftTask task)
    {
        // open gives [doing, done], doing gives [done], done gives [doing, open]. An unknown
        // status behaves like open.
        var moves = new List<string>();
        if (task.Status != "doing") moves.Add("doing");
        moves.Add(task.Status != "done" ? "done" : "open");

        return moves;
    }

    /// <summary>
    /// Куда двигает глагол карточки канбана.
    /// </summary>
    public static IReadOnlyList<string> CardMoves(ShiftTask task) => task.Status switch
    {
        "open"  => ["doing", "done"],
        "doing" => ["open", "done"],
        _       => ["open"],
    };

    /// <summary>
    /// Отметка «Выполнена»: на <c>done</c>, снимается на <c>open</c>.
    /// </summary>
    /// <param name="task">Задача.</param>
    public static string ToggledStatus(ShiftTask task) => task.IsDone ? "open" : "done";

    /// <summary>
    /// Набор тегов для сохранения целиком: теги с пустыми именами отбрасываются.
    /// </summary>
    public static IReadOnlyList<ShiftTag> TagsToSave(IEnumerable<ShiftTag> draft) =>
        [.. draft.Where(t => !string.IsNullOrWhiteSpace(t.Name))];

    /// <summary>
    /// Empty id and name, so TagsToSave drops it until a name is entered.
    /// </summary>
    public static ShiftTag NewTag() => new("", "", TagPalette[0]);

    /// <summary>Показывать ли переводы: язык переводов доски совпадает с языком приложения.</summary>
    public static bool TranslationsOn(ShiftBoard board, string appLang) =>
        board?.TrInfo is { } info && info.Lang.Length > 0 && info.Lang == ShiftTasksCodec.NormLang(appLang);

    public static string Title(ShiftTask task, bool trOn) => trOn ? task.ShownTitle : task.Title;

    public static string TagName(ShiftTag tag, bool trOn) => trOn ? tag.ShownName : tag.Name;

    /// <summary>
    /// Чего ждёт перевод задачи: идёт, нужно согласие или остановлен; <c>null</c> — не ждёт.
    /// </summary>
    public static TrWait? PendingState(ShiftTask task, ShiftTrInfo info)
    {
        // Nothing pending, or no board translation info, means no waiting state.
        if (!task.IsTranslationPending || info == null) return null;

        if (info.Paused.Length == 0) return TrWait.Translating;

        // Any non-empty pause reason other than the consent code shows as Paused.
        return info.Paused == ShiftTr.PausedConsent ? TrWait.ConsentOff : TrWait.Paused;
    }
}
