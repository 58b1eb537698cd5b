/*
 * Closed result type: captured amount with transaction id, refused or unknown with a reason, or
 * unavailable.
 */
namespace Garvora.Pos.Hotel;

public abstract record CaptureHoldResult {
    /// <summary>
    /// Private constructor allows only the nested cases to derive.
    /// </summary>
    private CaptureHoldResult() { }

    public sealed record Captured(long AmountMinor, string TransactionId) : CaptureHoldResult;
    public sealed record Refused(string Reason) : CaptureHoldResult;
    public sealed record Unknown(string Reason) : CaptureHoldResult;
    public sealed record Unavailable : CaptureHoldResult {
        public static Unavailable Instance { get; } = new();
    }
}
