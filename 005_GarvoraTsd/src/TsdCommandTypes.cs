/*
 * Names the dotted command types a client enqueues in its outbox and sends over the wire. Nine of
 * them have named constants, and All lists those together with the remaining types, which appear
 * only as literals.
 */
namespace Garvora.Tsd
{
    /// <summary>
    /// tsd outbox command types — client-enqueued; these names travel
    /// over the wire.
    /// </summary>
    public static class TsdCommandTypes
    {
        public const string SessionOpen = "tsd.session.open";
        public const string Line = "tsd.line";
        public const string Count = "tsd.count";
        public const string SessionResolve = "tsd.session.resolve";
        public const string SessionSubmit = "tsd.session.submit";
        public const string SessionReopen = "tsd.session.reopen";
        public const string SessionCancel = "tsd.session.cancel";
        public const string SessionPost = "tsd.session.post";
        public const string CutPost = "tsd.cut.post";

        /// <summary>
        /// All holds 29 types in a fixed order. A constant added above is absent from it unless it
        /// is added here too, and the literal-only entries can be matched only by their text.
        /// </summary>
        public static IReadOnlyList<string> All { get; } = new[]
        {
            SessionOpen, Line, Count, SessionResolve, SessionSubmit,
            SessionReopen, SessionCancel, SessionPost, "tsd.settings.put",
            "tsd.task.create", "tsd.task.assign", "tsd.task.take", "tsd.task.release", "tsd.task.done", "tsd.task.cancel",
            "tsd.cell.put", "tsd.cell.bulk-create", "tsd.cell.archive",
            "tsd.pick.create", "tsd.pick.take", "tsd.pick.event", "tsd.pick.resolve", "tsd.pick.pack", "tsd.pick.handover", "tsd.pick.cancel",
            "tsd.catalog.create", "tsd.catalog.attach", "tsd.po.send", CutPost,
        };
    }
}
