namespace Garvora.Core.Net;

/// <summary>Политика повторов GarvoraHttpClient. Только идемпотентные методы; повторяются только 5xx/408/425/429 и транспортные ошибки.</summary>
public sealed record HttpRetryPolicy
{
    public static HttpRetryPolicy Default { get; } = new();
    public static HttpRetryPolicy None { get; } = new() { MaxAttempts = 1 };

    public int MaxAttempts { get; init; } = 3;
    public TimeSpan BaseDelay { get; init; } = TimeSpan.FromMilliseconds(400);
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromSeconds(8);

    /// <summary>По умолчанию POST не повторяем. Явный флаг — для своих идемпотентных команд.</summary>
    public bool RetryPost { get; init; }

    /// <summary>
    /// 501 and 505 are excluded from the 5xx range because they describe a method or protocol
    /// version the server does not support, so repeating the request cannot change the answer.
    /// </summary>
    public static bool IsRetryableStatus(int code) => code is 408 or 425 or 429 or >= 500 and not 501 and not 505;

    public bool AllowsMethod(HttpMethod method)
        => method == HttpMethod.Get || method == HttpMethod.Head || method == HttpMethod.Put || method == HttpMethod.Delete
           || method == HttpMethod.Options || (RetryPost && method == HttpMethod.Post);

    /// <summary>Ожидание перед повтором: Retry-After (если есть) иначе экспоненциальный backoff с jitter 50..100%.</summary>
    public TimeSpan DelayBefore(int attempt, TimeSpan? retryAfter, double jitter01)
    {
        // A positive Retry-After replaces the backoff but is still capped at MaxDelay. A zero or
        // negative value falls through to the backoff.
        if (retryAfter is { } ra && ra > TimeSpan.Zero) return ra < MaxDelay ? ra : MaxDelay;
        // Attempt numbers start at 2 for the first retry, so the wait is 400 ms, then 800 ms, then
        // 1600 ms, doubling each time until MaxDelay (8 s) caps it.
        var expo = Math.Min(BaseDelay.TotalMilliseconds * Math.Pow(2, Math.Max(0, attempt - 2)), MaxDelay.TotalMilliseconds);
        // Jitter keeps between 50% and 100% of the delay: 800 ms with jitter 0.5 gives 600 ms.
        // Values outside 0..1 are clamped.
        return TimeSpan.FromMilliseconds(expo * (0.5 + 0.5 * Math.Clamp(jitter01, 0, 1)));
    }
}
