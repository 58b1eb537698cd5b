using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>Per-POS identifiers for the last caller command.</summary>
public static class LastCallerCommand
{
    /// <summary>
    /// The rule and the state it returns both carry this id.
    /// </summary>
    public const string Id = "lastCaller";

    public static class Facts
    {
        /// <summary>The command is switched on.</summary>
        public const string On = "lc.on";

        /// <summary>The staff session may not read the call journal.</summary>
        public const string NoJournal = "lc.noJournal";

        /// <summary>The location is known.</summary>
        public const string HasLocation = "lc.location";
    }

    /// <summary>The command's preconditions: shown while taking with the command on;
    /// enabled when online, with a location and with access to the journal.</summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new PosCommandRule(Id, Evaluate),
    ];

    private static PosCommandState? Evaluate(PosCommandContext c)
    {
        // Null hides the command entirely: not taking, or switched off.
        if (!c.Taking || !c.Has(Facts.On))
        {
            return null;
        }
        // Shown but disabled when offline, without a location, or when the journal is refused.
        return new PosCommandState(
            Id,
            c.Online && c.Has(Facts.HasLocation) && !c.Has(Facts.NoJournal));
    }
}
