/*
 * Records one scanned code and quantity; an entry with no product id counts as unknown.
 */
namespace Garvora.Tsd.Lookup;

public sealed record CollectEntry(string Code, double Qty, string ProductId = null, string Name = null, string Unit = null, long AtMs = 0)
{
    public bool Unknown => ProductId is null;
}
