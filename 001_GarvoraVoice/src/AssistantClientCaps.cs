/*
 * Builds the capability descriptions that each client surface reports: a surface name, the fixed
 * version "2.0.0" and a flat list of feature strings. WindowsAdmin lists admin actions as bare
 * names and pages as "open_page:" entries. The service-app factories share one private builder
 * that prefixes each intent with "intent:". SyncInputForms toggles the "input_forms" feature on an
 * existing description and leaves the rest of its list alone.
 */
using Garvora.Core.Models;

namespace Garvora.Voice;

public static class AssistantClientCaps
{
    /// <summary>
    /// WindowsAdmin uses this page set when no page list is passed.
    /// </summary>
    public static readonly IReadOnlyList<string> WindowsAdminPages =
    [
        "menu", "features", "labels", "client-codes", "devices", "locations",
        "orders", "subscription", "settings", "tasks", "finance",
        "statistics", "customers", "staff", "mail", "team-chat",
        "leads", "tables", "classes", "appointments", "inventory",
    ];

    public static readonly IReadOnlyList<string> WindowsAdminActions =
    [
        "update_price", "update_description", "open_item", "set_stop_list",
        "remove_stop_list", "hide_item", "show_item", "open_item_options",
        "open_item_tags", "create_menu_item", "create_category",
        "delete_menu_item", "rename_category", "move_item", "open_orders",
        "open_order", "update_service_fee", "open_location_settings",
        "update_contact_info", "open_page",
    ];

    public static readonly IReadOnlyList<string> WaiterIntents =
    [
        "open_table", "open_order", "call_bill", "send_to_kitchen",
        "mark_served", "mark_paid", "add_item", "remove_item", "mark_ready",
        "read_order", "list_ready",
    ];

    public static readonly IReadOnlyList<string> KdsIntents =
    [
        "start", "start_all", "complete", "bump", "recall", "item_ready",
        "read_ticket", "find_item", "count", "toggle_sound",
        "toggle_hide_done", "filter_station", "clear_stations",
    ];

    public static readonly IReadOnlyList<string> CourierCoreIntents =
    [
        "accept", "start_route", "delivered", "next",
    ];

    /// <summary>
    /// Passing null for supportedPages advertises every default page, while an empty sequence
    /// advertises none.
    /// </summary>
    public static ClientCapabilities WindowsAdmin(
        bool inputForms = false,
        IEnumerable<string>? supportedPages = null)
    {
        var features = new List<string>
        {
            "window_context", "dialog_focus", "answer_links", "preview_card",
            "confirm_code_button", "multi_change_card", "consult_card",
            "unsupported_card", "open_page_tabs", "open_entity",
            "speech_tts", "audio_input",
        };
        if (inputForms) features.Add("input_forms");
        // Actions are added without a prefix, unlike pages and service-app intents.
        features.AddRange(WindowsAdminActions);
        // Blank entries are skipped and the rest are trimmed, so " menu " becomes
        // "open_page:menu".
        foreach (var page in supportedPages ?? WindowsAdminPages)
            if (!string.IsNullOrWhiteSpace(page))
                features.Add("open_page:" + page.Trim());
        return new ClientCapabilities { Surface = "windows", Version = "2.0.0", Features = features };
    }

    public static ClientCapabilities WindowsWaiter() =>
        ServiceApp("windows", WaiterIntents, openEntity: true);

    public static ClientCapabilities WindowsKds() =>
        ServiceApp("windows", KdsIntents, openEntity: false);

    public static ClientCapabilities LinuxKds() =>
        ServiceApp("linux", KdsIntents, openEntity: false);

    public static ClientCapabilities WindowsCourierCore() =>
        ServiceApp("windows", CourierCoreIntents, openEntity: true);

    /// <summary>
    /// Shared base for the waiter, KDS and courier apps, without the preview, confirm-code,
    /// multi-change and consult cards that the admin surface adds. Each intent becomes an entry
    /// such as "intent:bump".
    /// </summary>
    static ClientCapabilities ServiceApp(
        string surface, IReadOnlyList<string> intents, bool openEntity)
    {
        var features = new List<string>
        {
            "window_context", "dialog_focus", "answer_links", "unsupported_card",
            "speech_tts", "audio_input",
        };
        // Only the waiter and courier factories pass true here.
        if (openEntity) features.Add("open_entity");
        foreach (var intent in intents) features.Add("intent:" + intent);
        return new ClientCapabilities { Surface = surface, Version = "2.0.0", Features = features };
    }

    /// <summary>Добавляет или убирает признак <c>input_forms</c> в зависимости от <paramref name="inputForms"/> (включён при значении 1 и больше).</summary>
    public static ClientCapabilities? SyncInputForms(
        ClientCapabilities? caps, int? inputForms)
    {
        if (caps is null) return null;
        // Copying into a new list leaves the list inside the incoming caps unchanged, and a null
        // list is treated as empty.
        var features = caps.Features is { } f
            ? new List<string>(f)
            : new List<string>();
        // Null, zero and negative values all mean disabled, so 0 removes the feature and 2 adds
        // it.
        var formsEnabled = inputForms is >= 1;
        var has = features.Contains("input_forms", StringComparer.OrdinalIgnoreCase);
        if (formsEnabled && !has) features.Add("input_forms");
        else if (!formsEnabled && has) features.RemoveAll(
            f => string.Equals(f, "input_forms", StringComparison.OrdinalIgnoreCase));
        return caps with { Features = features };
    }
}
