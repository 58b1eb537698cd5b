/*
 * Returns the JSON objects held in a top-level JSON array, or an empty list for blank, malformed
 * or non-array text.
 */
using System.Text.Json.Nodes;

namespace Garvora.Business.Menu;

internal static class OfflineQueueJson
{
	public static IEnumerable<JsonObject> Objects(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return [];
		}
		try
		{
			return
					JsonNode.Parse(text) is JsonArray a ? [.. a.OfType<JsonObject>()]
					: [];
		}
		catch (System.Text.Json.JsonException)
		{
			return [];
		}
	}
}
