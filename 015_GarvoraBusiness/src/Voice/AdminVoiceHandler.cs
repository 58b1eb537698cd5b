using System.Text.Json.Nodes;
using Garvora.Business.Menu;
using Garvora.Voice;
using static Garvora.Voice.AssistantCardLabels;

namespace Garvora.Business.Voice;

/// <summary>The admin-side action interpreter — the ONLY mapping of an
/// action verb + slots onto existing menu operations.</summary>
/// <remarks>
/// Every change funnels through the view-model helpers the sidebar card
/// already uses (<see cref="IAdminVoiceHost"/>) — the voice surface never
/// gets an endpoint of its own. Only a successful write lets the spoken
/// confirmation ring out; any write that did not land speaks the failure.
/// <para>Category targets resolve case-insensitively by id or display name.
/// An ambiguous category never guesses — it returns a
/// <see cref="VoiceOutcome.Clarify"/> listing the real matches, with the
/// stable <c>__cat__:{id}</c> source sentinel the consumer answers by
/// re-issuing it as the item id.</para>
/// <para>Mutation receipts and multi-change results passing through
/// <see cref="Present"/> refresh the affected host cards, repeating on a
/// backoff while a change is only submitted.</para>
/// </remarks>
public sealed class AdminVoiceHandler : IVoiceActionHandler
{
    private IAdminVoiceHost adminHost;

    /// <summary>The source sentinel a row's item id carries when its name alone is
    /// ambiguous; the consumer answers it to resolve by category id instead.</summary>
    public const string CategoryPickPrefix = "__cat__:";

    private readonly Func<TimeSpan, Task> _delay;
    /// <summary>
    /// Holds both receipt ids and the "mc:"-prefixed multi-change keys. Entries are only ever
    /// added, so each key refreshes at most once for the handler's lifetime.
    /// </summary>
    private readonly HashSet<string> _refreshedReceipts;

    // Zero, then backoff retries while a submitted change is still landing.
    private static readonly TimeSpan[] SubmittedWaits =
    [
        TimeSpan.Zero,
        TimeSpan.FromMilliseconds(1500),
        TimeSpan.FromMilliseconds(3500),
        TimeSpan.FromMilliseconds(8000)
    ];

    public AdminVoiceHandler(IAdminVoiceHost host, Func<TimeSpan, Task>? delay = null)
    {
        this.adminHost = host;
        // Zero waits return a completed task, so the first refresh pass runs synchronously inside
        // Present. A test can inject its own delay to skip real waiting.
        this._delay = delay ?? (d => d == TimeSpan.Zero ? Task.CompletedTask : Task.Delay(d));
        this._refreshedReceipts = new HashSet<string>();
    }

    internal Task? LastRefresh { get; private set; }

    public Garvora.Voice.VoiceCommand Present(Garvora.Voice.VoiceCommand command)
    {
        // Each receipt refreshes the host once, however often it is presented.
        if (command.MutationReceipt is { } receipt
            && AdminVoiceResult.ShouldRefresh(receipt)
            && this._refreshedReceipts.Add(receipt.Id))
        {
            // Only the most recent refresh task is kept. An earlier one is replaced, not awaited.
            this.LastRefresh = this.RefreshAfterAsync(receipt);
        }
        if (command.MultiChange is { } multiChange)
        {
            if (multiChange.State is "applied" or "submitted" or "partial")
            {
                // The state is part of the key, so one multi-change refreshes again when it moves
                // from "submitted" to "applied" or "partial". With neither an id nor a confirm
                // code, every such result in the same state shares the key "mc::{state}", and only
                // the first one refreshes.
                string key = "mc:" + (multiChange.Id ?? multiChange.ConfirmCode ?? "") + ":" + multiChange.State;
                if (this._refreshedReceipts.Add(key))
                    this.LastRefresh = this.RefreshAfterMultiChangeAsync(multiChange);
            }
            // Multi-change results skip AdminVoiceResult.Present and are returned exactly as
            // given.
            return command;
        }
        return AdminVoiceResult.Present(command, this.adminHost.Locale);
    }

