namespace Garvora.Pos.Hotel;

public sealed record PendingHold(
    string OpId,
    string FolioId,
    long AmountMinor,
    string Currency,
    string StartedAt,
    string? DeviceId = null,
    string? Vendor = null)
{
    public System.Text.Json.Nodes.JsonObject ToJson()
    {
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["opId"] = OpId,
            ["folioId"] = FolioId
        };
        // Empty optional fields are left out rather than written as empty strings.
        if (!string.IsNullOrEmpty(DeviceId)) o["deviceId"] = DeviceId;
        if (!string.IsNullOrEmpty(Vendor)) o["vendor"] = Vendor;
        o["amountMinor"] = AmountMinor;
        o["currency"] = Currency;
        o["startedAt"] = StartedAt;
        return o;
    }

    public static PendingHold? FromJson(string? raw)
    {
        // Null, empty or whitespace input means no hold, not an error.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Only malformed JSON becomes null; any other exception still propagates.
        try
        {
            // A non-object root, or a missing opId or folioId, yields null.
            if (System.Text.Json.Nodes.JsonNode.Parse(raw) is not System.Text.Json.Nodes.JsonObject o
                || FolioJson.Str(o, "opId") is not { } opId || FolioJson.Str(o, "folioId") is not { } folioId)
                return null;
            var amount = FolioJson.Num(o, "amountMinor");
            // Zero and negative amounts reject the whole record, as does any value that fails the
            // comparison.
            if (!(amount > 0)) return null;
            // Math.Round uses banker's rounding here, so 1250.5 becomes 1250 and 1251.5 becomes
            // 1252. An absent currency or startedAt becomes an empty string.
            return new PendingHold(opId, folioId, (long)Math.Round(amount),
                FolioJson.Str(o, "currency") ?? "", FolioJson.Str(o, "startedAt") ?? "",
                FolioJson.Str(o, "deviceId"), FolioJson.Str(o, "vendor"));
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>Result of <c>PosHotelSession.PlaceHoldAsync</c>. Named distinctly so Garvora.Pos
/// takes no dependency on the device layer.</summary>
public abstract record PlaceHoldResult
{
    /// <summary>
    /// The private constructor limits the results to the nested records below.
    /// </summary>
    private PlaceHoldResult() { }

    /// <summary>The terminal captured the amount, and the hold is now journalled.</summary>
    public sealed record Held(PosFolioHold Hold) : PlaceHoldResult;
    /// <summary>The terminal declined, or its authorisation was refused.</summary>
    public sealed record Declined(string Reason) : PlaceHoldResult;
    /// <summary>There is no usable terminal (none paired, or a legacy pairing that is not
    /// actionable) — nothing was submitted, so nothing was captured. Cash, or any other means
    /// of payment, is the recovery; do not retry this as a hold against the same terminal.</summary>
    public sealed record Unsupported : PlaceHoldResult
    {
        public static Unsupported Instance { get; } = new();
    }
    /// <summary>The outcome was not reported. The terminal may and may not have captured —
    /// the hold is journalled as <see cref="PendingHold"/> under the returned <see cref="OpId"/>
    /// for reconciliation. A terminal that reported nothing usable lands here too, as does an
    /// outcome reported against a different operation.</summary>
    public sealed record Unknown(string OpId) : PlaceHoldResult;
    /// <summary>The terminal captured the amount, and the hold could NOT be journalled.
    /// The money moved, so the guest was charged — but no record of that was written.</summary>
    public sealed record JournalFailed(string Error) : PlaceHoldResult;
}
