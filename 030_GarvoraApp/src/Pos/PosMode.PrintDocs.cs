using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.App.Pos;

/// <summary>The venue's print settings of a slip (the location's <c>printDocs</c>, <see cref="Garvora.Pos.Catalog.PosViewSettings.PrintDocsJson"/>).</summary>
internal sealed partial class PosMode
{
    /// <summary>The location's settings of a paper kind, applied (<see cref="PosPrintDocPaper.Applied"/>).</summary>
    public PrintDocApplied PrintDoc(string kind) => PosPrintDocPaper.Applied(kind,
        Controller.ViewFor(LocationId)?.PrintDocsJson is { } json ? JsonNode.Parse(json) as JsonObject : null);
}