    // Reload every entity a multi-change touched; with no entity named, the
    // menu and location cards are reloaded.
    private async Task RefreshAfterMultiChangeAsync(MultiChangeView mc)
    {
        // Rows with a null or empty status count as landed, alongside "applied" and "submitted".
        // Any other status contributes no entity. Duplicates are dropped case-insensitively, and
        // the switch below lowercases to match.
        List<string> entities = mc.Changes
            .Where(r => r.Status is "applied" or "submitted" or null or "")
            .Select(r => r.Entity)
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Cast<string>()
            .ToList();
        if (entities.Count == 0) entities.AddRange(["menu", "location"]);
        // A single submitted row is enough to trigger the full backoff. The passes run at
        // cumulative offsets of 0, 1.5, 5 and 13 seconds, which gives four refreshes.
        TimeSpan[] waits = mc.State == "submitted" || mc.Changes.Any(r => r.Status == "submitted")
            ? SubmittedWaits : [TimeSpan.Zero];
        foreach (TimeSpan wait in waits)
        {
            // ConfigureAwait(true) resumes on the captured context, so the host calls after each
            // wait run where Present was called.
            await this._delay(wait).ConfigureAwait(true);
            foreach (string entity in entities)
            {
                switch (entity.ToLowerInvariant())
                {
                    case "menu":
                        this.adminHost.RefreshMenu();
                        break;
                    case "location":
                        this.adminHost.RefreshLocations();
                        break;
                    case "profile":
                        this.adminHost.RefreshAccount();
                        break;
                    case "inventory":
                        this.adminHost.LoadProducts();
                        break;
                }
            }
        }
    }

    private async Task RefreshAfterAsync(VoiceMutationReceipt receipt)
    {
        TimeSpan[] waits = receipt.State == "submitted" ? SubmittedWaits : [TimeSpan.Zero];
        foreach (TimeSpan wait in waits)
        {
            await this._delay(wait).ConfigureAwait(true);
            // The editors refresh on every pass before the entity card. The entity switch here
            // compares case-sensitively against lowercase names.
            this.adminHost.RefreshEditors(receipt);
            switch (receipt.Entity)
            {
                case "menu":
                    this.adminHost.RefreshMenu();
                    break;
                case "location":
                    this.adminHost.RefreshLocations();
                    break;
                case "profile":
                    this.adminHost.RefreshAccount();
                    break;
                case "inventory":
                    this.adminHost.LoadProducts();
                    break;
            }
        }
    }

