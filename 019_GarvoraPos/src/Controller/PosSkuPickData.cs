/*
 * Holds one catalog item with its id, name and offered choices.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Controller
{
    public sealed record PosSkuPickData(string ItemId, string Name, PosSkuItem Item, IReadOnlyList<PosSkuChoice> Choices);
}
