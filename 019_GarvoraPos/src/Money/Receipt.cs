using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Orders;
using Microsoft.Data.Sqlite;

namespace Garvora.Pos.Money;

/// <summary>Refund input (seller optional — resolved server-side).</summary>
public sealed record RefundReceiptInput
{
    public required string LocationId { get; init; }
    public required string OriginalReceiptId { get; init; }
    public bool Full { get; init; }
    public IReadOnlyList<RefundLineInput> Items { get; init; } = Array.Empty<RefundLineInput>();
    public string? Reason { get; init; }
    public required ReceiptPayMethod RefundMethod { get; init; }
    public string? ShiftId { get; init; }
    public ReceiptAudit? Audit { get; init; }
    public bool? Restock { get; init; }
    public string? OriginLocationId { get; init; }
    /// <summary>
    /// Applies only when the caller sets no currency.
    /// </summary>
    public string Currency { get; init; } = ReceiptConstants.DefaultCurrency;
    public JsonObject? Seller { get; init; }
}

/// <summary>PIN–derived operator POS capabilities.</summary>
public sealed record OperatorPos
{
    public double MaxDiscountPercent { get; init; }
    public bool CanVoid { get; init; }
    public bool CanRefundWithoutReceipt { get; init; }
    public bool CanApprove { get; init; }
    public double? MaxCashOut { get; init; }
}

/// <summary>PIN-session operator: who controls refunds, discounts, cash.
/// Authoritative authorisation is server-side; OperatorPos is a UX preview.</summary>
public sealed record PinOperator
{
    public PinOperator() { }
    /// <summary>
    /// Sub is required, so this attribute lets callers use the constructor without an object
    /// initializer. The parameterless constructor above serves initializer syntax.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public PinOperator(string sub, string name = "", string role = "", string? ticket = null)
    { Sub = sub; Name = name; Role = role; Ticket = ticket; }
    public required string Sub { get; init; }
    public string Name { get; init; } = "";
    public string Role { get; init; } = "";
    public string? Ticket { get; init; }
    public OperatorPos? Pos { get; init; }

    // ── Staff locations (shared axis logic — Garvora.Core.Staff.StaffLocations).
    // Absent/empty axis = UNRESTRICTED (the `Ids.Contains` semantics this
    // replaces); present = NARROW.
    public IReadOnlyList<string>? LocationScope { get; init; }
    public IReadOnlyList<string>? LocationIds { get; init; }
    /// <summary>
    /// Computed on every read and excluded from JSON, so serialized operators carry only the raw
    /// scope lists. A role of "owner" in any letter case gets Owner access and skips the location
    /// axes entirely.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public StaffLocationAccess? Access =>
        string.Equals(Role, "owner", StringComparison.OrdinalIgnoreCase) ? StaffLocationAccess.Owner
            : new StaffLocationAccess(true, StaffLocations.Allowed(
                new StaffMe(true, Role, null, Axis(LocationScope), Axis(LocationIds), null)), null);
    /// <summary>
    /// A null or empty axis stays null, which means unrestricted. Otherwise entries are trimmed,
    /// blanks dropped and duplicates differing only by case collapsed, so [" A", "a", ""] becomes
    /// ["A"].
    /// </summary>
    private static IReadOnlyList<string>? Axis(IReadOnlyList<string>? axis) =>
        axis is null || axis.Count == 0
            ? null
            : axis.Select(x => (x ?? "").Trim()).Where(x => x.Length > 0)
                  .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    // NEVER log Ticket in cleartext — custom ToString masks it.
    public override string ToString() =>
        $"PinOperator(sub={Sub}, name={Name}, role={Role}, ticket={MaskTicket(Ticket)})";

    /// <summary>Mask a signed audit ticket for logs/display.</summary>
    public static string MaskTicket(string? ticket) => string.IsNullOrEmpty(ticket) ? "null" : "***";

    /// <summary>
    /// The ticket is copied unmasked, so the result needs the same care over logging. Pos and the
    /// location lists are not carried over.
    /// </summary>
    public ReceiptOperator ToReceiptOperator() => new()
    {
        Sub = Sub, Name = Name, Role = Role, Ticket = Ticket,
    };
}

/// <summary>Thrown when the sum of prior refunds + the new line exceeds the original sold qty.</summary>
public sealed class RefundExceedsException : Exception
{
    public RefundExceedsException(string message) : base(message) { }
}

/// <summary>The device's REFUND gate (or any controller refusal) refused
/// the refund. Carries the stable controller code (`OFFLINE`, `CAP_EXCEEDED`,
/// `COLD_START`, ...) so the operator sees the exact reason instead of a bare
/// 409 and the cashier dialog can reuse the same human map as checkout.</summary>
public sealed class RefundRefusedException : Exception
{
    public string Code { get; }
}
