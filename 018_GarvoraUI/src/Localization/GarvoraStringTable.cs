using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Resources;

namespace Garvora.UI.Localization;

/// <summary>
/// Одна таблица строк: <see cref="ResourceBase"/> — базовое имя RESX в сборке, куда
/// эмбеддятся ресурсы: своя для каждого модуля, поэтому таблица приложения и таблица UI
/// физически лежат в разных сборках. При смене языка генерит <see cref="INotifyPropertyChanged"/> —
/// на <c>Item[]</c>, чтобы привязки к индексатору обновились.
/// </summary>
public sealed class GarvoraStringTable : INotifyPropertyChanged
{
    private readonly Assembly _assembly;
    /// <summary>
    /// Caches null too, so a language with no embedded resource is probed once rather than on every
    /// lookup.
    /// </summary>
    private readonly ConcurrentDictionary<string, ResourceSet?> _sets = new();

    public GarvoraStringTable(Assembly assembly, string resourceBase, string id)
    {
        _assembly = assembly;
        ResourceBase = resourceBase;
        Id = id;
        // The handler is a strong subscription to a static event, so every table stays alive for
        // the process lifetime.
        GarvoraLanguage.Changed += (_, _) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>Стабильное имя таблицы — префикс ссылок в разметке: <c>{GarvoraStrings Ui.Ok}</c>.</summary>
    public string Id { get; }

    public string ResourceBase { get; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Строка с текущим языком; нет и в нём — английская; нет и там — сам ключ.</summary>
    public string this[string key] => Get(key);

    public string Get(string key) => Get(key, GarvoraLanguage.Current);

    /// <summary>
    /// Строка на КОНКРЕТНОМ языке (без перебора культур .NET — цепочку «язык → en → ключ»
    /// язык задаёт явно): пикеры одной модели сразу на нескольких языках.
    /// </summary>
    public string Get(string key, string language)
    {
        // English is skipped here because the fallback line below reads it anyway.
        if (language != "en"
            && Set(language)?.GetString(key) is { } value)
            return value;
        // Returning the key itself keeps an untranslated string visible in the UI instead of
        // blank.
        return Set("en")?.GetString(key) ?? key;
    }

    /// <summary>
    /// Есть ли ключ в ЭТОМ языке БЕЗ английского запасного варианта. Get() возвращает и
    /// «настоящую» английскую строку, и имя ключа — различить «переведено» и «затычка»
    /// без этого метода нельзя.
    /// </summary>
    public bool HasOwn(string key, string language)
    {
        // For English the fallback and the own set are the same, so this only checks the neutral
        // resource.
        if (language == "en")
            return Set("en")?.GetString(key) is not null;
        return Set(language)?.GetString(key) is not null;
    }

    /// <summary>
    /// Подстановка по имени в ПЕРЕВОДЕ: <c>{TableName}</c>, <c>{Field}</c>
    /// (семантика <see cref="StringTemplate.Fill"/>).
    /// </summary>
    public string Format(string key, params (string Name, object? Value)[] values) =>
        StringTemplate.Fill(Get(key), values, GarvoraLanguage.Culture);

    /// <summary>
    /// То же в позиционной семантике Android (<c>%1$s</c>, <c>%2$d</c>).
    /// </summary>
    public string FormatPositional(string key, params object?[] args) =>
        StringTemplate.FillPositional(Get(key), args, GarvoraLanguage.Culture);

    /// <summary>Полный <see cref="ResourceSet"/> языка либо <c>null</c>, если языка нет.</summary>
    private ResourceSet? Set(string language) => _sets.GetOrAdd(language, l =>
    {
        // English lives in the neutral resource; other languages use the satellite naming, e.g.
        // base "X.Strings" and "de" give "X.Strings.de.resources".
        string resource = l == "en"
            ? $"{ResourceBase}.resources"
            : $"{ResourceBase}.{l}.resources";
        // Read from this table's own assembly only, so one module's tables never see another
        // module's resources.
        System.IO.Stream? stream = _assembly.GetManifestResourceStream(resource);
        return stream is null ? null : new ResourceSet(stream);
    });
}
