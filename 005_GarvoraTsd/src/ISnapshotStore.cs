/*
 * Declares a store of snapshot data per scope string. A page is applied together with the current
 * time in milliseconds, and the scope's revision and meta can be read back. Products and stock are
 * then queried by codes, PLU, id or name.
 */
namespace Garvora.Tsd;

public interface ISnapshotStore
{
    string Rev(string scope);

    void Apply(string scope, TsdSnapshotPage page, long nowMs);

    SnapshotMeta Meta(string scope);

    IReadOnlyList<TsdProduct> ProductsByCodes(string scope, IEnumerable<string> codes);

    TsdProduct ProductByPlu(string scope, string plu);

    TsdProduct Product(string scope, string id);

    double? Stock(string scope, string productId);

    int ProductCount(string scope);

    IReadOnlyList<TsdProduct> Products(string scope);

    IReadOnlyList<TsdStockRow> StockRows(string scope);

    /// <summary>
    /// A name search returns at most 30 products unless the caller passes another limit.
    /// </summary>
    IReadOnlyList<TsdProduct> SearchByName(string scope, string query, int limit = 30);

    void PurgeExcept(string keepPrefix);
}
