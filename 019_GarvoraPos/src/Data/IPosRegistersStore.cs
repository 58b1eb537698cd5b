using System.Text.Json.Nodes;

namespace Garvora.Pos.Data;

/// <summary>
/// The staff_registers document seam: read the document, or rewrite it
/// through a function of its current value.
/// </summary>
public interface IPosRegistersStore
{
    /// <summary>
    /// Reads the whole document for one location; no partial reads are offered.
    /// </summary>
    Task<JsonObject> ReadAsync(
        string locationId, CancellationToken ct = default);
    /// <summary>
    /// The function maps the current document to the new one, so a write is computed from what is
    /// stored now rather than from an earlier read.
    /// </summary>
    Task<JsonObject> MutateAsync(
        string locationId,
        Func<JsonObject, JsonObject> fn,
        CancellationToken ct = default);
}
