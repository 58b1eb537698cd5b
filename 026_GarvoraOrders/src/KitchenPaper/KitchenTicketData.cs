namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Everything that goes on one station's chit: the station, the order header, the lines for that
/// station, and - for a reprint or a change - what was voided or changed. Plain data: no totals, no
/// prices, no tax, no seat numbers - kitchen does not price a plate.
/// </summary>
public sealed record KitchenTicketData
{
    /// <summary>Who gets this chit. One chit per station that has lines.</summary>
    public string StationName { get; init; }

    /// <summary>"12" in <c>#12 Table 4</c>. A string, not an int, because it can be "P7" on a takeaway order.</summary>
    public string OrderNumber { get; init; } = "";

    /// <summary>"Dine-in" / "Takeaway" / "Delivery". Caller already localised it.</summary>
    public string? OrderTypeLabel { get; init; }

    /// <summary>On a dine-in order, else null.</summary>
    public string? TableName { get; init; }

    /// <summary>"table 4 · main bill" when the lines being fired are from a named tab, else null.</summary>
    public string? TabName { get; init; }

    /// <summary>Blank on a self-service order.</summary>
    public string? WaiterName { get; init; }

    /// <summary>The print time, already formatted for display by the caller.</summary>
    public string? PrintedAt { get; init; }

    /// <summary>The order-header note, when there is one, for expediter/packaging context.</summary>
    public string? OrderNote { get; init; }

    /// <summary>"due HH:MM" / "ASAP" / "in ~25 min", when set.</summary>
    public string? DueLabel { get; init; }

    /// <summary>How the finished dish gets to the guests, computed by the caller.</summary>
    public IReadOnlyList<string>? HandoffLines { get; init; }

    /// <summary>This station's lines, split out of the order by the caller.</summary>
    public IReadOnlyList<KitchenTicketLine>? Lines { get; init; } = Array.Empty<KitchenTicketLine>();

    /// <summary>True when this is a manual serve-again reprint or a move; also true for an automatic changes-only ticket - see <see cref="Headline"/>.</summary>
    public bool Reprint { get; init; }

    /// <summary>Lines that fired and then changed - a station change, or a quantity drop - shown with a VOID mark so the kitchen does not cook the old station or old quantity.</summary>
    public IReadOnlyList<KitchenTicketLine>? Voids { get; init; }

    /// <summary>Optional context: what else the order still holds that the caller wants shown.</summary>
    public IReadOnlyList<KitchenAlsoLine>? AlsoInOrder { get; init; }

    /// <summary>Shop wording, in the shop's language.</summary>
    public KitchenTicketLabels? Labels { get; init; } = new KitchenTicketLabels();

    /// <summary>1 for the order's first chit, counting up by one for each chit after (reprint, move, changes).</summary>
    public int BatchNo { get; init; } = 1;

    /// <summary>Print width in characters, when this rides along on the job. Null means keep the default.</summary>
    public int? Width { get; init; }

    /// <summary>The receiving printer's codepage (<c>"cp437"</c> or <c>"cp858"</c>). Null means no choice made; not an error.</summary>
    public string? Codepage { get; init; }

    /// <summary>A guest's own allergy marked on a line.</summary>
    public KitchenGuestAllergy? GuestAllergy { get; init; }

    /// <summary>How the dish's own allergens are shown: <c>"codes"</c>, <c>"words"</c> or <c>"strip"</c>. Null means off.</summary>
    public string? DishAllergensMode { get; init; }

    /// <summary>Locale for speech markers. BCP 47.</summary>
    public string? Locale { get; init; }

    /// <summary>The reason this chit is being printed, when it is one that needs calling out: <c>"changes"</c> for an automatic changes-only ticket. Null for a normal full reprint of still-unchanged lines, or a move.</summary>
    public string? Headline { get; init; }

    /// <summary>True when this order is set to rush priority.</summary>
    public bool Rush { get; init; }

    /// <summary>
    /// Head count for the order, when the caller supplies one. Null means no count was given, since
    /// there is no default. Nothing here checks the value, so zero or a negative number passes
    /// through unchanged.
    /// </summary>
    public int? GuestCount { get; init; }

    /// <summary>
    /// Paper settings that ride along with the job. Unlike Labels and Lines, this has no default
    /// instance, so it stays null unless the caller sets it, and every reader must handle null.
    /// </summary>
    public KitchenPaperSettings? Paper { get; init; }
}
