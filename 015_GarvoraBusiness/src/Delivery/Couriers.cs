using System.Text.Json.Nodes;
using Garvora.Business.Data;

namespace Garvora.Business.Delivery;

/// One read of the couriers view: a fresh snapshot, or a failure with no
/// snapshot.
public sealed record CouriersRead(CouriersSnapshot? Snapshot, CouriersFailure? Failure);

/// Reads couriers over the admin API.
public sealed class CouriersRepository
{
    private readonly Func<string, CancellationToken, Task<ApiResponse>> _get;
    private readonly Func<string> _brand;

    public CouriersRepository(
        Func<string, CancellationToken, Task<ApiResponse>> get,
        Func<string> brand,
        Func<long> clock)
    {
        _get = get;
        _brand = brand;
        Clock = clock;
    }

    private Func<long> Clock { get; }

    public static CouriersRepository Of(BusinessEnv env) => new(
        (path, ct) => env.ApiAsync(HttpMethod.Get, path, null, ct),
        () => env.Brand.Domain,
        env.NowMs);

    /// <summary>
    /// Returns exactly one of a snapshot or a failure. A cancel through the caller's token is not
    /// caught here, so it reaches the caller as an exception rather than as a failure.
    /// </summary>
    public async Task<CouriersRead> ReadAsync(string locationId, CancellationToken ct = default)
    {
        ApiResponse resp;
        try
        {
            // The brand is read on every call, so a brand change after construction applies from
            // the next read.
            resp = await _get(CouriersCodec.Query(locationId, _brand()), ct)
                .ConfigureAwait(false);
        }
        // No connection at all counts as offline. A cancel through the caller's
        // token is not offline; only a timeout, which throws
        // TaskCanceledException while the token was never cancelled, is.
        catch (Exception ex) when (ex is HttpRequestException
                                    or IOException
                                    || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            return new CouriersRead(null, CouriersFailure.Offline);
        }

        if (!resp.Ok)
        {
            // Any non-success status becomes a failure from CouriersCodec, with no snapshot.
            return new CouriersRead(null, CouriersCodec.FailureOf(resp.Status));
        }

        // The clock is read after the reply arrives, so the snapshot carries the time it was
        // received, not the time it was asked for.
        return new CouriersRead(
            CouriersCodec.Parse(BusinessEnv.ParseObject(resp.Body), locationId, Clock()),
            null);
    }
}
