using System;

namespace Garvora.Business.Orders;

/// <summary>
/// Failure of a store-pause write, carrying the HTTP status and error code.
/// </summary>
public sealed class PauseApiException : Exception
{
    /// <summary>
    /// HTTP status of the failed write.
    /// </summary>
    public int Status { get; }
    /// <summary>
    /// Error code of the failure; may be null.
    /// </summary>
    public string? Code { get; }
}
