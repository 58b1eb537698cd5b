using Garvora.Pos.Catalog;

namespace Garvora.Pos.ManagerAssist;

/// <summary>
/// The menu command: shown once assist is ready, enabled with a location, online and not
/// cooling down.
/// </summary>
public static class ManagerAssistCommands
{
    public static class Facts
    {
        public const string Ready = "assist.ready";
        public const string Cooling = "assist.cooling";
    }

    public const string Id = "managerAssist";

    /// <summary>
    /// Null hides the command until assist is ready. After that it is shown but disabled without
    /// location, connectivity, or while cooling.
    /// </summary>
    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new(Id, context => !context.Has(Facts.Ready) ? null
            : new PosCommandState(Id, context.HasLocation && context.Online && !context.Has(Facts.Cooling))),
    ];
}
