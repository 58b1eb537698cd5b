using System.Globalization;
using System.Text.RegularExpressions;

namespace Garvora.UI.Localization;

/// <summary>
/// Подстановка значений в строку ресурса — без WPF, отдельно от таблиц строк.
/// </summary>
/// <remarks>
/// Именованные плейсхолдеры: <c>{Field}</c>, <c>{TableName}</c>. Позиционные в стиле Android:
/// <c>%1$s</c> и <c>%2$d</c>, где число — индекс (1-based). Без индекса <c>%s</c>/<c>%d</c>
/// берут аргументы по порядку своим счётчиком; <c>%%</c> даёт знак процента.
/// </remarks>
public static partial class StringTemplate
{
    /// <summary>
    /// Only word characters between braces match, so text like "{ a }" or "{}" is never treated as
    /// a placeholder.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex NamedRe();

    /// <summary>
    /// Group 1 is the optional explicit index, group 2 the conversion; "%%" matches with group 2
    /// equal to "%".
    /// </summary>
    [GeneratedRegex(@"%(?:(\d+)\$)?([sd%])")]
    private static partial Regex PositionalRe();

    /// <summary>
    /// Подставляет <paramref name="values"/> в <paramref name="template"/> по имени:
    /// <c>{Подстановка}</c> — имя без фигурных скобок. Отсутствующий ключ оставляется как есть.
    /// </summary>
    public static string Fill(string template, IReadOnlyList<(string Name, object? Value)> values,
        IFormatProvider? culture = null)
    {
        // Without values there is nothing to substitute, so the regex pass is skipped.
        if (values.Count == 0)
            return template;
        return NamedRe().Replace(template, m =>
        {
            // Linear scan; with duplicate names the first pair wins.
            foreach (var (name, value) in values)
                if (name == m.Groups[1].Value)
                    return Convert(value, culture);
            return m.Value;
        });
    }

    /// <summary>
    /// Подставляет <paramref name="args"/> в <paramref name="template"/>.
    /// Поддерживаются последовательные спецификаторы и явный <c>N$</c>; индекс вне диапазона
    /// оставляет спецификатор как есть.
    /// </summary>
    public static string FillPositional(string template, IReadOnlyList<object?> args,
        IFormatProvider? culture = null)
    {
        // The sequential counter advances only for specifiers without an index, so "%2$s %s" takes
        // args[1] and then args[0].
        int next = 0;
        return PositionalRe().Replace(template, m =>
        {
            // Escaped percent consumes no argument and does not move the counter.
            if (m.Groups[2].Value == "%")
                return "%";
            // Explicit indices are 1-based; "%0$s" gives -1 and is left unchanged by the range
            // check below.
            int index = m.Groups[1].Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1 : next++;
            if (index < 0 || index >= args.Count)
                return m.Value;
            return Convert(args[index], culture);
        });
    }

    /// <summary>
    /// Null becomes empty text; formattable values such as numbers and dates use the supplied
    /// culture, falling back to the current one.
    /// </summary>
    private static string Convert(object? value, IFormatProvider? culture) => value switch
    {
        null => "",
        string s => s,
        IFormattable f => f.ToString(null, culture ?? CultureInfo.CurrentCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>Есть ли в строке плейсхолдер (чтобы не гонять Format по обычным строкам).</summary>
    public static bool HasPlaceholders(string template) =>
        NamedRe().IsMatch(template) || PositionalRe().IsMatch(template);
}
