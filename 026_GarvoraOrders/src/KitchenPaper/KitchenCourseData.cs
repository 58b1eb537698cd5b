/*
 * Immutable record holding the values for one station's course ticket; it is filled through
 * init-only setters in object initializers, and with-expressions produce changed copies.
 */
namespace Garvora.Orders.KitchenPaper;

public sealed record KitchenCourseData
{
    public string StationName { get; init; }
    public string OrderNumber { get; init; } = "";
    public int Course { get; init; } = 1;
    public string TableName { get; init; }
    public string TabName { get; init; }
    public string WaiterName { get; init; }
    public string PrintedAt { get; init; }
    /// <summary>
    /// When left unset, OrderNumber is empty, Course is 1 and Lines is an empty array, while every
    /// other reference member stays null.
    /// </summary>
    public IReadOnlyList<KitchenTicketLine> Lines { get; init; } = Array.Empty<KitchenTicketLine>();
    public string Locale { get; init; }
    public int? Width { get; init; }
    public string Codepage { get; init; }
    public KitchenGuestAllergy GuestAllergy { get; init; }
    public string DishAllergensMode { get; init; }
    public KitchenPaperSettings Paper { get; init; }
}
