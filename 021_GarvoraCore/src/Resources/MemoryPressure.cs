/*
 * Memory-pressure levels from Unknown, the zero default, up through Warning to Critical.
 */
namespace Garvora.Core.Resources;

public enum MemoryPressure
{
    Unknown,
    Normal,
    Warning,
    Critical
}
