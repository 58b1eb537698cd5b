namespace Garvora.Print.Transport;

/// <summary>Tri-state send outcome. <see cref="Sent"/> means bytes left the stack
/// — NOT acknowledgement (TCP FIN acceptance by a kernel is the ceiling; raw 9100
/// has no app-level ack). <see cref="Broken"/> is a mid-write failure that may
/// have lost data, so it must never be blindly retried.</summary>
public abstract record SendResult
{
    /// <summary>
    /// The private constructor keeps the three nested records as the only possible outcomes, so a
    /// switch over them stays exhaustive in practice.
    /// </summary>
    private SendResult() { }

    public sealed record Sent : SendResult
    {
        public static readonly Sent Instance = new();
    }
    public sealed record NotReached(string Reason) : SendResult;
    /// <summary>
    /// BytesWritten is always above zero here, since a write failure with nothing sent is reported
    /// as NotReached.
    /// </summary>
    public sealed record Broken(string Reason, int BytesWritten) : SendResult;
}
