namespace Garvora.Pos.DaySummary;

/// <summary>The Day Summary's command-state rule.</summary>
public static class DaySummaryCommands
{
    public const string Id = "daySummary";

    /// <summary>The Day Summary Facts the adapter publishes.</summary>
    public static class Facts
    {
        /// <summary>A date window is chosen.</summary>
        public const string Window = "daySummary.window";
    }

    /// <summary>
    /// The command exists while a window is chosen; enabled with a selected
    /// location.
    /// </summary>
    public static IReadOnlyList<Catalog.PosCommandRule> Rules { get; } =
    [
        new(Id, ctx => ctx.Has(Facts.Window) ? new(Id, ctx.HasLocation, 0) : null),
    ];
}
