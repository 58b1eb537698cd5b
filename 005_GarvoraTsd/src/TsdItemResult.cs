using System.Text.Json.Nodes;

namespace Garvora.Tsd;

/// <summary>
/// Une ligne de la réponse de lot : l'état serveur d'UNE opération (<c>results[].state</c>).
/// POCO immuable, hors UI.
/// </summary>
public sealed record TsdItemResult(
  string OpId,
  string State,
  string? Code = null,
  IReadOnlyList<string>? Events = null)
{
  /// <summary>Événements de cette opération.</summary>
  public IReadOnlyList<string> EventList
    => Events ?? [];

  /// <summary>Projette un lot brut (<c>{"results":[...]}</c>) en résultats typés, ordre conservé.</summary>
  public static IReadOnlyList<TsdItemResult> ParseAll(JsonObject o)
  {
    var list = new List<TsdItemResult>();
    // A missing "results" array yields an empty list rather than an error.
    foreach (var node in TsdJson.Arr(o, "results") ?? [])
    {
      if (node is not JsonObject r)
        continue;

      // Line operations carry "lineOpId" and count operations "countOpId"; rows with neither are
      // dropped, so the output can be shorter than the input.
      var id = TsdJson.Str(r, "lineOpId") ?? TsdJson.Str(r, "countOpId");
      if (id is null)
        continue;

      // An absent "state" is read as "applied".
      list.Add(new TsdItemResult(
        id,
        TsdJson.Str(r, "state") ?? "applied",
        TsdJson.Str(r, "code"),
        TsdJson.Strings(TsdJson.Arr(r, "events"))));
    }

    return list;
  }
}
