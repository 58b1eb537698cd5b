using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>Ports the orchestration touches so it stays deterministic and unit-testable.
/// LoadOrder/Send reach the order; Correction takes a confirm:true correction body;
/// Delay/Now are injectable.</summary>
public sealed record PaymentAdjustPorts(
    Func<string, CancellationToken, Task<JsonObject>> LoadOrder,
    Func<string, JsonObject, CancellationToken, Task<bool>> Send,
    Func<JsonObject, CancellationToken, Task<AdjustCorrectionOutcome>>? Correction = null,
    Func<TimeSpan, CancellationToken, Task>? Delay = null,
    Func<DateTimeOffset>? Now = null);
