namespace Garvora.Orders.Shift;

/// <summary>
/// Persistence used for Shift Service. Store date value only for daily check-in rule.
/// </summary>
public interface IShiftPrefs
{
    /// <summary>
    /// The local-date string ("yyyy-MM-dd") on which the user dismissed the reminder,
    /// or <c>null</c>.
    /// It decides whether to show the reminder.
    /// </summary>
    string? ReminderDismissedOn { get; set; }
}
