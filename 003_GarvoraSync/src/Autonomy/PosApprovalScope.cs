namespace Garvora.Sync.Autonomy;

/// <summary>
/// Alcance firmado de una aprobación: liga el TIPO de acción con un TOPE de importe y,
/// opcionalmente, con el recibo o línea al que se ciñe.
/// </summary>
/// <param name="Type">Tipo de acción aprobada.</param>
/// <param name="MaxAmountMinor">Tope del alcance en CÉNTIMOS.</param>
/// <param name="TargetId">Recibo o línea al que se ciñe (null = el que se está ejecutando).</param>
/// <param name="NoReceipt">Alcance para ventas sin factura.</param>
/// <param name="Required">
/// true (por defecto) = bloqueo: solo una firma de alcance lo salva.
/// false = conducta adoptada y avisada.
/// </param>
public sealed record PosApprovalScope(
    string Type, long MaxAmountMinor, string? TargetId = null,
    bool NoReceipt = false, bool Required = true);
