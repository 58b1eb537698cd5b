/*
 * Names the two primary actions, Take and Open, with Take as the zero default.
 */
namespace Garvora.Courier.Core;

public enum CourierPrimaryAction
{
    Take,
    Open,
}
