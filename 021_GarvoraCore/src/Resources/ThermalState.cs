/*
 * Thermal levels from Unknown, the zero default, through Nominal, Fair and Serious to Critical.
 */
namespace Garvora.Core.Resources;

public enum ThermalState
{
    Unknown,
    Nominal,
    Fair,
    Serious,
    Critical
}
