/*
 * Copies a ticket line for the customer display. The second overload also fills the image URL and
 * the extra text from optional callbacks, and leaves each null when its callback is null.
 */
using Garvora.Orders.Taking;

namespace Garvora.Pos.Display;

public sealed record CustomerDisplayItem(
	string Name,
	double Quantity,
	bool SoldByWeight,
	double LineTotal,
	string? WorkflowStatus = null,
	string? ImageUrl = null,
	string? Second = null
)
{
	public static CustomerDisplayItem From(TicketLine l) => new(
		l.Name,
		l.Quantity,
		l.SoldByWeight,
		l.LineTotal,
		l.WorkflowStatus
	);

	public static CustomerDisplayItem From(
		TicketLine l,
		Func<TicketLine, string?>? photo,
		Func<TicketLine, string?>? second = null
	) => new(
		l.Name,
		l.Quantity,
		l.SoldByWeight,
		l.LineTotal,
		l.WorkflowStatus,
		photo?.Invoke(l),
		second?.Invoke(l)
	);
}
