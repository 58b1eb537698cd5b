using System.Text.Json.Nodes;

namespace Garvora.Sync
{
    /// <summary>
    /// Full-document ordered-record replication. A feed exchanges <b>one frame</b>
    /// carrying the entire current document plus version meta - never per-operation
    /// history. The receiver replaces the record only when the incoming feed
    /// causally supersedes it. Snapshot+ops remains the delta/proof path; this is
    /// the complete-document path for feeds such as table allocations.
    /// </summary>
    public sealed record LanOrderDocMeta(LanFeedMeta Feed, long Rev, bool Current, bool Local)
    {
        /// <summary>Canonical when the document is current, authoritative, and has no
        /// missing/pending provenance - safe to republish as full state.</summary>
        public bool Canon => Current && !Feed.Stale && !Local
            && Feed.IncludedOperationIds.Count == 0 && Feed.PendingCount == 0;

        public static LanOrderDocMeta? FromJson(JsonObject? o)
        {
            // Returns null when the object is absent or has no parsable feed meta.
            var feed = o is null ? null : LanFeedMeta.FromJson(o);
            if (feed is null) return null;
            // A missing "rev" reads as 0. A missing "current" or "local" reads as false, so such a
            // document is never Canon.
            return new LanOrderDocMeta(feed,
                LanJson.LanLong(o, "rev") ?? 0,
                LanJson.LanBool(o, "current") ?? false,
                LanJson.LanBool(o, "local") ?? false);
        }
    }

    public sealed record LanOrderDoc(string OrderId, string Tag, LanOrderDocMeta Meta,
        JsonObject Data, string FromNode, long ReceivedAtMs);
}
