/*
 * Two journal modes, with Canon as value 0 and therefore the default.
 */
namespace Garvora.Business.Salon;

/// <summary>Режим журнала.</summary>
public enum JournalMode
{
    Canon,
    Doctor,
}
