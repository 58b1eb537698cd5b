namespace Garvora.Sync.Autonomy;

/// <summary>
/// Per-command signing.
/// </summary>
public interface IStationCommandSigner
{
    /// <summary>
    /// The per-command sequence and operation id are bound into the signature; null leaves the
    /// command unsigned.
    /// </summary>
    StationSigned? Sign(CommandRequest request, long seq, string operationId);
}
