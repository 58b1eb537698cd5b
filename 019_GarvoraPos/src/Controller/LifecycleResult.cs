namespace Garvora.Pos.Controller;

/// <summary>
/// The result of a lifecycle transition (<c>cancel</c> / <c>hold</c>): what the
/// server decided (<see cref="Outcome"/>) and, for a refusal, its server-supplied
/// explanation.
/// </summary>
public sealed record LifecycleResult(LifecycleOutcome Outcome, string Detail = null)
{
	/// <summary>
	/// Done or queued → the cashier proceeds.
	/// </summary>
	public bool Ok => this.Outcome is LifecycleOutcome.Done or LifecycleOutcome.Queued;
}
