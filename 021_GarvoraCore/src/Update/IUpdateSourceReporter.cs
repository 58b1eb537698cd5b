namespace Garvora.Core.Update;

/// <summary>source consultée pour la MAJ d'une étape — Some(U1/U2) = a fourni le candidat exploitable, None = rien
/// d'exploitable (composite stepped-vers-la-suivante-après-None). Porté par <see cref="ICoreUpdateService"/> et
/// <see cref="IBrandUpdateService"/> pour la télémétrie opt-in (W1-A).</summary>
public interface IUpdateSourceReporter
{
    /// <summary>
    /// Holds the source used by the most recent update step, for opt-in telemetry.
    /// </summary>
    UpdateSource LastSource { get; }
}
