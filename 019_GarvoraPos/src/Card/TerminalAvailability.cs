namespace Garvora.Pos.Card;

/// <summary>
/// What the POS knows about card payments right now.
/// </summary>
public abstract record TerminalAvailability
{
    /// <summary>
    /// Private so only the nested records can derive, which keeps the set closed to Available,
    /// Unreachable and NoTerminal; a switch over those three cases then covers every possible
    /// state.
    /// </summary>
    private TerminalAvailability()
    {
    }

    /// <summary>A terminal is reachable and its capabilities are known.</summary>
    public sealed record Available(TerminalInfo Info) : TerminalAvailability;

    /// <summary>Paired, but the terminal could not be reached.</summary>
    public sealed record Unreachable(string Reason) : TerminalAvailability;

    /// <summary>No terminal is paired on this POS.</summary>
    public sealed record NoTerminal : TerminalAvailability
    {
        /// <summary>The single instance.</summary>
        public static NoTerminal Instance { get; } = new();
    }
}

/// <summary>
/// Where a terminal request is sent and how it's verified.
/// </summary>
public sealed record TerminalRoute(
    string BaseUrl,
    string Token,
    string Fingerprint,
    bool CanChargeCard);
