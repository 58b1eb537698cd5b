using Garvora.Core.Models;

namespace Garvora.Core.Signal;

/// <summary>Confirmation helpers over <see cref="SignalResult"/>.</summary>
public static class SignalResults
{
    /// <summary>Every point marked the order; <b>true</b> only when all confirmed.</summary>
    public static bool IsConfirmed(this SignalResult r) => r.Success && r.DeliveryStatus == "success";
    /// <summary>Accepted but the mark write is still pending — retry later for confirmation.</summary>
    public static bool IsQueued(this SignalResult r) => r.Success && r.DeliveryStatus == "pending";

    /// <summary>The single result worth surfacing for a multi-point delivery.</summary>
    public static SignalResult Worst(IReadOnlyList<SignalResult> results) =>
        results.FirstOrDefault(r => !r.Success)
        ?? results.FirstOrDefault(IsQueued)
        ?? (results.Count > 0
            ? results[^1]
            : new SignalResult(true, "success", null, null, null));
}
