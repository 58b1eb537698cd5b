using System.Reflection;
using Garvora.Tsd.Shell;

namespace Garvora.Tsd.UI.Common;

/// <summary>
/// Пометка UI-модуля ТСД. Помеченный класс обязан иметь public static void Register(OperationRegistry),
/// через который он регистрирует свои операции.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class TsdUiModuleAttribute(Int32 order = 0) : Attribute
{
    /// <summary>Порядок регистрации среди модулей одного шелла.</summary>
    public Int32 Order { get; } = order;
}

public static class TsdUiModules
{
    /// <summary>
    /// Подключает в <paramref name="registry"/> все пометки <see cref="TsdUiModuleAttribute"/> из сборки
    /// Garvora.Tsd.UI — детерминированно, по (порядок, полное имя). Метод каждого модуля ищется по имени,
    /// общему для всех модулей: public static void Register(OperationRegistry); невыполнение контракта —
    /// явное исключение. Возвращает имена зарегистрированных модулей.
    /// </summary>
    public static IReadOnlyList<String> RegisterAll(OperationRegistry registry)
    {
        var registered = new List<String>();
        // Sorting by order and then by ordinal full name makes registration deterministic even
        // when modules share an order value.
        foreach (var (type, attr) in typeof(TsdUiModules).Assembly.GetTypes()
            .Select(t => (type: t, attr: t.GetCustomAttribute<TsdUiModuleAttribute>()))
            .Where(x => x.attr != null)
            .OrderBy(x => x.attr!.Order)
            .ThenBy(x => x.type.FullName, StringComparer.Ordinal))
        {
            // Only the exact public static Register(OperationRegistry) overload matches; a missing
            // one stops the whole registration with an exception, not a silent skip.
            var method = type.GetMethod("Register", BindingFlags.Public | BindingFlags.Static, [typeof(OperationRegistry)])
                ?? throw new InvalidOperationException(type.FullName + ": нет public static void Register(OperationRegistry)");
            // An exception thrown inside a module's Register surfaces wrapped by reflection, and
            // the modules after it are not registered.
            method.Invoke(null, [registry]);
            // The list holds short type names, while the ordering and error messages use full
            // names.
            registered.Add(type.Name);
        }
        return registered;
    }
}
