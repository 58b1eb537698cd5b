namespace Garvora.Tsd.Tasks;

/// <summary>
/// Résultat de la prise d'une tâche, modélisé pour que
/// l'interface choisisse l'écran sans connaître le protocole.
/// </summary>
public abstract record TakeOutcome
{
    /// <summary>
    /// Each nested record is one outcome the interface maps to a screen; only Open carries a
    /// session id.
    /// </summary>
    public sealed record Open(
        TsdOperationKind Kind, string SessionId, TsdTaskItem Task) : TakeOutcome;
    public sealed record TakenNoSession(TsdTaskItem Task) : TakeOutcome;
    public sealed record Refused(string Code) : TakeOutcome;
    public sealed record Offline : TakeOutcome;
    public sealed record NoScreen : TakeOutcome;
}
