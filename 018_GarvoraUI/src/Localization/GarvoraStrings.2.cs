using System.Collections.Concurrent;

namespace Garvora.UI.Localization;

/// <summary>
/// Именованные таблицы строк. UI-библиотека владеет своей («garvora.ui.*»), приложение — своими;
/// каждая читает ресурсы своей сборки.
/// </summary>
public static class GarvoraStrings
{
    /// <summary>
    /// Keys are table Ids compared ordinally; registering a second table with the same Id replaces
    /// the first.
    /// </summary>
    private static readonly ConcurrentDictionary<string, GarvoraStringTable> Tables = new();

    /// <summary>Регистрация таблицы по её <see cref="GarvoraStringTable.Id"/>.</summary>
    public static void Register(GarvoraStringTable table) => Tables[table.Id] = table;

    /// <summary>Таблица по Id либо <c>null</c>.</summary>
    public static GarvoraStringTable? Find(string id) =>
        Tables.TryGetValue(id, out var table) ? table : null;

    /// <summary>
    /// Returns a snapshot copy, so callers may enumerate while other threads register tables.
    /// </summary>
    public static IReadOnlyCollection<GarvoraStringTable> All => [.. Tables.Values];

    /// <summary>
    /// Разрешает исходную ссылку строки в (таблицу, ключ): до первой точки идёт Id таблицы,
    /// дальше имя ключа (RESX допускает точку в имени). <c>null</c> — ссылку не разрешить:
    /// нет точки, пустая часть или нет таблицы с таким Id.
    /// </summary>
    public static (GarvoraStringTable Table, string Key)? Resolve(string reference)
    {
        int separator = reference.IndexOf('.');
        // A leading dot, a trailing dot or no dot at all cannot name both a table and a key, so
        // these are rejected before lookup.
        if (separator <= 0 || separator == reference.Length - 1)
            return null;
        // Only the first dot splits: "ui.menu.save" resolves to table "ui" and key "menu.save".
        if (Find(reference[..separator]) is { } table)
            return (table, reference[(separator + 1)..]);
        return null;
    }
}
