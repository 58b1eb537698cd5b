/*
 * Immutable records for a payment adjustment: the request, the context it is checked against, and
 * result shapes for a fiscal document and a shift change.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Garvora.Pos;

namespace Garvora.Pos.Money.PaymentAdjust;

public sealed record AdjustInput(
    string From,
    string To,
    double Amount,
    string ReasonCode,
    string? Reason = null,
    bool TerminalVoided = false,
    AdjustApprover? Approver = null);

public sealed record AdjustGiven
{
    public required string Country { get; init; }
    /// <summary>
    /// Defaults to true when an initializer leaves it unset.
    /// </summary>
    public bool Online { get; init; } = true;
    public required string Today { get; init; }
    public string? CurrentShiftId { get; init; }
    /// <summary>
    /// Not required, so it stays null unless set, despite the non-nullable type.
    /// </summary>
    public JsonNode Settings { get; init; } = default!;
    public AdjustOperator? Operator { get; init; }
    public AdjustKkt? Kkt { get; init; }
    public required AdjustOrder Order { get; init; }
}

public sealed record AdjustFiscalDoc(string Kind, string Method, double Amount, string? Tag1178, string? Tag1192);

/// <summary>
/// Deltas is null when omitted.
/// </summary>
public sealed record AdjustShift(
    string Target,
    string ShiftId,
    IReadOnlyDictionary<string, double>? Deltas = null);
