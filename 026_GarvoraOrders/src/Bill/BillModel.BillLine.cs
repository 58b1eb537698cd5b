namespace Garvora.Orders.Bill;

/// One check line.
public sealed record BillLine(
    string  Id,
    string  Name,
    string? Detail,
    string? Note,
    int     Quantity,
    bool    SoldByWeight,
    double  Total);
