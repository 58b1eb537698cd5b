/*
 * Builds offline reference strings by pairing the fixed device prefix with the next value from the
 * injected sequence counter through OfflineNumbering.
 */
namespace Garvora.Pos.Offline;

public sealed class OfflineRefIssuer(string devicePrefix, IOfflineSeqCounter seq)
{
    public string DevicePrefix { get; } = devicePrefix;
    private readonly IOfflineSeqCounter _seq = seq;

    public async Task<string> NextAsync()
    {
        var prefix = DevicePrefix;
        var seq = await _seq.NextAsync().ConfigureAwait(false);
        return OfflineNumbering.OfflineRef(prefix, seq);
    }
}
