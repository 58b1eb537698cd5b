namespace Garvora.Pos.Controller;

/// <summary>
/// Résultat de l'annulation d'un Acompte/Layaway. Voir
/// InMemoryPosController.LayawayCancel. Il indique si l'annulation a eu lieu
/// et donne les montants remboursés : total, part espèces et part carte.
/// Il donne aussi les compteurs d'échecs (registre manquant, fiscal, mouvement)
/// et l'erreur éventuelle.
/// </summary>
public sealed record LayawayCancelResult(
    bool Cancelled,
    long RefundedMinor,
    long CashMinor,
    long CardMinor,
    int RegistryMissing,
    int FiscalFailed,
    bool FiscalUnsupported,
    int MovementFailed,
    string? Error = null);
