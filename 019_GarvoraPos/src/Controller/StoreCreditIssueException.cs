namespace Garvora.Pos.Controller;

/// <summary>
/// Émission d'avoir refusée : <see cref="Reason"/> porte la raison
/// (formulaire invalide, TTL hors bornes).
/// </summary>
public sealed class StoreCreditIssueException : System.Exception
{
    /// <summary>
    /// Get-only, so it can be assigned only inside this class's constructors.
    /// </summary>
    public string Reason { get; }
}
