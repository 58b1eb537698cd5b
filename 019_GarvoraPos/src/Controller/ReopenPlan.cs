using Garvora.Core.Models;
using Garvora.Pos.OrderLifecycle;

using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>
/// Everything a reopen decides before a single canon byte may change: the order, its
/// canon, what the cashier owed (<see cref="Decision"/> — <c>null</c> for a not-served
/// order on which there is nothing to decide), and whether the drawer needs the
/// cashier's PIN first.
/// <para>
/// The cashier's PIN is NOT a field: <c>NeedsPin</c> stays only to open the dialog.
/// </para>
/// </summary>
public sealed record ReopenPlan(
	OrderSummary Order,
	JsonObject Canon,
	PriorPaymentDecision Decision,
	bool NeedsPin)
{
	/// <summary>What the cashier has already handed over.</summary>
	public long PriorPaidMinor
		=> this.Decision is PriorPaymentDecision.Part p ? p.PriorPaidMinor : 0;
}
