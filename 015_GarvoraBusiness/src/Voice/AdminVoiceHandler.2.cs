using System.Text.Json.Nodes;
using Garvora.Business.Menu;
using Garvora.Voice;

namespace Garvora.Business.Voice;

/// <summary>
/// Applies admin voice actions through the existing <see cref="IAdminVoiceHost"/>
/// services. Item mutations address the item by the command's id; a write that
/// is not confirmed returns <see cref="VoiceOutcome.Failed"/>.
/// </summary>
public sealed class AdminVoiceHandler : IVoiceActionHandler
{
    public AdminVoiceHandler(IAdminVoiceHost host, Func<TimeSpan, Task>? delay = null)
    {
        om = host;
        // A zero wait completes synchronously instead of scheduling a timer; tests can pass their
        // own delay to skip real waiting.
        _delay = delay ?? (d => d == TimeSpan.Zero ? Task.CompletedTask : Task.Delay(d));
    }

    // Submitted writes settle asynchronously; a bounded burst of refreshes
    // covers them without making every sync wait.
    private static readonly TimeSpan[] SubmittedWaits =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(1500),
        TimeSpan.FromMilliseconds(3500),
        TimeSpan.FromMilliseconds(8000),
    ];

    private readonly Func<TimeSpan, Task> _delay;
    private readonly HashSet<string> _refreshedReceipts = new(StringComparer.Ordinal);
    private IAdminVoiceHost om;
    internal Task LastRefresh { get; private set; }

    public VoiceCommand Present(VoiceCommand command)
    {
        var receipt = command.MutationReceipt;
        // Add returns false for a receipt id already seen, so presenting the same command twice
        // starts no second refresh; the set is never cleared, so ids accumulate for the handler's
        // lifetime.
        if (receipt is not null &&
            AdminVoiceResult.ShouldRefresh(receipt) &&
            _refreshedReceipts.Add(receipt.Id))
        {
            // The refresh is started but not awaited here; LastRefresh keeps the task so callers
            // can wait on the latest one.
            LastRefresh = RefreshAfterAsync(receipt);
        }
        return AdminVoiceResult.Present(command, om.Locale);
    }

    private async Task RefreshAfterAsync(VoiceMutationReceipt receipt)
    {
        // Only a "submitted" receipt gets the four-step burst (0, 1.5 s, 3.5 s, 8 s, about 13 s in
        // all); any other state refreshes once without waiting.
        var waits = receipt.State == "submitted" ? SubmittedWaits : [TimeSpan.Zero];
        foreach (var wait in waits)
        {
            await _delay(wait);
            om.RefreshEditors(receipt);
            switch (receipt.Entity)
            {
                case "menu": om.RefreshMenu(); break;
                case "location": om.RefreshLocations(); break;
                case "profile": om.RefreshAccount(); break;
                case "inventory": om.LoadProducts(); break;
            }
        }
    }

    public async Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default)
    {
        switch (command.Action)
        {
            case "update_price":
                return await WithItemAsync(command, (id, cat) =>
                    command.NewPrice is { } p ? om.SetPriceAsync(cat, id, p)
                        : Task.FromResult(false), refresh: true);

            case "update_description":
                return await WithItemAsync(command, (id, cat) =>
                    command.Description is { } d ? om.UpdateDishDeltaAsync(cat, id, new JsonObject { ["description"] = d })
                        : Task.FromResult(false), refresh: true);

            // Stop list, hide/show, delete and move address the item by its id.
            case "set_stop_list":
                return await WithItemAsync(command, (id, cat) => om.Set86Async(cat, id, true), refresh: true);
            case "remove_stop_list":
                return await WithItemAsync(command, (id, cat) => om.Set86Async(cat, id, false), refresh: true);
            case "hide_item":
                return await WithItemAsync(command, (id, cat) => om.SetStatusAsync(cat, id, "archived"), refresh: true);
            case "show_item":
                return await WithItemAsync(command, (id, cat) => om.SetStatusAsync(cat, id, "active"), refresh: true);
            case "delete_menu_item":
                return await WithItemAsync(command, (id, cat) => om.DeleteDishAsync(cat, id), refresh: true);
            case "move_item":
                return await WithItemAsync(command, (id, src) =>
                {
                    // The target is resolved only after the item id is known, and no target
                    // category fails the move instead of falling back to the first category.
                    var target = TargetCategory(command);
                    return target is null ? Task.FromResult(false)
                        : om.MoveDishToCategoryAsync(id, src ?? "", target);
                }, refresh: false);

            case "create_menu_item":
            {
                // The new name prefers NewItemName, then ItemName; a blank or whitespace-only name
                // fails before any write.
                var name = (command.NewItemName ?? command.ItemName)?.Trim() ?? "";
                if (name.Length == 0) return Fail();
                var cat = command.CategoryName is { } catName ? CategoryByName(catName) : null;
                // With no category name, or a name that matches nothing, the item is created in
                // the first category; only an empty category list fails.
                cat ??= om.Categories.FirstOrDefault();
                if (cat is null) return Fail();
                var input = new JsonObject { ["name"] = name };
                if (command.NewPrice is { } cp) input["price"] = cp;
                if (command.Description is { } cd) input["description"] = cd;
                return await Done(om.CreateDishAsync(cat.Id, cat.Name, input), refresh: true);
            }

            case "create_category":
            {
                var name = command.NewCategoryName?.Trim() ?? "";
                if (name.Length == 0) return Fail();
                return await Done(om.CreateCategoryAsync(name), refresh: false);
            }
            case "rename_category":
            {
                // An explicit category id is used as is, without checking that it exists; only a
                // spoken name is resolved against the menu.
                var catId = command.CategoryId
                    ?? (command.CategoryName is { } catName ? CategoryByName(catName)?.Id : null);
                var name = command.NewCategoryName?.Trim() ?? "";
                if (catId is null || name.Length == 0) return Fail();
                // preserve the category's existing translations on rename.
                var translations = om.Categories.FirstOrDefault(c => c.Id == catId)?.NameTranslations
                    ?? new Dictionary<string, string>();
                return await Done(om.RenameCategoryAsync(catId, name, translations), refresh: false);
            }

            case "update_contact_info":
                return await WithLocationAsync(command, locId =>
                {
                    var patch = new JsonObject();
                    if (command.Phone is { } ph) patch["phone"] = ph;
                    if (command.Email is { } em) patch["email"] = em;
                    if (command.Address is { } ad) patch["address"] = ad;
                    // A command carrying no phone, email or address fails without calling the
                    // service.
                    return patch.Count == 0 ? Task.FromResult(false) : om.SaveLocationAsync(locId, patch);
                });

            case "update_service_fee":
                return await WithLocationAsync(command, locId =>
                    om.SaveLocationAsync(locId, ServiceFeeUpdates(command)));

            case "open_orders": return Nav(VoiceTab.Orders);
            case "open_order": return Nav(VoiceTab.Orders);
            case "open_item":
            case "open_item_options":
            case "open_item_tags":
                return Nav(VoiceTab.Menu);
            case "open_location_settings":
                return Nav(VoiceTab.Locations);
            case "open_page":
                return PageToTab(command.Page) is { } tab ? Nav(tab) : VoiceOutcome.NotSupportedHere;

            default:
                return VoiceOutcome.NotSupportedHere;
        }
    }

    /// <summary>
    /// Builds the location settings patch for a service-fee command. An explicit
    /// disable or an explicit zero value clears the <c>serviceCharge</c> key.
    /// </summary>
    public static JsonObject ServiceFeeUpdates(VoiceCommand command)
    {
        var settings = new JsonObject();
        if (command.ServiceFeeValue is { } value) settings["serviceCharge"] = value;
        if (command.ServiceFeeType is { } type) settings["serviceChargeType"] = type;
        // An explicit flag wins; otherwise a positive value enables the fee, and no value leaves
        // the stored flag as it is.
        var enabled = command.ServiceFeeEnabled ?? command.ServiceFeeValue is > 0;
        if (command.ServiceFeeEnabled is not null || command.ServiceFeeValue is not null)
            settings["serviceChargeEnabled"] = enabled;
        // Zero, not null, is the disable case here: a value of 0 nulls serviceCharge and, with no
        // explicit flag, also sets serviceChargeEnabled false, so "fee 0" turns the fee off.
        if (command.ServiceFeeEnabled == false || command.ServiceFeeValue == 0)
            settings["serviceCharge"] = null;
        return new JsonObject { ["settings"] = settings };
    }

    // ----- Page → tab --------------------------------------------------------

    /// <summary>Map a guest page id to an admin workspace tab; null when the
    /// page has no tab (open_page is then not supported here).</summary>
    public static VoiceTab? PageToTab(string? page) => page switch
    {
        "menu" or "features" => VoiceTab.Menu,
        "labels" => VoiceTab.Labels,
        "locations" => VoiceTab.Locations,
        "client-codes" or "devices" => VoiceTab.Codes,
        "orders" => VoiceTab.Orders,
        "subscription" => VoiceTab.Account,
        _ => null,
    };

    // ----- Resolution helpers ------------------------------------------------

    /// <summary>Run the item mutation with the command's item id and its
    /// category, resolved from the menu or else taken from the command. A
    /// missing id or a write that is not confirmed is Failed.</summary>
    private async Task<VoiceOutcome> WithItemAsync(
        VoiceCommand c, Func<string, string, Task<bool>> body, bool refresh)
    {
        if (c.ItemId is not { } id) return Fail();
        // The menu's own category for the item takes precedence over the command's category id, so
        // a stale category in the command is corrected when the item is found.
        var catId = CategoryIdOf(id) ?? c.CategoryId;
        var write = body(id, catId);
        // A null task from the body is treated as Failed rather than awaited.
        return write is null ? Fail() : await Done(write, refresh);
    }

    /// <summary>Resolve the location from the command, else the selected one,
    /// else the first. Contact and service fee are location-scoped settings.</summary>
    private async Task<VoiceOutcome> WithLocationAsync(
        VoiceCommand c, Func<string, Task<bool>> body)
    {
        // Order is the command's location, then the selected one, then the first; no locations at
        // all fails.
        var locationId = c.LocationId ?? om.Selected?.Id ?? om.Locations.FirstOrDefault()?.Id;
        if (locationId is null) return Fail();
        var write = body(locationId);
        return write is null ? Fail() : await Done(write, refresh: false);
    }

    /// <summary>Refresh the menu on confirmed success; otherwise Failed.</summary>
    private async Task<VoiceOutcome> Done(Task<bool> write, bool refresh)
    {
        if (!await write)
            return Fail();
        if (refresh)
            om.RefreshMenu();
        // Success always carries an empty message; wording comes from AdminVoiceResult.Present.
        return new VoiceOutcome.Ok("");
    }

    private VoiceOutcome Nav(VoiceTab tab)
    {
        om.Navigate(tab);
        return new VoiceOutcome.Navigated(null);
    }

    private static VoiceOutcome Fail() => new VoiceOutcome.Failed("");

    private string? CategoryIdOf(string itemId) =>
        om.Categories.FirstOrDefault(cat => cat.Items.Any(d => d.Id == itemId))?.Id;
    private CategorySummary? CategoryByName(string name)
    {
        // Comparison is trimmed and lower-cased invariantly, so "Drinks " and "drinks" match the
        // same category.
        var n = name.Trim().ToLowerInvariant();
        return om.Categories.FirstOrDefault(c =>
            c.Name.Trim().ToLowerInvariant() == n ||
            c.NameTranslations.Values.Any(t => t.Trim().ToLowerInvariant() == n))
            ?? om.Categories.FirstOrDefault(c => c.Name.Trim().ToLowerInvariant().Contains(n, StringComparison.Ordinal));
    }

    /// <summary>Target category for a move: by id, then by target name, then by
    /// the command's category name. Omitted names mean "no target" — never
    /// Categories.FirstOrDefault().</summary>
    private CategorySummary? TargetCategory(VoiceCommand c) =>
        (c.TargetCategoryId is { } id
            ? om.Categories.FirstOrDefault(x => x.Id == id) : null)
        ?? (c.TargetCategoryName is { } name ? CategoryByName(name) : null)
        ?? (c.CategoryName is { } src ? CategoryByName(src) : null);
}
