using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Orders;

namespace Garvora.Pos.Money.FreePrice;

/// <summary>The line state the gate works on, read off the order service's line snapshot.</summary>
public sealed record PriceLineState
{
    public required string LineId { get; init; }

    /// <summary>The master-defined item price — the zero-price threshold's base.</summary>
    public double ItemPrice { get; init; }

    /// <summary>
    /// Defaults to 1 when the snapshot sets no quantity.
    /// </summary>
    public double Quantity { get; init; } = 1;
    public bool Open { get; init; }
    public bool Weighted { get; init; }
    public bool Marked { get; init; }
    public bool Combo { get; init; }
    public bool Discounted { get; init; }

    /// <summary>Priced add-ons on the line — the zero-price gate prices the chosen item, not an add-on.</summary>
    public double AddonsTotal { get; init; }

    /// <summary>The existing price override on the line, the <c>unit_price</c> of the log entry it replaces.</summary>
    public JsonObject? PriceOverride { get; init; }
}

/// <summary>One free-price RPC's input, the price and who says so.</summary>
public sealed record PriceOverrideInput(
    string LineId,
    double Price,
    string? ReasonCode = null,
    string? Reason = null,
    FreePriceApprover? Approver = null);

/// <summary>The gate's verdict, since one request can end in both an override write and a stamp.</summary>
public sealed record FreePriceVerdict
{
    /// <summary><c>ok</c>, <c>needsPin</c>, or <c>refused</c>.</summary>
    public required string Result { get; init; }

    /// <summary>The refusal code, such as <c>auth.pin_required</c>.</summary>
    public string? Refusal { get; init; }

    public JsonObject? Line { get; init; }
    /// <summary>
    /// Starts as an empty list, so readers can iterate without a null check.
    /// </summary>
    public IReadOnlyList<FreePriceRiskEvent> RiskEvents { get; init; } = [];

    /// <summary>The fiscal 1-based line number of a line the override rode along with.</summary>
    public (int LineNo, int SmenaId)? FiscalLine { get; init; }

    /// <summary>
    /// Exact, case-sensitive match on Result: any value outside the three listed makes both Ok and
    /// NeedsPin false.
    /// </summary>
    public bool Ok => Result == "ok";
    public bool NeedsPin => Result == "needsPin";

    /// <summary>
    /// A verdict built without them keeps direction "none" and percent 0.
    /// </summary>
    public string Direction { get; init; } = "none";
    public double Percent { get; init; }
    public string? ApprovedBy { get; init; }

    /// <summary>
    /// Leaves Line, FiscalLine and ApprovedBy null.
    /// </summary>
    internal static FreePriceVerdict Refused(string code) =>
        new() { Result = "refused", Refusal = code };

    /// <summary>
    /// A PIN request also carries a refusal code, so a non-null Refusal alone does not mean
    /// refused; NeedsPin tells the two apart.
    /// </summary>
    internal static FreePriceVerdict Pin() => new()
    {
        Result = "needsPin",
        Refusal = "auth.pin_required",
    };
}
