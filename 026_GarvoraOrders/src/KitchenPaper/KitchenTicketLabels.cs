/*
 * Holds the fixed text pieces of a kitchen ticket as init-only properties with English defaults. A
 * locale is made by setting only the labels it changes, in an object initializer or a
 * with-expression, and every label left unset keeps its default.
 */
namespace Garvora.Orders.KitchenPaper;

/// <summary>
/// Locale-aware headers/labels for the kitchen ticket. All defaults English.
/// </summary>
public sealed record KitchenTicketLabels
{
    public string Ticket { get; init; } = "TICKET";
    public string Addition { get; init; } = "ADDITION";
    public string Void { get; init; } = "VOID";
    public string Table { get; init; } = "TABLE";
    public string Waiter { get; init; } = "WAITER";
    public string Guest { get; init; } = "GUEST";
    public string Course { get; init; } = "COURSE";
    public string Allergens { get; init; } = "";
    public string Diet { get; init; } = "";
    public string OrderNote { get; init; } = "ORDER";
    public string ItemsTotal { get; init; } = "items";
    public string Kitchen { get; init; } = "KITCHEN";
    public string AlsoInOrder { get; init; } = "ALSO IN ORDER:";
    /// <summary>
    /// The default begins with a space, and an override replaces the whole string, that space
    /// included.
    /// </summary>
    public string Reprint { get; init; } = " reprint";
    public string Prep { get; init; } = "PREP";
    public string GuestAllergy { get; init; } = "GUEST ALLERGY";
    public string AllergyContains { get; init; } = "contains:";
    public string ChangesOrder { get; init; } = "CHANGES ORDER";
    public string Rush { get; init; } = "RUSH";
    public string Guests { get; init; } = "GUESTS";
}
