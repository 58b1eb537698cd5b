namespace Garvora.Pos.Controller;

/// <summary>
/// The room charge's result: pushed to the PMS (<see cref="OrderId"/>), queued
/// (<see cref="Queued"/>), or refused (<see cref="Error"/> holds the PMS failure detail).
/// </summary>
public sealed record RoomChargeOutcome(string OrderId, string Error = null, bool Queued = false)
{
	/// <summary>
	/// Whether the charge went through (<see cref="OrderId"/> is set).
	/// </summary>
	public bool Ok => this.OrderId != null;
}
