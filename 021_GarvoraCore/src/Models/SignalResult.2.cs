namespace Garvora.Core.Models;

/// <summary>
/// Outcome of a data-upload signal. <c>Success=false</c> aborts the order.
/// </summary>
public sealed record SignalResult(
    bool Success,
    string? DeliveryStatus,
    string? SignalPath = null,
    string? Error = null,
    string? OperationId = null);
