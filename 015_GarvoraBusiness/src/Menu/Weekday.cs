/*
 * Days of the week from Monday (0) to Sunday (6), unlike DayOfWeek.
 */
namespace Garvora.Business.Menu;

/// <summary>День недели.</summary>
public enum Weekday
{
    Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday,
}
