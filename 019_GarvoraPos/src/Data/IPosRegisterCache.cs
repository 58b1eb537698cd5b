namespace Garvora.Pos.Data;

/// <summary>
/// Cached register documents and LOCKED acks. Production writes the cache DB's
/// fiscal_documents rows; tests keep dictionaries.
/// </summary>
public interface IPosRegisterCache
{
    /// <summary>
    /// Keyed by location id; a null text or lock id clears the cached entry.
    /// </summary>
    string? Doc(string locationId);
    void SetDoc(string locationId, string? text);
    string? Ack(string locationId);
    void SetAck(string locationId, string? lockId);
}