    public async Task<VoiceOutcome> HandleAsync(VoiceCommand command, CancellationToken ct = default)
    {
        switch (command.Action)
        {
            // ---------------- Slice 5: menu control ----------------
            case "update_price":
                // A command without a price makes the body return null, which fails without any
                // write.
                return await this.WithItemAsync(command,
                    (id, cat) => command.NewPrice is { } price
                        ? this.adminHost.SetPriceAsync(cat, id, price) : null, refresh: true);
            case "update_description":
                return await this.WithItemAsync(command,
                    (id, cat) => command.Description is { } desc
                        ? this.adminHost.UpdateDishDeltaAsync(
                            cat, id, new JsonObject { ["description"] = desc })
                        : null, refresh: true);
            case "set_stop_list":
                return await this.WithItemAsync(command,
                    (id, cat) => this.adminHost.Set86Async(cat, id, true, null), refresh: true);
            case "remove_stop_list":
                return await this.WithItemAsync(command,
                    (id, cat) => this.adminHost.Set86Async(cat, id, false, null), refresh: true);
            case "hide_item":
                return await this.WithItemAsync(command,
                    (id, cat) => this.adminHost.SetStatusAsync(cat, id, "archived"),
                    refresh: true);
            case "show_item":
                return await this.WithItemAsync(command,
                    (id, cat) => this.adminHost.SetStatusAsync(cat, id, "active"), refresh: true);
            case "delete_menu_item":
                return await this.WithItemAsync(command,
                    (id, cat) => this.adminHost.DeleteDishAsync(cat, id), refresh: true);
            case "create_menu_item":
                {
                    // NewItemName wins over ItemName. A blank result fails before any category is
                    // resolved.
                    string item = (command.NewItemName ?? command.ItemName)?.Trim() ?? "";
                    if (item.Length == 0) return Fail();
                    (CategorySummary? cat, VoiceOutcome? pick) = ResolveCategoryForCreate(command);
                    // A pending Clarify must be checked before the null category. Both are null
                    // only when nothing matched.
                    if (pick != null) return pick;
                    if (cat == null) return Fail();
                    JsonObject update = new() { ["name"] = item };
                    if (command.NewPrice is { } price) update["price"] = price;
                    if (command.Description is { } description) update["description"] = description;
                    // Seed the new item with exactly the fields the admin asked for.
                    return await Done(this.adminHost.CreateDishAsync(
                        cat.Id, cat.Name, update), refresh: true);
                }
            case "move_item":
                {
                    // The destination is resolved before the item. If it is unknown, nothing is
                    // written. It falls back from the target id to the target name to
                    // CategoryName.
                    CategorySummary? dest = TargetCategory(command);
                    if (dest == null) return Fail();
                    return await this.WithItemAsync(command,
                        (id, cat) => this.adminHost.MoveDishToCategoryAsync(id, cat ?? "", dest),
                        refresh: false);
                }
            // ---------------- Audit D7: CRUD completion ----------------
            case "rename_category":
                {
                    // An explicit CategoryId wins. A name takes its first match and never asks the
                    // user to clarify.
                    string? id = command.CategoryId
                        ?? (command.CategoryName is { Length: > 0 } n ? CategoryByName(n)?.Id : null);
                    string newName = command.NewCategoryName?.Trim() ?? "";
                    if (id == null || newName.Length == 0) return Fail();
                    // The category's existing translations are passed along with the new name. An
                    // unknown id passes an empty dictionary.
                    var translations = this.adminHost.Categories.FirstOrDefault(c => c.Id == id)
                                          ?.NameTranslations as IReadOnlyDictionary<string, string>
                                       ?? new Dictionary<string, string>();
                    return await Done(this.adminHost.RenameCategoryAsync(id, newName, translations), refresh: false);
                }
            case "create_category":
            {
                string name = command.NewCategoryName?.Trim() ?? "";
                return name.Length == 0
                    ? Fail()
                    : await Done(this.adminHost.CreateCategoryAsync(name), refresh: false);
            }
            // ---------------- Slice 6: location control ----------------
            case "update_contact_info":
                return await this.WithLocationAsync(command, locId =>
                {
                    JsonObject settings = new();
                    if (command.Phone is { } p) settings["phone"] = p;
                    if (command.Email is { } e) settings["email"] = e;
                    if (command.Address is { } a) settings["address"] = a;
                    // If no contact field was supplied, this returns null and the command fails
                    // rather than saving an empty delta.
                    return settings.Count == 0 ? null
                        : this.adminHost.SaveLocationAsync(locId, settings);
                });
            case "update_service_fee":
                // ServiceFeeUpdates always returns a settings delta, so this body never yields
                // null.
                return await this.WithLocationAsync(command,
                    locId => this.adminHost.SaveLocationAsync(locId, ServiceFeeUpdates(command)));
            // ---------------- Slice 7: navigation ----------------
            case "open_orders":
                // Every open_* action switches tabs only. No order or item is selected.
                return this.Nav(VoiceTab.Orders);
            case "open_order":
                return this.Nav(VoiceTab.Orders);
            case "open_item":
            case "open_item_options":
            case "open_item_tags":
                return this.Nav(VoiceTab.Menu);
            case "open_location_settings":
                return this.Nav(VoiceTab.Locations);
            case "open_page":
                // Known page aliases win. Only other page names reach OpenSection, which is the
                // only place command.Tab is used.
                if (PageToTab(command.Page) is { } tab) return this.Nav(tab);
                if (!string.IsNullOrWhiteSpace(command.Page) && this.adminHost.OpenSection(command.Page, command.Tab))
                    return new VoiceOutcome.Navigated();
                return VoiceOutcome.NotSupportedHere;
            default:
                return VoiceOutcome.NotSupportedHere;
        }
    }

