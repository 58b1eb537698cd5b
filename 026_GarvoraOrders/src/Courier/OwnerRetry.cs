/*
 * Reads an order's auto-dispatch retry block from JSON, decides whether the order qualifies for
 * automatic courier dispatch, and combines the two into a display state. ViewOf ties these
 * together: order fields go to Eligible, the raw retry JSON goes to Parse, and both results go to
 * ViewFor. The normalize helpers bring configured retry counts and intervals into fixed ranges, or
 * return the defaults when no finite number is found.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Garvora.Orders.Courier
{
    public static class OwnerRetry
    {
        public static readonly IReadOnlyList<string> States = new[] { "scheduled", "assigning", "exhausted", "failed" };
        public const string SettingsField = "autoDispatch";
        public const string CanonField = "autoDispatchRetry";
        public const string MaxRetriesKey = "noCandidateMaxRetries";
        public const string RetrySecKey = "noCandidateRetrySec";
        public const string WaitKey = "customerUnavailableWaitMin";
        public static readonly (int Min, int Max) MaxRetriesRange = (0, 10);
        public static readonly (int Min, int Max) RetrySecRange = (30, 900);
        public const int DefaultMaxRetries = 3;
        public const int DefaultRetrySec = 120;

        public enum View { None, Pending, AttentionExhausted, AttentionFailed }

        public sealed record Block(string Cycle, string State, int Attempt, int MaxRetries, string? DueAt = null);

        public static int NormalizeMaxRetries(JsonElement? raw)
        {
            var n = OwnerLifecycle.FiniteNumber(raw);
            // A missing or non-numeric value gives 3; a number is reduced into the 0–10 range.
            return n is double d ? OwnerLifecycle.TruncClamp(d, MaxRetriesRange.Min, MaxRetriesRange.Max) : DefaultMaxRetries;
        }

        public static int NormalizeRetrySec(JsonElement? raw)
        {
            var n = OwnerLifecycle.FiniteNumber(raw);
            return n is double d ? OwnerLifecycle.TruncClamp(d, RetrySecRange.Min, RetrySecRange.Max) : DefaultRetrySec;
        }

        public static Block? Parse(JsonElement? raw)
        {
            // Anything other than a JSON object gives null, which ViewFor shows as View.None.
            if (raw is not { ValueKind: JsonValueKind.Object } o) return null;
            // A missing or non-string property reads as "", so a numeric state fails the States
            // check below.
            string S(string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
            JsonElement? N(string k) => o.TryGetProperty(k, out var v) ? v : (JsonElement?)null;

            var state = S("state");
            // An empty or unknown state rejects the whole block rather than guessing.
            if (!States.Contains(state)) return null;
            var dueAt = S("dueAt");
            var cycle = S("cycle");
            // attempt defaults to 0 and maxRetries to 3; neither is clamped here, and the int cast
            // drops any fraction. A blank dueAt becomes null.
            return new Block(
                cycle,
                state,
                (int)(OwnerLifecycle.FiniteNumber(N("attempt")) ?? 0),
                (int)(OwnerLifecycle.FiniteNumber(N("maxRetries")) ?? DefaultMaxRetries),
                dueAt.Length > 0 ? dueAt : null
            );
        }

        /// <summary>
        /// All four conditions must hold: a delivery order with no source, a normalized status of
        /// ready or awaiting_pickup, and no courier assigned.
        /// </summary>
        public static bool Eligible(string? orderType, string? source, string? status, string? courierSub) =>
            orderType?.Trim() == "delivery"
            && string.IsNullOrWhiteSpace(source)
            && (OwnerLifecycle.NormStatus(status) is "ready" or "awaiting_pickup")
            && string.IsNullOrWhiteSpace(courierSub);

        /// <summary>
        /// Ineligibility overrides any block. Because Parse admits only the four States values,
        /// anything that is not pending or exhausted here is "failed".
        /// </summary>
        public static View ViewFor(bool eligible, Block? block) =>
            !eligible || block is null
                ? View.None
                : block.State is "scheduled" or "assigning"
                    ? View.Pending
                    : block.State == "exhausted" ? View.AttentionExhausted : View.AttentionFailed;

        public static View ViewOf(Garvora.Core.Models.OrderFile order, string? source) =>
            ViewFor(Eligible(order.OrderType, source, order.Status, order.Courier?.Sub), Parse(OwnerLifecycle.AutoDispatchRetryRaw(order)));
    }
}
