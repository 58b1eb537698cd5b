using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.KitchenPause;

/// <summary>
/// The <c>kitchenPause</c> action, so staff can find "kitchen pause" in the command list.
/// </summary>
public static class KitchenPauseCommand
{
    /// <summary>The action id.</summary>
    public const string Id = "kitchenPause";

    /// <summary>Shown when a location is set and the staff may administer the hall; follows the online state.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } = [
        new(Id, c => !c.Has(Facts.On) || !c.CanHallAdmin
            ? null : new PosCommandState(Id, c.Online, 0)),
    ];

    /// <summary>Snapshot keys the host sets each tick. <see cref="On"/> = the location id that keys the probe.</summary>
    public static class Facts
    {
        /// <summary>
        /// The rule hides the command while this fact is missing or the staff cannot administer the
        /// hall.
        /// </summary>
        public const string On = "kp.on";
    }
}
