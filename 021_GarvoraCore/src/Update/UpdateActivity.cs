namespace Garvora.Core.Update;

/// <summary>Что сейчас происходит в кассе и можно ли остановить её для обновления.</summary>
/// <remarks><c>Free</c> — касса свободна, только если ни одно из полей не занято.</remarks>
public sealed record UpdateActivity(
    bool SheetOpen = false,
    bool Paying = false,
    int TicketLines = 0,
    bool Submitting = false,
    bool OrderOpen = false,
    bool DeviceOperation = false)
{
	/// <summary>
	/// Any ticket line counts as busy, so a till with even one unpaid item on screen is never
	/// offered an update.
	/// </summary>
	public bool Free => !SheetOpen && !Paying && TicketLines == 0
		&& !Submitting && !OrderOpen && !DeviceOperation;
}
