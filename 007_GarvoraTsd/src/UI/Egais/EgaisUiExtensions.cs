namespace Garvora.Tsd.UI.Egais;

internal static class EgaisUiExtensions
{
    /// <summary>Конструкция в builder-стиле: настроить объект и вернуть его.</summary>
    public static T Also<T>(this T value, System.Action<T> f)
    {
        // The action runs before the return, so the caller always gets back the same instance it
        // passed in, already configured.
        f.Invoke(value);
        return value;
    }
}
