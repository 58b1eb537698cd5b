/*
 * Checks MenuQuick and OptionStops as pure functions over dish and option stop maps, with no rig.
 * Edits are built from the current state, applied, and then checked with Satisfied. Option stops
 * also go through OptionStopOutbox and back, to show that a queued edit keeps enough to redo and
 * undo it.
 */
using Garvora.Business.Menu;

namespace Garvora.Tests.Business;

/// <summary>The stop-list rules the menu job rests on: per-location stops of dishes and of their options,
/// and what the offline queue keeps of them.</summary>
public sealed class MenuRulesTests
{
    /// <summary>
    /// Builds dish d1 whose StoplistByLocation holds the given location and until pairs. A repeated
    /// location makes ToDictionary throw.
    /// </summary>
    private static DishSummary Dish(params (string Loc, string? Until)[] stops) =>
        new("d1", "Soup", new Dictionary<string, string>(), 10, StoplistByLocation: stops.ToDictionary(s => s.Loc, s => s.Until));

    [Fact]
    public void A_local_stop_lands_only_at_its_location_and_a_global_one_lifts_it()
    {
        var dish = Dish(("loc-2", null));
        var local = MenuQuick.StopEdit(dish, "loc-1", StopScope.Here, null);
        var stopped = MenuQuick.Apply(dish, local);
        Assert.Equal(["loc-1", "loc-2"], stopped.StoplistByLocation.Keys.Order());
        Assert.False(stopped.Stoplist);
        Assert.True(MenuQuick.Satisfied(stopped, local));
        // With loc-1 and loc-2 stopped locally, one local stop exists besides loc-1's.
        Assert.Equal(1, MenuQuick.OtherLocalStops(stopped, "loc-1"));

        var global = MenuQuick.StopEdit(stopped, "loc-1", StopScope.Everywhere, null);
        // Stopping everywhere sets the global flag and drops loc-1's own local entry, while
        // loc-2's entry stays.
        var everywhere = MenuQuick.Apply(stopped, global);
        Assert.True(everywhere.Stoplist);
        Assert.Equal(["loc-2"], everywhere.StoplistByLocation.Keys);
    }

    [Fact]
    public void An_option_stop_queued_offline_keeps_what_it_stops_and_what_it_undoes()
    {
        var key = OptionStops.ModifierKey("g1", "o1");
        var none = new Dictionary<string, IReadOnlyDictionary<string, string>>();
        var edit = OptionStops.StopEdit(none, key, "loc-1", StopScope.Here, "2030-01-01T00:00:00Z");
        // The inverse is taken against the state before the edit, so it records that loc-1 wasn't
        // stopped.
        var inverse = OptionStops.Inverse(none, edit);
        var queued = OptionStopOutbox.Of("d1", "owner", "Soup", "Cream", null, edit, inverse, 1);
        Assert.True(queued.Locs["loc-1"].Stop);
        Assert.False(queued.Locs["loc-1"].WasStopped);

        var after = OptionStops.Apply(none, OptionStopOutbox.ToEdit(queued));
        Assert.Equal("2030-01-01T00:00:00Z", after[key]["loc-1"]);
        Assert.True(OptionStops.Satisfied(after, edit));
        // An edit whose key carries an extra prefix changes nothing, and Apply hands back the same
        // map instance rather than a copy.
        Assert.Same(none, OptionStops.Apply(none, edit with { Key = "x:" + key }));
    }
}
