/*
 * Three take states; Enabled is zero, so default(CourierTakeState) is Enabled.
 */
namespace Garvora.Courier.Core;

public enum CourierTakeState
{
    Enabled,
    Preparing,
    NeedsFreshData,
}
