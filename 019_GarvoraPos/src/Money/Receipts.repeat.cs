using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>
/// Input to <see cref="ReceiptService.RefundAsync"/>. Partial refunds take <see cref="Items"/>.
/// </summary>
public sealed record RefundReceiptInput
{
    public required string LocationId { get; init; }
    public required string OriginalReceiptId { get; init; }

    /// <summary>True for a full refund.</summary>
    public bool Full { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null. A full refund can leave it empty, while a
    /// partial refund supplies the lines here.
    /// </summary>
    public IReadOnlyList<RefundLineInput> Items { get; init; } = Array.Empty<RefundLineInput>();
    public string? Reason { get; init; }
    public required ReceiptPayMethod RefundMethod { get; init; }

    /// <summary>Open shift, if any.</summary>
    public string? ShiftId { get; init; }

    /// <summary>Operator attribution for the refund, if any.</summary>
    public ReceiptAudit? Audit { get; init; }

    /// <summary>Restock a returned product into inventory.</summary>
    public bool? Restock { get; init; }
}

/// <summary>
/// PIN attribution input. <see cref="Sub"/> is the stable identity key that receipts/tickets
/// record. <see cref="Ticket"/> is the opaque session ticket, null when none is stored.
/// </summary>
public sealed record PinOperator
{
    /// <summary>
    /// With this constructor Sub is still required, so callers must set it in an object
    /// initializer.
    /// </summary>
    public PinOperator()
    {
    }

    /// <summary>
    /// SetsRequiredMembers lets new PinOperator("abc") compile without an object initializer. This
    /// holds only while this constructor keeps assigning Sub.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PinOperator(string sub, string name = "", string role = "", string? ticket = null)
    {
        Sub = sub;
        Name = name;
        Role = role;
        Ticket = ticket;
    }

    /// <summary>
    /// This value is what receipts and tickets record as the operator, so it must stay the same
    /// across sessions for one operator.
    /// </summary>
    public required string Sub { get; init; }
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public string? Ticket { get; init; }

    /// <summary>Maps a <see cref="PinOperator"/> into the receipt's operator shape.</summary>
    public ReceiptOperator ToReceiptOperator() => new()
    {
        Sub = Sub,
        Name = Name,
        Role = Role,
        Ticket = Ticket,
    };

    /// <summary>
    /// Replaces the record's built-in ToString, which would print Ticket in full. A non-empty
    /// ticket shows as ***, while a null or empty ticket shows as null, so log lines never carry
    /// the session ticket.
    /// </summary>
    public override string ToString() =>
        $"PinOperator(sub={Sub}, name={Name}, role={Role}, ticket={MaskTicket(Ticket)})";

    /// <summary>Prints a session ticket: <c>null</c> when absent, <c>***</c> otherwise.</summary>
    public static string MaskTicket(string? ticket) =>
        ticket is { Length: > 0 } ? "***" : "null";
}

/// <summary>
/// Raised when a refund goes over the amount that is allowed.
/// </summary>
public sealed class RefundExceedsException : Exception
{
    public RefundExceedsException(string message) : base(message) { }
}

/// <summary>
/// Raised when a refund is refused; Code carries the refusal code.
/// </summary>
public sealed class RefundRefusedException : Exception
{
    public string Code { get; }
}

