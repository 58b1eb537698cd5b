namespace Garvora.Core.Net;

/// <summary>Reconnect delay shared by every websocket consumer (feed + chat):
/// 5 s doubling to a 60 s cap. One delay shape means one operational story for a
/// fleet of tablets that all drop together on a network blip.</summary>
public static class WsBackoff
{
    /// <summary>Consecutive reconnect attempts before a client reports "offline"
    /// rather than "connecting" — mirrors the WebView backend's 6-attempt window.</summary>
    public const int MaxAttempts = 6;

    /// <summary>Delay for the nth consecutive reconnect attempt (1-based), in ms.</summary>
    public static long DelayMs(int attempt)
    {
        // Attempts below 1 count as the first and above MaxAttempts as the last; the exponent
        // stops at 4.
        var exp = Math.Min(Math.Clamp(attempt, 1, MaxAttempts) - 1, 4);
        // Attempts 1..5 give 5, 10, 20, 40 and 80 s, so attempts 5 and 6 hit the 60 s cap.
        return Math.Min(5000L * (1L << exp), 60_000L);
    }
}
