/*
 * Maps order pick statuses to wire strings and back, and tells which statuses are final or ready
 * for checking.
 */
namespace Garvora.Tsd.Picking;

public static class PickStatuses
{
    /// <summary>
    /// Any status not listed is sent as "cancelled".
    /// </summary>
    public static string Wire(this PickStatus s) =>
        s switch
        {
            PickStatus.New       => "new",
            PickStatus.Picking   => "picking",
            PickStatus.Picked    => "picked",
            PickStatus.Checking  => "checking",
            PickStatus.Checked   => "checked",
            PickStatus.HandedOver => "handed_over",
            _                    => "cancelled",
        };

    /// <summary>
    /// An unknown string falls back to New rather than failing.
    /// </summary>
    public static PickStatus FromWire(string s) =>
        Enum.GetValues<PickStatus>().FirstOrDefault(x => x.Wire() == s, PickStatus.New);

    public static bool IsFinal(this PickStatus s) => s is PickStatus.HandedOver or PickStatus.Cancelled;

    public static bool IsCheckable(this PickStatus s) =>
        s is PickStatus.Picked or PickStatus.Checking or PickStatus.Checked;
}
