namespace Garvora.Business.Menu;

/// <summary>
/// Risco calculado ao mudar o preço de um item: comparação entre o preço
/// atual e o novo, antes de gravar.
/// </summary>
public readonly record struct PriceRisk(PriceRiskKind Kind, int Percent = 0)
{
    /// <summary>
    /// Risco de mudança benigna (aumento de preço ou preço inicial). Sem aviso.
    /// </summary>
    public static readonly PriceRisk Ok = new(PriceRiskKind.Ok);

    /// <summary>
    /// Preço novo é idêntico ao atual.
    /// </summary>
    public static readonly PriceRisk Same = new(PriceRiskKind.Same);

    /// <summary>Preço novo é zero ou negativo (inválido).</summary>
    public static readonly PriceRisk Zero = new(PriceRiskKind.Zero);

    /// <summary>Mudança grande em relação ao atual, com o percentual.</summary>
    public static PriceRisk BigChange(int percent)
        => new(PriceRiskKind.BigChange, percent);
}
