/*
 * Describes when a stopped item returns to sale: open-ended, today or tomorrow at a time, or later
 * at a date and time. Each factory fills only the fields its kind uses.
 */
namespace Garvora.Business.Menu;

/// <summary>Когда позиция вернётся в продажу</summary>
public enum StopReturnKind { Open, Today, Tomorrow, Later }

public readonly record struct StopReturn(StopReturnKind Kind, string? Time = null, string? Date = null)
{
    public static readonly StopReturn Open = new(StopReturnKind.Open);
    public static StopReturn Today(string time) => new(StopReturnKind.Today, Time: time);
    public static StopReturn Tomorrow(string time) => new(StopReturnKind.Tomorrow, Time: time);
    public static StopReturn Later(string date, string time) => new(StopReturnKind.Later, time, date);
}