    // The location settings delta for a service-fee change. An explicit
    // disable, or a zero fee, clears the stored charge.
    public static JsonObject ServiceFeeUpdates(VoiceCommand c)
    {
        JsonObject settings = new();
        if (c.ServiceFeeValue is { } value) settings["serviceCharge"] = value;
        if (c.ServiceFeeType is { } type) settings["serviceChargeType"] = type;
        // With no explicit flag the value decides: value 5 gives enabled=true with charge 5, value 0
        // gives enabled=false with charge null, and no value leaves the stored flag as it is.
        if (c.ServiceFeeEnabled is not null || c.ServiceFeeValue is not null)
            settings["serviceChargeEnabled"] = c.ServiceFeeEnabled ?? (c.ServiceFeeValue > 0);
        // This overrides the value set above. Enabled=false with value 10 still sends charge null,
        // and enabled=true with value 0 sends enabled=true with charge null.
        if (c.ServiceFeeEnabled == false || c.ServiceFeeValue == 0) settings["serviceCharge"] = null;
        return new JsonObject { ["settings"] = settings };
    }

    // ---------------- target resolution ----------------

    // Resolve the destination category for create_menu_item: a __cat__ pick or
    // a category id wins; a name resolves only when unique — >1 name match →
    // Clarify with the __cat__ ladder, not a silent skip. No category named →
    // the lone category, or a Clarify over all of them. Returns (category, outcome)
    // where `outcome` is non-null only when the caller must return it.
    private (CategorySummary? Category, VoiceOutcome? Outcome) ResolveCategoryForCreate(VoiceCommand c)
    {
        // The sentinel is checked before CategoryId using an ordinal prefix test. "__cat__:abc"
        // resolves the id "abc". An id with no matching category returns (null, null), which
        // fails.
        if (c.ItemId is { } src && src.StartsWith(CategoryPickPrefix, StringComparison.Ordinal))
        {
            string confirmedId = src[CategoryPickPrefix.Length..];
            return (this.adminHost.Categories.FirstOrDefault(x => x.Id == confirmedId), null);
        }
        if (!string.IsNullOrWhiteSpace(c.CategoryId))
            return (this.adminHost.Categories.FirstOrDefault(x => x.Id == c.CategoryId), null);
        if (!string.IsNullOrWhiteSpace(c.CategoryName))
        {
            IReadOnlyList<CategorySummary> matches = this.CategoriesByName(c.CategoryName);
            if (matches.Count == 1) return (matches[0], null);
            if (matches.Count > 1) return (null, ClarifyCategory(matches));
            return (null, null); // not found → Fail
        }
        if (this.adminHost.Categories.Count == 1) return (this.adminHost.Categories[0], null);
        // With no categories at all, the result is (null, null) and the create fails.
        return this.adminHost.Categories.Count > 1 ? (null, ClarifyCategory(this.adminHost.Categories)) : (null, null);
    }

    // The Clarify over real category matches — every row tagged with the
    // __cat__ sentinel as its item id; the consumer answers the chosen row
    // by re-issuing with that id.
    private VoiceOutcome ClarifyCategory(IReadOnlyList<CategorySummary> categories)
    {
        var labels = ForLocale(this.adminHost.Locale);
        // Only the first eight categories are offered as candidates.
        return new VoiceOutcome.Clarify(labels.ChooseCategory, Candidates: categories.Take(8)
            .Select(c => new CandidateItem { ItemId = CategoryPickPrefix + c.Id, ItemName = c.Name })
            .ToList());
    }

    // Run a per-item body against the command's item id; its category comes from
    // the menu snapshot, else from the command. `refresh` reloads the menu card
    // after a successful write.
    private async Task<VoiceOutcome> WithItemAsync(
        VoiceCommand c, Func<string, string?, Task<bool>?> body, bool refresh)
    {
        if (c.ItemId is not { } id) return Fail();
        // The item's category from the snapshot takes precedence over the command's CategoryId.
        string? cat = this.CategoryIdOf(id) ?? c.CategoryId;
        Task<bool>? write = body(id, cat);
        return write == null ? Fail() : await this.Done(write, refresh);
    }

