namespace Garvora.Orders.Signals;

// Who cancelled an order: the caller's subject, the display name and the app it acted through.
public sealed record CancelledBy(string Sub, string? Name = null, string? App = null);
