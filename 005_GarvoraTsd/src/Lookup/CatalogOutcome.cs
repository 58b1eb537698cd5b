/*
 * Represents barcode-rewrite results as a closed set of records and builds the Done and Taken
 * cases from JSON replies.
 */
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Lookup;

/// <summary>Результат регистрации перезаписи штрихкода.</summary>
public abstract record CatalogOutcome
{
	/// <summary>
	/// The private constructor means only the nested records can derive from this type.
	/// </summary>
	private CatalogOutcome() { }

	public sealed record Done(string ProductId, string Name, IReadOnlyList<string> Barcodes, string? MenuItem) : CatalogOutcome;
	public sealed record Taken(string ProductId, string Name) : CatalogOutcome;
	public sealed record Denied(string Code) : CatalogOutcome;
	public sealed record Failed(string Reason) : CatalogOutcome;
	public sealed record Offline : CatalogOutcome;

	public static Done ParseOk(JsonObject o)
	{
		// An absent product object is replaced by an empty one, so parsing goes on with the
		// empty-string fallbacks below.
		var p = TsdJson.Obj(o, "product") ?? new JsonObject();
		return new Done(
			TsdJson.Str(p, "id") ?? "",
			TsdJson.Str(p, "name") ?? "",
			TsdJson.Strings(TsdJson.Arr(p, "barcodes")),
			TsdJson.Str(o, "menuItem"));
	}

	public static Taken? ParseTaken(string text)
	{
		var o = TsdJson.ParseObject(text);
		// Any other error, or a reply without a product object, yields null instead of Taken.
		if (TsdJson.Str(o, "error") != "barcode_taken")
			return null;
		var d = TsdJson.Obj(o, "product");
		return d is null ? null : new Taken(TsdJson.Str(d, "id") ?? "", TsdJson.Str(d, "name") ?? "");
	}
}
