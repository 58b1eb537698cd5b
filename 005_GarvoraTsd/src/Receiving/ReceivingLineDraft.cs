using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Garvora.Tsd.Receiving
{
    /// <summary>
    /// One receiving line captured on the terminal. Product/quantity/optional
    /// numbers are firm fields; <c>Extra</c> carries the provenance keys a line can hold
    /// as a JSON sidecar.
    /// </summary>
    public sealed record ReceivingLineDraft(
        TsdProduct Product,
        double Qty,
        double? Packs = null,
        IReadOnlyList<string>? Codes = null,
        BatchInput? Batch = null,
        string? Sscc = null,
        bool UsedTyped = false,
        ReceivingNotice? Notice = null,
        string? SubstituteFor = null,
        string? TargetWarehouseId = null)
    {
        /// <summary>Scan codes; empty when none were given.</summary>
        public IReadOnlyList<string> CodeList => Codes ?? [];

        /// <summary>
        /// Builds the JSON sidecar from every provenance key this line holds.
        /// Returns <c>null</c> when none are set.
        /// </summary>
        public JsonObject? Extra()
        {
            JsonObject extra = new();
            // Keys are added only when set, so a consumer must treat a missing key as "not given".
            if (SubstituteFor is not null) extra["substituteFor"] = SubstituteFor;
            if (TargetWarehouseId is not null) extra["targetWarehouseId"] = TargetWarehouseId;
            // Only a non-null batch JSON is added, so a batch whose ToJson returns null leaves no
            // "batch" key.
            JsonObject? batch = Batch?.ToJson();
            if (batch is not null) extra["batch"] = batch;
            if (Packs is double packs) extra["packs"] = packs;
            if (Sscc is not null) extra["sscc"] = Sscc;
            // Returning null rather than an empty object lets callers store no sidecar at all when
            // nothing optional is set; an empty object would still count as a sidecar.
            return extra.Count > 0 ? extra : null;
        }
    }
}
