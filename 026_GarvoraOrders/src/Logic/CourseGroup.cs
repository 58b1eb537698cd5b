using Garvora.Core.Models;

namespace Garvora.Orders.Logic;

/// <summary>One course's order-lines for one order, with the ids of the lines of
/// this course that are held.</summary>
public sealed record CourseGroup(
    int Course,
    IReadOnlyList<OrderItem> Items,
    IReadOnlyList<string> HeldLineIds);
