using System.Text.Json.Nodes;

namespace Garvora.Orders.Bill;

/// <summary>
/// Una línea del documento, modelada con la misma forma que el `printDocument`
/// JSON que consume <c>printing.js</c>. <see cref="ToJson"/> produce ese JSON exacto.
/// </summary>
public sealed record PrintLine(
	string? Type  = null,
	string? Text  = null,
	string? Align = null,
	bool  Bold  = false,
	int?  Size  = null,
	string? Left  = null,
	string? Right = null,
	string? Image = null,      // type "image": data:image/jpeg;base64,...
	string? Code  = null,      // type "qr": texto a codificar
	int?  Module  = null,      // type "qr": píxeles por módulo
	int?  Count   = null)      // type "blank": líneas vacías consecutivas
{
	/// <summary>Forma JSON que consume `printing.js` (omite las opciones nulas/por defecto).</summary>
	public JsonObject ToJson()
	{
		// Only set fields become keys, so the same record shape serves every line type: text uses
		// text/align/bold/size, a two-column row uses left/right, an image carries image, a QR
		// code carries code/module, and a blank run carries count.
		var obj = new JsonObject();
		if (Type  != null) obj["type"]  = Type;
		if (Text  != null) obj["text"]  = Text;
		if (Align != null) obj["align"] = Align;
		// Bold false is the default and is never written, matching the omission of null options.
		if (Bold)          obj["bold"]  = true;
		if (Size  is int s) obj["size"] = s;
		if (Left  != null) obj["left"]  = Left;
		if (Right != null) obj["right"] = Right;
		if (Image != null) obj["image"] = Image;
		if (Code  != null) obj["code"]  = Code;
		if (Module is int m) obj["module"] = m;
		if (Count  is int c) obj["count"]  = c;
		return obj;
	}
}
