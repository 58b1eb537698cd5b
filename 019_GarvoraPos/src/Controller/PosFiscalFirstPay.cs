using Garvora.Orders.Pay;
using Garvora.Pos.Money.FiscalFirst;

using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>
/// One fiscal-first payment <b>mid-flight</b>: the fiscal issue runs between the
/// flow's <c>prepare</c> and <c>persist</c>, and the order must stay until
/// <c>persist</c> commits.
/// <para>
/// One connected register per till, so at most one is ever open; it is simply
/// nulled once the flow leaves this state for good.
/// </para>
/// </summary>
public sealed class PosFiscalFirstPay
{
	/// <summary>
	/// Required, so every payment must set it explicitly and it never silently defaults to false.
	/// Init-only, so the value chosen when the payment starts stays fixed through the fiscal issue
	/// until persist commits or the payment is discarded.
	/// </summary>
	public required bool Punch { get; init; }

	/// <summary>
	/// Fiscal op-id for the issue request; the client retries one op across
	/// connection loss and skips to its own journal on a stored result.
	/// </summary>
	public required string OpId { get; init; }

	/// <summary>
	/// The pending fiscal-first read this payment belongs to.
	/// </summary>
	public FiscalFirstPending Pending { get; init; }

	/// <summary>
	/// The <b>prior</b> register authorisation for this same op id, if the
	/// prepare journalled one. When the register still holds it, the outcome
	/// comes back <c>AlreadyDone</c> and is committed exactly as fresh, never
	/// re-issued.
	/// </summary>
	public FiscalOutcome PreIssued { get; init; }

	/// <summary>
	/// The prepared sale block.
	/// </summary>
	public JsonObject Block { get; init; }

	/// <summary>
	/// <c>Issued</c> / <c>AlreadyDone</c> are the fiscal answer — printed and
	/// committed; <c>Refused</c> is a fiscal answer with nothing to commit;
	/// <c>NotMade</c> / <c>ConnectionLost</c> keep <see cref="Pending"/> for
	/// recovery.
	/// </summary>
	public FiscalOutcome Outcome { get; set; }

	/// <summary>
	/// The issued (or stored) sale.
	/// </summary>
	public JsonObject Sale { get; set; }

	/// <summary>
	/// Major-unit total the register collected.
	/// </summary>
	public double Due { get; set; }

	/// <summary>
	/// Operator-legible <c>Refused</c> detail.
	/// </summary>
	public string Refusal { get; set; }
}
