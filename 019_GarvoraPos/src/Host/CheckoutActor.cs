namespace Garvora.Pos.Host;

/// <summary>
/// Who is at the till: their id, name and role, and the ticket that goes with them.
/// </summary>
public sealed record CheckoutActor(string Sub, string Name, string Role, string? Ticket = null);
