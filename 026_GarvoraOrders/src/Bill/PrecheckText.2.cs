namespace Garvora.Orders.Bill;

/// <summary>
/// Textos del precheck localizados.
/// </summary>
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
	string PackagingFee = "Packaging");
