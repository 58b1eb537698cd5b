namespace Garvora.Tsd.UI.Shell;

/// <summary>
/// Opciones de configuracion para el shell TSD Desktop.
/// Separadas del codigo del shell para facilitar la configuracion.
/// </summary>
/// <param name="OnExit">Accion a ejecutar al salir del shell.</param>
/// <param name="FeedbackPath">Directorio del feedback de sincronizacion (opcional).</param>
public sealed record TsdShellViewOptions(
    Action OnExit,
    string? FeedbackPath = null);
