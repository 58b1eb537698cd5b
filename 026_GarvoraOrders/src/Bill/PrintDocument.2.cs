using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>
/// Documento de texto (ESC/POS) a enviar al puente de impresión local. Se serializa
/// al documento JSON que interpreta <c>printing.js</c>; tanto el cortador como el
/// cajón van en su flag correspondiente.
/// </summary>
public sealed record PrintDocument(
	int? Width,
	IReadOnlyList<PrintLine> Lines,
	bool Cut = false,
	bool OpenDrawer = false)
{
	/// <summary>Forma JSON que consume el puente de impresión.</summary>
	public JsonObject ToJson()
	{
		// Optional keys are only written when set, so a null width, false cut and false drawer
		// flags leave the key out of the JSON entirely and the bridge falls back to its own
		// defaults.
		var doc = new JsonObject();
		if (Width is int width) doc["width"] = width;
		// Each line is serialized fresh here, and an empty list still emits an empty "lines"
		// array.
		doc["lines"] = new JsonArray(Lines.Select(l => (JsonNode)l.ToJson()).ToArray());
		if (Cut) doc["cut"] = true;
		if (OpenDrawer) doc["openDrawer"] = true;
		return doc;
	}
}
