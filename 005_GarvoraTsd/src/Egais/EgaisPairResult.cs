namespace Garvora.Tsd.Egais;

/// <summary>
/// What pairing resolved to; each outcome leads the caller to a different next step.
/// </summary>
public abstract record EgaisPairResult
{
    public sealed record Success(EgaisPairing Pairing) : EgaisPairResult;
    public sealed record InvalidPin : EgaisPairResult
    {
        /// <summary>
        /// Carries no data, so one shared instance serves every occurrence.
        /// </summary>
        public static readonly InvalidPin Instance = new();
    }
    public sealed record RateLimited : EgaisPairResult
    {
        public static readonly RateLimited Instance = new();
    }
    /// <summary>The bridge does not serve TLS.</summary>
    public sealed record NoTls : EgaisPairResult
    {
        public static readonly NoTls Instance = new();
    }

    /// <summary>The bridge presented a different certificate; carries the presented fingerprint.</summary>
    public sealed record FingerprintChanged(string Presented) : EgaisPairResult;

    /// <summary>The pairing echo did not match; <c>TokenLeft</c> says whether a token may still be held.</summary>
    public sealed record EchoMismatch(bool TokenLeft) : EgaisPairResult;

    /// <summary>
    /// Raised for transport failures during pairing, as opposed to answers the bridge actually
    /// sent.
    /// </summary>
    public sealed record NetworkError(string Message) : EgaisPairResult;
}
