namespace Garvora.Sync;

/// <summary>
/// Dispatches a command to the transport whose route prefix its route starts with, or to the
/// fallback when none matches. One queue, several routes.
/// </summary>
public sealed class RoutedTransport
    (IReadOnlyList<(string Prefix, ICommandTransport Transport)> routes, ICommandTransport fallback) : ICommandTransport
{
    /// <summary>
    /// Order matters: the first prefix the route starts with wins, so a narrower prefix must come
    /// before a broader one it extends.
    /// </summary>
    private readonly IReadOnlyList<(string Prefix, ICommandTransport Transport)> _routes = routes;
    private readonly ICommandTransport _fallback = fallback;

    /// <summary>
    /// A route no prefix matches goes to the fallback, so an unrecognised route is still sent
    /// rather than dropped.
    /// </summary>
    private ICommandTransport Pick(string route)
    {
        foreach (var (prefix, t) in _routes)
            if (route.StartsWith(prefix, StringComparison.Ordinal)) return t;
        return _fallback;
    }

    /// <summary>
    /// Send and receipt read share Pick, so a command's receipt is always asked of the transport
    /// that sent it.
    /// </summary>
    public Task<SendResult> SendAsync(OutgoingCommand command, CancellationToken ct) =>
        Pick(command.Record.Route).SendAsync(command, ct);

    public Task<ReceiptRead> ReadReceiptAsync(OutgoingCommand command, CancellationToken ct) =>
        Pick(command.Record.Route).ReadReceiptAsync(command, ct);
}
