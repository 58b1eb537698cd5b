using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Bill;

namespace Garvora.Pos.Money;

/// <summary>One receipt line for the printer — from the live cart or a stored `pos_receipt`. Cart
/// lines carry no `RefIdx`; the refund's reference matching runs against the receipt's items.</summary>
public sealed record ReceiptItem
{
    public int Idx { get; init; }
    public string? ItemId { get; init; }
    public required string Name { get; init; }
    public string? Options { get; init; }
    public double Qty { get; init; }
    public double UnitPrice { get; init; }
    public double LineTotal { get; init; }
    public int? RefIdx { get; init; }
    public string? ItemType { get; init; }
    public string? LineId { get; init; }
    public string? VariantId { get; init; }
    public string? ProviderSub { get; init; }
    public string? SellerSub { get; init; }
    public string? SerialNumber { get; init; }
    public string? SerialKind { get; init; }
    public string? WarrantyUntil { get; init; }
    public string? OpenSubject { get; init; }
}

/// <summary>The operator stamped into the receipt — `Ticket` is the INTID (the staff card) resolved
/// from the JWT email claim, masked + last-4 when printed.</summary>
public sealed record ReceiptOperator
{
    public required string Sub { get; init; }
    public string? Name { get; init; }
    public string? Role { get; init; }
    public string? Ticket { get; init; }

    public override string ToString() => $"ReceiptOperator(sub={Sub}, name={Name}, role={Role}, ticket={PinOperator.MaskTicket(Ticket)})";
}
