/*
 * Holds an EGAIS waybill with its positions; its key prefers a non-empty WbRegId, then "entry:"
 * plus the entry's id, then number and date.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Egais;
public sealed record EgaisWaybill(JsonObject Entry, string Version, string Identity, string Number, string Date, string Shipper, string WbRegId, IReadOnlyList<EgaisPosition> Positions)
{
    /// <summary>
    /// Totals marks over all positions; zero when there are no positions.
    /// </summary>
    public int MarkCount => Positions.Sum(p => p.Marks.Count);
    /// <summary>Ключ дедупликации между источниками: wbRegId, fallback — id входящей накладной.</summary>
    public string Key => WbRegId.Length > 0 ? WbRegId : TsdJson.Str(Entry, "id") is { } id ? $"entry:{id}" : $"n:{Number}:{Date}";
}
