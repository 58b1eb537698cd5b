/*
 * Defines per-role permission defaults and a receipt approval record whose text form hides the
 * ticket value.
 */
using System.Text.Json.Nodes;
using Garvora.Core.Json;

namespace Garvora.Orders.Taking;

/// <summary>
/// Every permission defaults to denied with a zero discount cap, so omitted arguments grant
/// nothing.
/// </summary>
public sealed record RolePermissions(
    double MaxDiscountPercent = 0,
    bool CanVoid = false,
    bool CanRefundWithoutReceipt = false,
    bool CanApprove = false);

public sealed record ReceiptApproval : WireModel
{
    public required string BySub { get; set; }
    public string? ByName { get; set; }
    public string? ByRole { get; set; }
    public string? Kind { get; set; }
    public string? Detail { get; set; }
    public string? At { get; set; }
    public string? Ticket { get; set; }

    /// <summary>
    /// Ticket prints as "null" when null or empty and as "***" otherwise, so its value never
    /// appears in this string.
    /// </summary>
    public override string ToString() =>
        $"ReceiptApproval(bySub={BySub}, byName={ByName}, byRole={ByRole}, kind={Kind}, detail={Detail}, at={At}, ticket={(string.IsNullOrEmpty(Ticket) ? "null" : "***")})";
}
