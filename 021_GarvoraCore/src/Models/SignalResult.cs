using System.Text.Json.Serialization;

namespace Garvora.Core.Models;

/// <summary>
/// Result of a signal operation.
/// </summary>
public sealed record SignalResult(
    bool Success,
    string DeliveryStatus,
    string? SignalPath = null,
    string? Error = null,
    string? OperationId = null
);
