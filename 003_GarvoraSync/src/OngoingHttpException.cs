namespace Garvora.Sync;

/// <summary>The ongoing-orders feed failed; <see cref="Token"/> names the failure for the screen.</summary>
public sealed class OngoingHttpException(string token, Exception? inner = null) : Exception(token, inner)
{
    public string Token { get; } = token;
}

/// <summary>The feed's failure tokens.</summary>
public static class OngoingFailures
{
    public const string CloudUnreachable = "cloud_unreachable";
}

/// <summary>Maps a feed failure to its token.</summary>
public static class OngoingFeedMaps
{
    /// <summary>The token an <see cref="OngoingHttpException"/> already carries, else <paramref name="fallback"/>.</summary>
    public static string AnyToken(string fallback, Exception ex) => ex is OngoingHttpException o ? o.Token : fallback;
}
