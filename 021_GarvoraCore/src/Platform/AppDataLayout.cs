namespace Garvora.Core.Platform;

/// <summary>
/// Структура папки данных приложения под <c>%LocalAppData%</c> (ADR-010).
/// Одна папка — Root — со стабильной раскладкой, чтобы любое из C#-приложений
/// Garvora открывало ту же. Там лежат кэш (swrcache), логи, секреты,
/// БД синхронизации и настройки.
///
/// Пути строятся только от переданной корневой папки, <c>Environment.SpecialFolder</c>
/// не читается (ADR-014); файловую систему трогает только <see cref="Ensure"/> —
/// поэтому пути проверяются без доступа к ФС.
/// </summary>
/// <param name="Root">Корень данных конкретного приложения под %LocalAppData%.</param>
/// <remarks>
/// Приложение передаёт в Core свою папку под LocalAppData явно (Core не читает
/// <c>Environment.SpecialFolder</c> сам): так Core не думает о том, каким приложением он
/// управляется, и каждое приложение сохраняет свой путь — тот, что видят пользователи.
/// Новым приложениям хватает корня по умолчанию из <see cref="RelativeRoot"/> (Garvora\{app}):
/// <code>
/// // namespace MyApp;
/// static class AppDataExtensions
/// {
///     public static AppDataLayout AppData(this AppData _) =>
///         new(Path.Combine(LocalAppData, AppDataLayout.RelativeRoot(nameof(MyApp))))
///             .Ensure();
/// }
/// </code>
/// </remarks>
public sealed record AppDataLayout(string Root)
{
    /// <summary>
    /// Корневая папка данных приложения под %LocalAppData%:
    /// <c>Garvora\{<paramref name="app"/>}</c> — единый корень всех родственных C#-приложений
    /// (ADR-010).
    /// Имя приложения должно быть обычным именем папки — не пустым, без недопустимых
    /// в имени файла символов и без точки (расширения).
    /// </summary>
    public static string RelativeRoot(string app)
    {
        // Names that are null, empty or whitespace, contain any character invalid in a file name
        // (including '/'), or contain any dot are rejected. That rules out ".", "..", nesting and
        // extensions, so the result is always exactly one folder under Garvora.
        if (string.IsNullOrWhiteSpace(app) || app.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || app.Contains('.'))
            throw new ArgumentException($"Недопустимое имя приложения: '{app}'", nameof(app));

        // The result is relative, for example "Garvora\Notes" on Windows for "Notes", so callers
        // combine it with their LocalAppData folder, as For does.
        return Path.Combine("Garvora", app);
    }

    /// <summary>
    /// Раскладка приложения <paramref name="app"/> под заданной папкой
    /// <paramref name="localAppData"/> — <c>%LocalAppData%</c> на Windows (ADR-010).
    /// Как <see cref="AppDataLayout(string)"/>, но корень строится отсюда.
    /// </summary>
    public static AppDataLayout For(string localAppData, string app) =>
        new(Path.Combine(localAppData, RelativeRoot(app)));

    /// <summary>Кэш актуальных данных: снапшоты + журнал изменений + кэш связей (ADR-002/-009).</summary>
    public string SwrCache => Path.Combine(Root, "swrcache");

    /// <summary>Рабочие лог-файлы и крэши (ADR-016, вариант 2). В общий архив не входят (ADR-010).</summary>
    public string Logs => Path.Combine(Root, "logs");

    /// <summary>Одноразовые коды восстановления и прочие секреты (<c>ISecretStore.FileProtected</c>, ADR-010).</summary>
    public string Secrets => Path.Combine(Root, "secrets");

    /// <summary>База состояния синхронизации (ADR-008). В архив не входит (ADR-010).</summary>
    public string SyncDatabase => Path.Combine(Root, "sync.db");

    /// <summary>Настройки (<c>settings.json</c>). В архив не входят (ADR-010).</summary>
    public string Settings => Path.Combine(Root, "settings.json");

    /// <summary>
    /// Создаёт папки раскладки, если их ещё нет (идемпотентно — для уже существующих не ошибка).
    /// Файлы (БД, сеансы) создаём позже — там, где конкретный код знает свой порядок открытия/миграции.
    /// </summary>
    /// <remarks>
    /// Создаёт и родителей корня — если Root лежит внутри
    /// <c>%LocalAppData%\Garvora\{app}</c>, сначала возникнет
    /// <c>%LocalAppData%\Garvora</c>.
    /// </remarks>
    /// <returns>Эта же раскладка (chaining).</returns>
    public AppDataLayout Ensure()
    {
        // SyncDatabase and Settings are file paths and stay out of this list, because a folder at
        // either path would block creating the file later. CreateDirectory does nothing for
        // existing folders and also creates missing parents.
        foreach (var dir in new[] { Root, SwrCache, Logs, Secrets })
            Directory.CreateDirectory(dir);
        // Returning this lets a caller write new(...).Ensure() in one expression.
        return this;
    }
}
