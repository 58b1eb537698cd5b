using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.PayLink;

/// <summary>
/// A request for an <c>awaiting_payment</c> order arriving over a payment link.
/// </summary>
/// <param name="Channel">The channel the request came in on.</param>
/// <param name="Contact">The customer's phone as the caller stated it.</param>
/// <param name="At">When the provider said it fired.</param>
/// <param name="PaymentId">The payment id the provider announced.</param>
public sealed record PayLinkInput(string? Channel = null, string? Contact = null, DateTimeOffset? At = null,
    string? PaymentId = null);

/// <summary>
/// The outcome of a pay-link request: <see cref="Result"/> is "ok" or "refused".
/// </summary>
public sealed record PayLinkOutcome(string Result, string? Refusal = null, JsonObject? Order = null,
    JsonObject? Notify = null, JsonArray? Fiscal = null, bool Idempotent = false,
    bool DuplicateRefund = false)
{
    public bool IsOk => Result == "ok";

    /// <summary>
    /// A refused outcome carrying <paramref name="code"/> as the refusal.
    /// </summary>
    public static PayLinkOutcome No(string code) => new("refused", code);

    /// <summary>
    /// The HTTP answer: <c>result</c> always, the other keys only when they are set.
    /// </summary>
    public JsonObject ToJson()
    {
        var o = new JsonObject { ["result"] = Result };
        if (Refusal != null) o["refusal"] = Refusal;
        // These flags are written only when true, so a missing key means false.
        if (Idempotent) o["idempotent"] = true;
        if (DuplicateRefund) o["duplicateRefund"] = true;
        // Cloning is required because a JsonNode can have only one parent. Attaching the record's
        // own node would throw if it already has a parent, and would tie it to this reply. Cloning
        // also lets ToJson run more than once.
        if (Order != null) o["order"] = Order.DeepClone();
        if (Notify != null) o["notify"] = Notify.DeepClone();
        if (Fiscal != null) o["fiscal"] = Fiscal.DeepClone();
        // An empty riskEvents array is added only for an ok outcome that carries a notification.
        if (IsOk && Notify != null) o["riskEvents"] = new JsonArray();
        return o;
    }
}
