/*
 * Reads the auto-dispatch retry settings and a per-order retry block from JSON, then decides how a
 * courier retry is shown. SettingsOf normalizes the retry budgets to fixed ranges, falling back to
 * defaults. Parse accepts a block only when its state is known. Eligible and ViewOf combine an
 * order's fields with a parsed block to choose a view.
 */
namespace Garvora.Delivery.Lifecycle;

using System.Text.Json.Nodes;

/// <summary>Timed courier-retry resume contract.</summary>
public static class DeliveryRetry
{
    /// <summary>Canon's retry switch + budgets live under the FS's auto_dispatch settings.</summary>
    public const string SettingsField = "autoDispatch";
    public const string CanonField = "autoDispatchRetry";
    public const string MaxRetriesKey = "noCandidateMaxRetries";
    public const string RetrySecKey = "noCandidateRetrySec";
    public const int DefaultMaxRetries = 3;
    public const int DefaultRetrySec = 120;
    public const int MaxRetriesMin = 0;
    public const int MaxRetriesMax = 10;
    public const int RetrySecMin = 30;
    public const int RetrySecMax = 900;

    public static readonly IReadOnlyList<string> States = ["scheduled", "assigning", "exhausted", "failed"];

    /// <summary>
    /// When FiniteNumber yields no number, the default of 3 is used. Otherwise the value goes to
    /// TruncClamp with the range 0 to 10.
    /// </summary>
    public static int NormalizeMaxRetries(JsonNode? raw)
        => CourierLifecycle.FiniteNumber(raw) is { } n
            ? CourierLifecycle.TruncClamp(n, MaxRetriesMin, MaxRetriesMax)
            : DefaultMaxRetries;

    /// <summary>
    /// The same pattern is applied with the range 30 to 900 and a default of 120.
    /// </summary>
    public static int NormalizeRetrySec(JsonNode? raw)
        => CourierLifecycle.FiniteNumber(raw) is { } n
            ? CourierLifecycle.TruncClamp(n, RetrySecMin, RetrySecMax)
            : DefaultRetrySec;

    public sealed record Settings(bool Enabled, int MaxRetries, int RetrySec);

    public static Settings SettingsOf(JsonNode? autoDispatch)
    {
        var obj = autoDispatch as JsonObject;
        var enabled = obj?["enabled"] as JsonValue;
        return new Settings(
            enabled?.GetValueKind() == System.Text.Json.JsonValueKind.True,
            NormalizeMaxRetries(obj?[MaxRetriesKey]),
            NormalizeRetrySec(obj?[RetrySecKey]));
    }

    public sealed record Block(string Cycle, string State, int Attempt, int MaxRetries,
        string? DueAt = null, string? Reason = null, string? ProposedSub = null);

    public static Block? Parse(JsonNode? raw)
    {
        if (raw is not JsonObject obj) return null;

        var state = CourierLifecycle.S(obj, "state");
        // A missing or unknown state makes the whole block null.
        if (!States.Contains(state)) return null;

        return new Block(
            Cycle: CourierLifecycle.S(obj, "cycle"),
            State: state,
            Attempt: CourierLifecycle.FiniteNumber(obj["attempt"]) is { } a ? (int)a : 0,
            MaxRetries: CourierLifecycle.FiniteNumber(obj["maxRetries"]) is { } m ? (int)m : DefaultMaxRetries,
            DueAt: CourierLifecycle.Opt(obj, "dueAt"),
            Reason: CourierLifecycle.Opt(obj, "reason"),
            ProposedSub: CourierLifecycle.Opt(obj, "proposedSub"));
    }

    static readonly HashSet<string> EligibleStatuses = new() { "ready", "awaiting_pickup" };

    /// <summary>
    /// An order is eligible only when it is a delivery order, its source is blank, its normalized
    /// status is "ready" or "awaiting_pickup", and its courierSub is blank.
    /// </summary>
    public static bool Eligible(string? orderType, string? source, string? status, string? courierSub)
        => orderType?.Trim() == "delivery"
           && string.IsNullOrWhiteSpace(source)
           && EligibleStatuses.Contains(CourierLifecycle.NormStatus(status))
           && string.IsNullOrWhiteSpace(courierSub);

    public enum View { None, Pending, AttentionExhausted, AttentionFailed }

    public static View ViewOf(bool eligible, Block? block)
    {
        if (!eligible || block == null) return View.None;
        return block.State switch
        {
            "scheduled" or "assigning" => View.Pending,
            "exhausted" => View.AttentionExhausted,
            _ => View.AttentionFailed,
        };
    }
}
