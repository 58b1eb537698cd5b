namespace Garvora.Orders.Bill;

/// <summary>
/// The <em>caller-facing</em> texts used by the pre-check. The labels are tiny on purpose, but they move to the
/// caller's language/tenant voice rather than staying baked into the package.
/// </summary>
/// <param name="PaperTitle">The paper document title (e.g. "Pedido para Conferência").</param>
/// <param name="OrderLabel">The order identifier label (e.g. "Nº do Pedido"); the caller formats its own value.</param>
/// <param name="TableLabel">The table label (e.g. "Mesa").</param>
/// <param name="PaperDate">The generation date/time label (e.g. "Gerado em").</param>
/// <param name="Subtotal">The subtotal line label.</param>
/// <param name="Discount">The discount line label.</param>
/// <param name="ServiceFee">The service fee line label.</param>
/// <param name="DeliveryFee">The delivery fee line label.</param>
/// <param name="Tip">The tip line label.</param>
/// <param name="Total">The bill total label.</param>
/// <param name="PaperNotFiscal">The note that the paper pre-check is not a fiscal document (e.g. "Conferência — não é documento fiscal por si").</param>
/// <param name="ReasonNoPrinter">The user-facing reason when the store has no paper printer (e.g. "Esta loja não tem impressora de papel configurada").</param>
/// <param name="ReasonRegisterNoText">The user-facing reason when the Register cannot deliver a text print command (e.g. "O Garvora Register desta loja não suporta impressão de papel").</param>
/// <param name="ReasonNoBridge">The user-facing reason when the Bridge is not installed (e.g. "O Bridge do Garvora não está instalado nesta máquina").</param>
/// <param name="ReasonOffline">The user-facing reason when the bridge answered no (e.g. "O Bridge do Garvora não está rodando").</param>
/// <param name="PackagingFee">The packaging fee line label (distinct from the delivery fee — a takeaway line).</param>
/// <param name="ReasonTargetMissing">
/// The issue when a resolved printer is absent and no safe fallback exists. Null → the package's default
/// reason (see <see cref="TargetMissing"/>): override it to surface a localized string.
/// </param>
public sealed record PrecheckText(
    string PaperTitle,
    string OrderLabel,
    string TableLabel,
    string PaperDate,
    string Subtotal,
    string Discount,
    string ServiceFee,
    string DeliveryFee,
    string Tip,
    string Total,
    string PaperNotFiscal,
    string ReasonNoPrinter,
    string ReasonRegisterNoText,
    string ReasonNoBridge,
    string ReasonOffline,
    string PackagingFee = "Packaging",
    string? ReasonTargetMissing = null)
{
    /// <summary>The issue banner when the feed's printer is missing and no safe fallback exists.</summary>
    public string TargetMissing => ReasonTargetMissing
                                   ?? "The selected printer was not found at the bridge — choose another printer or print by role";
}
