using System.Text.Json.Nodes;
using Garvora.Business.Images;
using Garvora.Business.Menu;
using Garvora.Core.Models;

namespace Garvora.App.Business;

/// <summary>
/// The menu tab's dish jobs that hold no view: the dish taken in or out of a venue by 015's membership rules
/// (<see cref="MenuMembership"/>, <see cref="MembershipWriter"/>), and a photo uploaded as the dish's original and
/// written to its image fields.
/// </summary>
internal static class MenuDishJobs
{
    /// <summary>The dish in or out of <paramref name="locationId"/>, from its <paramref name="locationPrices"/>: a dish
    /// sold everywhere (shared) has no venue of its own to leave, and taking out its last venue, which makes it sold
    /// everywhere, happens only once <paramref name="confirmLast"/> agrees. Says what was done, as the written map reads.</summary>
    public static async Task<string> ToggleVenueAsync(IMembershipApi api, string itemId, string categoryId,
        IReadOnlyDictionary<string, double> locationPrices, string locationId, Func<bool> confirmLast)
    {
        var state = MenuMembership.State(locationPrices, locationId);
        if (state == Membership.Shared)
            return "Sold at every venue: nothing was taken out (give it its own venues first)";
        if (state == Membership.Member && MenuMembership.RemovesLast(locationPrices, locationId) && !confirmLast())
            return "Kept at this venue";
        var (merged, _) = await MembershipWriter.WriteAsync(api, itemId, categoryId, locationId,
            member: state == Membership.NotMember, restorePrice: null);
        return MenuMembership.State(merged, locationId) switch
        {
            Membership.Member => "Now sold at this venue",
            Membership.Shared => "Taken out of its last venue: now sold at every venue",
            _ => "No longer sold at this venue",
        };
    }

    /// <summary>The photo uploaded as the dish's original, its path and version written to the dish's image fields.</summary>
    public static async Task<SignalResult> UploadPhotoAsync(ImageRepository images, MenuRepository menu, string categoryId,
        DishSummary dish, byte[] bytes, string ext)
    {
        var (rel, version) = await images.UploadDishOriginalAsync(dish.Id, bytes, ext);
        return await menu.UpdateDishDeltaAsync(categoryId, dish.Id, new JsonObject
        {
            ["imagePath"] = rel, ["imageVersion"] = version, ["imageCount"] = Math.Max(1, dish.ImageCount),
        });
    }
}
