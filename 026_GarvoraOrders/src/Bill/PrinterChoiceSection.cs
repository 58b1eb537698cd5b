using System.Collections.Generic;

namespace Garvora.Orders.Bill;

/// <summary>
/// One titled block of a printer picker: the located printers partitioned by the
/// purpose each group already configured, in display order.
/// </summary>
public sealed record PrinterChoiceSection(
    PrinterChoiceKind Kind,
    string Title,
    string GroupId,
    IReadOnlyList<PrinterTarget> Printers);
