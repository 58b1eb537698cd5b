using Garvora.Pos.Catalog;

namespace Garvora.Pos.Service.PrintQueue;

/// <summary>
/// Print-queue command: shown when the queue is on, available with a linked bridge or failed jobs, with a badge counting
/// waiting and failed jobs.
/// </summary>
public static class PrintQueueCommand
{
    public const string Id = "printQueueOpen";

    public static IReadOnlyList<PosCommandRule> Rules { get; } = new[]
    {
        new PosCommandRule(Id, c =>
        {
            // Returning null hides the command entirely.
            if (!c.Has(Facts.On)) return null;
            // The badge is computed even while the command is unavailable.
            return new PosCommandState(Id, c.Has(Facts.BridgeLinked) || c.Count(Facts.Failed) > 0, Badge(c));
        }),
    };

    /// <summary>
    /// For example, 2 waiting plus 1 failed shows 3.
    /// </summary>
    public static int Badge(PosCommandContext c) => c.Count(Facts.Waiting) + c.Count(Facts.Failed);

    public static class Facts
    {
        public const string On = "pq.on";
        public const string BridgeLinked = "pq.bridgeLinked";
        public const string Waiting = "pq.waiting";
        public const string Failed = "pq.failed";
    }
}
