using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// One kitchen ticket, destined for the local printer-bridge
/// (<c>POST /print</c> with an <c>application/json</c> body). <see cref="Width"/> is the
/// printable width in columns for the paper.
/// </summary>
public sealed record KitchenDocument(
    int Width,
    IReadOnlyList<KitchenPrintLine> Lines,
    bool Cut = true,
    string? Codepage = null,
    int Copies = 1,
    bool Rotate = false)
{
    public string? Kind { get; init; }

    public JsonObject ToJson()
    {
        // Lines keep their list order in the array; an empty list still writes an empty "lines"
        // array.
        var obj = new JsonObject
        {
            ["width"] = Width,
            ["lines"] = new JsonArray(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Lines, l => (JsonNode)l.ToJson()))),
        };
        if (Cut) obj["cut"] = true;   // omitted (request default) unless the ticket asks for it
        if (Codepage is not null) obj["codepage"] = Codepage;
        // Zero or negative copies are left out just like 1, so the request never carries them.
        if (Copies > 1) obj["copies"] = Math.Min(Copies, 5);  // capped at 5
        // Rotation is on or off here; true always sends 90.
        if (Rotate) obj["rotate"] = 90;
        return obj;
    }
}
