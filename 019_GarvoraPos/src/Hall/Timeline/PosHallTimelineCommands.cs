/*
 * Declares the hall timeline command rules, each giving a command state only when its fact and
 * conditions hold, otherwise null.
 */
using Garvora.Pos.Catalog;

namespace Garvora.Pos.Hall.Timeline;

public static class PosHallTimelineCommands
{
    public static class Facts
    {
        public const string Timeline = "hall.timeline";
        public const string Merge = "hall.merge";
    }

    public static IReadOnlyList<PosCommandRule> Rules { get; } =
    [
        new("tableTimeline", c => c.Has(Facts.Timeline) && c.CanHallAdmin ? new PosCommandState("tableTimeline", true) : null),
        new("merge", c => c.Has(Facts.Merge) && c.Taking && c.TableMode ? new PosCommandState("merge", PosBillAutoSave.Ready(c)) : null)
    ];
}