    private async Task<VoiceOutcome> WithLocationAsync(VoiceCommand c, Func<string, Task<bool>?> body)
    {
        // The order is the command's location, then the selected one, then the lone location if
        // there is exactly one. More than one asks the user to choose, and none fails.
        string? locId = !string.IsNullOrWhiteSpace(c.LocationId) ? c.LocationId : this.adminHost.Selected?.Id;
        if (string.IsNullOrWhiteSpace(locId))
        {
            if (this.adminHost.Locations.Count == 1) locId = this.adminHost.Locations[0].Id;
            else if (this.adminHost.Locations.Count > 1)
                return new VoiceOutcome.Clarify(
                    ForLocale(adminHost.Locale).ChooseLocation,
                    Locations: this.adminHost.Locations.Take(8)
                        .Select(l => new LocationCandidate { LocationId = l.Id, LocationName = l.DisplayName })
                        .ToList());
            else return Fail();
        }
        Task<bool>? write = body(locId);
        // Location writes never refresh the menu card.
        return write == null ? Fail() : await this.Done(write, refresh: false);
    }

    // Run the write, then refresh the affected sidebar card — but only on a
    // positive result, so a failed write neither confirms nor reloads stale data.
    private async Task<VoiceOutcome> Done(Task<bool> write, bool refresh)
    {
        // Any false result becomes Failed before a refresh or an Ok can happen.
        if (!await write.ConfigureAwait(true)) return Fail();
        // Only the menu card is reloaded here, whatever entity was written.
        if (refresh) this.adminHost.RefreshMenu();
        return new VoiceOutcome.Ok("");
    }

    private VoiceOutcome Nav(VoiceTab tab)
    {
        this.adminHost.Navigate(tab);
        return new VoiceOutcome.Navigated();
    }

    // A non-ok write speaks the failure instead of a success.
    private static VoiceOutcome Fail() => new VoiceOutcome.Failed("");

    // The category owning the resolved item (its card is what we refresh).
    private string? CategoryIdOf(string itemId)
        => this.adminHost.Categories.FirstOrDefault(cat => cat.Items.Any(d => d.Id == itemId))?.Id;

    // The destination category for a move (by id or name).
    private CategorySummary? TargetCategory(VoiceCommand c)
        => (c.TargetCategoryId is { } id ? this.adminHost.Categories.FirstOrDefault(x => x.Id == id) : null)
            ?? (c.TargetCategoryName is { } n ? this.CategoryByName(n) : null)
            ?? (c.CategoryName is { } l ? this.CategoryByName(l) : null);

    // Exact (case-insensitive, trimmed) name match across base + translations;
    // CONTAINS fallback only when no exact match exists — "kimchi" must not land
    // on "Potato Kimchi Croquette" when an exact "Kimchi" category exists.
    private IReadOnlyList<CategorySummary> CategoriesByName(string name)
    {
        // Both sides are trimmed and lowercased with the invariant culture, then compared
        // ordinally.
        string n = name.Trim().ToLowerInvariant();
        if (n.Length == 0) return Array.Empty<CategorySummary>();
        List<CategorySummary> exact = this.adminHost.Categories.Where(c =>
            c.Name.Trim().ToLowerInvariant() == n
            || c.NameTranslations.Values.Any(t => t.Trim().ToLowerInvariant() == n)).ToList();
        // Any exact match, whether on the base name or a translation, suppresses the substring
        // pass entirely.
        if (exact.Count > 0) return exact;
        return this.adminHost.Categories.Where(c =>
            c.Name.Trim().ToLowerInvariant().Contains(n, StringComparison.Ordinal)
            || c.NameTranslations.Values.Any(t => t.Trim().ToLowerInvariant().Contains(n, StringComparison.Ordinal)))
            .ToList();
    }

    /// <summary>
    /// With several matches, this takes the first and never asks the user to clarify.
    /// </summary>
    private CategorySummary? CategoryByName(string name) => this.CategoriesByName(name).FirstOrDefault();

    // Page aliases onto host tabs: the features page is the menu's management
    // surface, and subscription lives under the account tab.
    public static VoiceTab? PageToTab(string? page) => page switch
    {
        "menu" or "features" => VoiceTab.Menu,
        "labels" => VoiceTab.Labels,
        "locations" => VoiceTab.Locations,
        "client-codes" or "devices" => VoiceTab.Codes,
        "orders" => VoiceTab.Orders,
        "settings" or "subscription" => VoiceTab.Account,
        _ => null
    };
}
