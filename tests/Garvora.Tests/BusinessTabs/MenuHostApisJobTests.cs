/*
 * Runs the menu's host seams end to end against a business rig. Each fact seeds a JSON document in
 * the owner's data bucket. It then runs the menu writers, or the YC signal applier, through
 * BusinessHostApis built over the rig's environment. It checks both the values those calls return
 * and what the rig recorded: dish-update signals under the owner's menu-items prefix, or the
 * document as stored back in the bucket.
 */
using System.Text.Json.Nodes;
using Garvora.Business.Data;
using Garvora.Business.Menu;
using Garvora.Business.Yc;
using Garvora.Tests.Auth;
using Garvora.Tests.Business;

namespace Garvora.Tests.BusinessTabs;

/// <summary>The menu's per-venue membership and option stops through the app's host seams
/// (<see cref="BusinessHostApis"/> over the back office's <see cref="BusinessEnv"/>), read from the stored dish canon
/// and written as dish-update signals.</summary>
[Collection(AuthCollection.Name)]
public sealed class MenuHostApisJobTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance per fact, so every fact gets its own rig. InitializeAsync
    /// runs before the fact and DisposeAsync after it.
    /// </summary>
    private readonly BusinessRig _rig = new();
    public Task InitializeAsync() => _rig.InitializeAsync();
    public Task DisposeAsync() => _rig.DisposeAsync();

    [Fact]
    public async Task A_dish_leaves_a_venue_and_an_option_is_stopped_over_the_stored_canon()
    {
        var owner = await _rig.OwnerIdAsync();
        // The dish is priced at two venues, loc-1 at 12.5 and loc-2 at 13, so taking loc-2 away
        // still leaves a location map. Its categoryId cat-1 is the category later passed to the
        // option stop writer.
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, MenuRepository.DishKey(owner, "dish-1"), new JsonObject
        {
            ["id"] = "dish-1", ["name"] = "Borscht", ["categoryId"] = "cat-1", ["price"] = 12.5,
            ["locationPrices"] = new JsonObject { ["loc-1"] = 12.5, ["loc-2"] = 13 },
        }.ToJsonString());
        var host = new BusinessHostApis(_rig.Env);

        // The dish leaves loc-2 with member false. The merged location prices it returns must no
        // longer hold loc-2.
        var (merged, _) = await MembershipWriter.WriteAsync(host, "dish-1", null, "loc-2", member: false, restorePrice: null);
        Assert.False(merged.ContainsKey("loc-2"));
        // The edit targets the cheese add-on key at loc-1 only, with the per-venue pair given as
        // (true, null).
        var edit = new OptionStopEdit(OptionStops.AddonKey("cheese"), new Dictionary<string, (bool, string?)> { ["loc-1"] = (true, null) });
        var stops = await OptionStopWriter.WriteAsync(host, "dish-1", "cat-1", edit);
        // Satisfied compares the stops the writer returned with the edit it was asked to make.
        Assert.True(OptionStops.Satisfied(stops, edit));

        // Two writes were made, the membership change and the option stop. So exactly two signals
        // are expected, both for dish-1, and one of them carries location prices without loc-2.
        var signals = await _rig.SignalsAsync($"users/{owner}/menu-items/");
        Assert.Equal(2, signals.Count);
        Assert.All(signals, s => Assert.Equal("dish-1", s.Body["itemId"]!.GetValue<string>()));
        Assert.Contains(signals, s => s.Body["updates"]!["locationPrices"] is JsonObject prices && !prices.ContainsKey("loc-2"));
        // dish-2 was never stored, so the writer has no canon to read and throws
        // OptionStopWriteException.
        await Assert.ThrowsAsync<OptionStopWriteException>(() => OptionStopWriter.WriteAsync(host, "dish-2", "cat-1", edit));
    }

    [Fact]
    public async Task A_dish_state_signal_is_committed_to_the_stored_yc_document()
    {
        var owner = await _rig.OwnerIdAsync();
        var file = $"users/{owner}/yc-menu.json";
        await _rig.Owner.Storage.UploadTextAsync(_rig.Brand.DataBucket, file,
            new JsonObject { ["dish-1"] = new JsonObject { ["name"] = "Borscht", ["stoplist"] = false } }.ToJsonString());
        var applier = new YcSignalApplier(new BusinessHostApis(_rig.Env));

        // An update for a dish in the stored document returns true. For dish-9, absent from it,
        // ApplyAsync returns false.
        Assert.True(await applier.ApplyAsync(file, "update",
            new JsonObject { ["itemId"] = "dish-1", ["updates"] = new JsonObject { ["stoplist"] = true } }));
        Assert.False(await applier.ApplyAsync(file, "update",
            new JsonObject { ["itemId"] = "dish-9", ["updates"] = new JsonObject { ["stoplist"] = true } }));

        // Reading the file back shows two things: the stoplist flag was committed, and the
        // untouched name survived, so the update merges fields into the dish entry.
        var stored = JsonNode.Parse((await _rig.Owner.Storage.DownloadTextAsync(_rig.Brand.DataBucket, file))!)!;
        Assert.True(stored["dish-1"]!["stoplist"]!.GetValue<bool>());
        Assert.Equal("Borscht", stored["dish-1"]!["name"]!.GetValue<string>());
    }
}
