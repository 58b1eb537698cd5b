namespace Garvora.Business.Yc;

using System.Threading;
using System.Threading.Tasks;

/// <summary>Narrow seam for reading, writing and deleting a stored JSON document by key, with optional ETag and create-only conditions on write.</summary>
public interface IYcDocIo
{
    Task<YcDoc?> ReadAsync(string key, CancellationToken ct = default);
    /// <summary>
    /// Both conditions are optional; with neither set, the write is unconditional.
    /// </summary>
    Task WriteAsync(string key, string body, string? ifMatch = null, bool ifAbsent = false, CancellationToken ct = default);
    Task DeleteAsync(string key, CancellationToken ct = default);
}
