using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>The receipts database, read row by row.</summary>
public interface IReceiptsDb : IDisposable {
    /// <summary>
    /// Each row is a list of column values in query order, typed only as object.
    /// </summary>
    IReadOnlyList<IReadOnlyList<object>> Rows(string sql);
}

/// <summary>A money write posted to the server.</summary>
public delegate Task<JsonObject> MoneyPost(string path, JsonObject body, CancellationToken ct);
