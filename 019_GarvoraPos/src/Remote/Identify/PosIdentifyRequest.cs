namespace Garvora.Pos.Remote.Identify;

/// <param name="RequestId">Server-minted request id.</param>
/// <param name="N">The number to show, 1..20.</param>
/// <param name="Name">Already passed through <c>CleanName</c>, so it is
/// safe to draw verbatim; empty when nothing was assigned.</param>
/// <param name="Until">Local deadline in Unix milliseconds: the window
/// left by the Server, added to the local receive time, so every
/// decision here compares local clocks only.</param>
/// <param name="ReceivedAt">Local receive time in Unix
/// milliseconds.</param>
public sealed record PosIdentifyRequest(string RequestId, int N, string Name, long Until, long ReceivedAt);
