using Garvora.Print;

namespace Garvora.Print.Bridge;

/// <summary>
/// POST /pair/abandon { token }: the abort AND sign-out read as one
/// request to the peer. Best-effort; a failure NEVER blocks forgetting
/// locally.
/// </summary>
public static class LanPairAbandon
{
    /// <summary>The endpoint path.</summary>
    public const string Path = "/pair/abandon";

    /// <summary>
    /// True iff the token may still be live on the peer: every code except
    /// 2xx and 401.
    /// </summary>
    /// <param name="status">The abandon status code.</param>
    public static bool TokenLeft(int status) =>
        status is < 200 or > 299 and not 401;
}
