namespace Garvora.Platform.Resources;

/// <summary>
/// События жизни ресурсов Windows.
/// </summary>
public interface IWindowsResourceEvents
{
    /// <summary>Приложение приостанавливается.</summary>
    event System.Action? Suspending;
    /// <summary>Приложение возобновлено.</summary>
    event System.Action? Resumed;
    /// <summary>Изменилось питание / режим экономии.</summary>
    event System.Action? PowerChanged;
    /// <summary>
    /// These events carry no data. Call Render() for the current facts.
    /// </summary>
    event System.Action? DisplayChanged;
    event System.Action? RenderChanged;
    /// <summary>
    /// The bool argument gives the foreground state after the change.
    /// </summary>
    event System.Action<bool>? ForegroundChanged;

    /// <summary>Текущие факты рендеринга.</summary>
    WindowsRenderFacts Render();

    bool Foreground { get; }
}
