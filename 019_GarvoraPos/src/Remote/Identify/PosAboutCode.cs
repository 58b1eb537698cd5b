namespace Garvora.Pos.Remote.Identify;

// The sources the About display reads: the cached / resolve pair for the code,
// the org the code rides, the location and the device.
public sealed class PosAboutSources
{
    // The stored code, never the network.
    public Func<string?> CachedCode { get; init; } = static () => null;

    // The fresh code; null is a decline.
    public Func<CancellationToken, Task<string?>> LoadCode { get; init; } = static _ => Task.FromResult<string?>(null);

    // The org the code rides; null for a store device.
    public Func<CancellationToken, Task<string?>> OwnerId { get; init; } = static _ => Task.FromResult<string?>(null);

    public Func<string?> LocationId { get; init; } = static () => null;

    public required string DeviceId { get; init; }
}

public sealed class PosAboutCode
{
    private readonly PosAboutSources src;

    public PosAboutCode(PosAboutSources src) => this.src = src;

    /// <summary>
    /// Shows the stored code without calling LoadCode.
    /// </summary>
    public async Task<PosSupportLine?> CachedAsync(CancellationToken ct = default)
    {
        string? code = Safe(src.CachedCode);
        string? org = await OwnerAsync(ct).ConfigureAwait(false);
        return PosSupportTag.Compose(code, org, src.LocationId(), src.DeviceId);
    }

    public async Task<PosSupportLine?> LoadAsync(CancellationToken ct = default)
    {
        string? fresh;
        // Any failure except cancellation or running out of memory counts as a decline, so the
        // cached code still shows; cancellation reaches the caller.
        try { fresh = await src.LoadCode(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        { fresh = null; }

        // A decline keeps sight of what was on the device already.
        string? code = fresh ?? Safe(src.CachedCode);
        string? org = await OwnerAsync(ct).ConfigureAwait(false);
        return PosSupportTag.Compose(code, org, src.LocationId(), src.DeviceId);
    }

    /// <summary>
    /// A failed owner lookup gives no org rather than failing the whole line.
    /// </summary>
    private async Task<string?> OwnerAsync(CancellationToken ct)
    {
        try
        {
            string? org = await src.OwnerId(ct).ConfigureAwait(false);
            // An empty org id is treated the same as none.
            return org is { Length: > 0 } ? org : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        { return null; }
    }

    /// <summary>
    /// Getter failures other than out-of-memory read as no value; cancellation is swallowed here
    /// too.
    /// </summary>
    private static string? Safe(Func<string?> f) { try { return f(); } catch (Exception ex) when (ex is not OutOfMemoryException) { return null; } }
}
