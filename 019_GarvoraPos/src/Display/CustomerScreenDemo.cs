using System.Text.Json.Nodes;
using Garvora.Orders.Taking;

namespace Garvora.Pos.Display;

/// <summary>
/// Демо-источники экрана покупателя для прогона без кассира и сайта (тема:фаза): темы, фазы,
/// демо-чек и демо-выгрузка сайта.
/// </summary>
public static class CustomerScreenDemo
{
    public static readonly string[] Themes = ["light", "hitech", "warm"];
    /// <summary>
    /// ParseSpec accepts only these exact, case-sensitive phase names.
    /// </summary>
    public static readonly string[] Phases = ["idle", "ticket", "payment", "thanks"];

    private static readonly CustomerDisplay.Labels Labels = new("Total", "Service charge", "Tip", "Discount · {label} −{percent}%");

    /// <summary>
    /// The line id doubles as the item id, and every demo line starts in status "new".
    /// </summary>
    private static TicketLine Line(string id, string name, double qty, double price) =>
        new() { LineId = id, ItemId = id, Name = name, Quantity = qty, ItemPrice = price, WorkflowStatus = "new" };

    /// <summary>
    /// The same three lines are built on every call, so demo frames for a given phase are
    /// repeatable.
    /// </summary>
    public static IReadOnlyList<string> Ticket() =>
        CustomerDisplay.Lines(
        [Line("a", "Flat white", 2, 4.5), Line("b", "Croissant", 1, 3.2), Line("c", "Avocado toast", 1, 9.8)],
        "GEL", Labels, 1.75, 2, null, 1.5, "Loyalty −10%");

    // Демо-выгрузка сайта: сторона раскладки, заставка и тема (JSON агрегата, по умолчанию своя тема
    // с этим id) подставляются в шаблон.
    public static CustomerScreenSiteSource Site(string theme, string side = "right",
        string idle = "{\"mode\":\"text\",\"text\":\"Welcome to Café Lumen\"}", string? themeJson = null) =>
        CustomerScreenSiteSource.Read(JsonNode.Parse("""
            {"customerScreen":{"v":1,"rev":3,"blocks":{"order":["header","ticketLines","savings","fees","tips","total"]},
             "layout":{"side":"SIDE"},"idle":IDLE,"thanks":{"text":"Thank you! See you soon","seconds":5},
             "theme":THEME}}
            """.Replace("SIDE", side).Replace("IDLE", idle).Replace("THEME", themeJson ?? "{\"mode\":\"own\",\"id\":\"ID\"}".Replace("ID", theme)))!.AsObject());

    // Строки чека только для фаз ticket и payment.
    public static CustomerScreenInput Input(CustomerScreenSiteSource site, string phase) =>
        CustomerScreenInput.Of(phase is "ticket" or "payment" ? Ticket() : [],
            phase == "payment", phase == "thanks", site,
            placeName: "Café Lumen", locale: "en");

    /// <summary>
    /// Кадр демо-экрана: демо-сайт с текстовой заставкой в выбранной фазе, тема кассы posTheme.
    /// </summary>
    public static CustomerScreenPicture Picture(string theme, string phase,
        CustomerScreenSupport support, Func<string, string?> knownThemeBase, string posTheme = "dark") =>
        CustomerScreenPictures.Build(Input(Site(theme, "right",
            "{\"mode\":\"text\",\"text\":\"Welcome to Café Lumen\"}"), phase), phase, support,
            posTheme, knownThemeBase(posTheme) ?? "dark", knownThemeBase, "Thank you!");

    /// <summary>
    /// «тема:фаза» -> пара; тема — от 1 до 32 символов a–z и '-', фаза — из <see cref="Phases"/>; иначе null.
    /// </summary>
    public static (string Theme, string Phase)? ParseSpec(string? spec)
    {
        // Splitting at most once keeps any further colon in the phase part, so "warm:idle:x" fails
        // the phase check. Entries are trimmed, so " warm : idle " passes.
        var head = spec?.Split(':', 2, StringSplitOptions.TrimEntries);
        // Example: "hitech:payment" gives ("hitech", "payment"). "Warm:thanks" gives null because
        // capitals fail the a–z check. A null spec gives null.
        return head is { Length: 2 } && head[0].Length is > 0 and <= 32 && Phases.Contains(head[1])
            && head[0].All(static c => c is >= 'a' and <= 'z' or '-')
            ? (head[0], head[1])
            : null;
    }
}
