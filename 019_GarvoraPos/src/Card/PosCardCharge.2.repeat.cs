using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Garvora.Pos.Card;

/// <summary>
/// The terminal's result for one charge; blank fields are left out of its JSON form.
/// </summary>
public sealed record CardTerminalPayment(
    string? DeviceId = null,
    string? Vendor = null,
    string? TransactionId = null,
    string? AuthCode = null,
    string? Rrn = null,
    string? CardBrand = null,
    string? Last4 = null,
    string? EntryMode = null)
{
    public JsonObject ToJson()
    {
        JsonObject obj = new();
        // Null, empty and whitespace-only values are omitted entirely rather than written as empty
        // strings.
        void put(string k, string? v) { if (!string.IsNullOrWhiteSpace(v)) obj[k] = v; }
        put("deviceId", DeviceId);
        put("vendor", Vendor);
        put("transactionId", TransactionId);
        put("authCode", AuthCode);
        put("rrn", Rrn);
        put("cardBrand", CardBrand);
        put("last4", Last4);
        put("entryMode", EntryMode);
        return obj;
    }
}

/// <summary>
/// Card-charge logic for the POS terminal: the per-attempt opId, the risk-log fields, the journal round-trip and the
/// approved-charge reuse check. A null journal storage makes every persistence function a no-op.
/// </summary>
public static partial class PosCardCharge
{
    // ── The opId model ──────────────────────────────────────────────────────────

    /// <summary>The opId for one attempt on an order: a sanitized order slug (at most 40 characters, "new" when empty) plus a random suffix.</summary>
    public static string OpId(string? orderId, string? rand = null)
    {
        // Characters outside A-Z, a-z, 0-9, '_' and '-' are stripped first, so "A/12 3" becomes
        // "A123". A null order id becomes "new".
        string slug = UnsafeOpIdChars().Replace(orderId ?? "new", "");
        if (slug.Length > 40) slug = slug.Substring(0, 40);
        // This check runs after stripping and truncating, so an id made only of unsafe characters
        // still yields the "new" slug.
        if (slug.Length == 0) slug = "new";
        // A caller-supplied rand is appended as is. Otherwise the suffix is the first 16 hex
        // digits of a new GUID, which gives each attempt a distinct opId.
        return "card_" + slug + "_" + (rand ?? Guid.NewGuid().ToString("N")[..16]);
    }
    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex UnsafeOpIdChars();

    /// <summary>The fields for one charge's risk event: the CHARGED amount, the tip, and a detail carrying the terminal opId.
    /// <paramref name="head"/> is the leading failure-class text.</summary>
    public static PosChargeRiskFields RiskFields(PosChargeJournalEntry e, string head)
    {
        // The tip is derived through ChargedMinor, so a negative TipMinor counts as 0. With
        // AmountMinor 1000 and TipMinor 250, the fields are Amount 12.50, TipAmount 2.50 and a
        // detail ending " · tip=2.50".
        long tip = e.ChargedMinor - e.AmountMinor;
        // Invariant culture keeps the decimal point as '.' whatever the host locale is.
        // "tip=unknown" is shown only when no positive tip is known.
        string tipNote = tip > 0 ? " · tip=" + ((decimal)tip / 100).ToString("0.00", CultureInfo.InvariantCulture) : e.TipUnknown ? " · tip=unknown" : "";
        return new PosChargeRiskFields(e.ChargedMinor / 100.0, tip / 100.0,
            head + " · opId=" + e.OpId + tipNote);
    }

    // ── Persistence ────────────────────────────────────────────────────────────

    public static string JournalKey(string? locationId) => "pos-terminal-charge:" + (string.IsNullOrWhiteSpace(locationId) ? "default" : locationId);

    /// <summary>Reads the persisted entry; a missing/corrupt entry reads as null (never a replayed void on garbage).</summary>
    public static PosChargeJournalEntry? ReadJournal(IJournalStorage? storage, string? locationId)
    {
        if (storage is null) return null;
        try
        {
            string? raw = storage.GetItem(JournalKey(locationId));
            if (raw is null) return null;
            PosChargeJournalEntry? e = PosChargeJournalEntry.FromJson(JsonNode.Parse(raw));
            // An entry with a blank opId is treated as no entry, so it can never be reconciled or
            // voided.
            return e is not null && !string.IsNullOrWhiteSpace(e.OpId) ? e : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // Only these exception types read as "no entry". Any other exception propagates to the
            // caller.
            return null;
        }
    }

    /// <summary>Persists the record; a write failure is non-fatal (best-effort).</summary>
    public static void WriteJournal(IJournalStorage? storage, string? locationId, PosChargeJournalEntry e)
    {
        if (storage is null) return;
        // Only IO and access failures are swallowed here. Other exceptions from the storage
        // propagate.
        try { storage.SetItem(JournalKey(locationId), e.ToJson().ToJsonString()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Clears the record, but only if it is still THIS charge (opId guard) — a stale clear never removes a newer record.</summary>
    public static void ClearJournal(IJournalStorage? storage, string? locationId, string opId)
    {
        if (storage is null) return;
        PosChargeJournalEntry? current = ReadJournal(storage, locationId);
        // If no entry can be read (missing or unreadable), the key is still removed. Removal is
        // skipped only when a readable entry belongs to a different opId.
        if (current is not null && current.OpId != opId) return;
        try { storage.RemoveItem(JournalKey(locationId)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The recorded approved charge that can be reused for (orderId, amountMinor) — matched on ORDER + AMOUNT (never just one). Only an entry staged APPROVED is ever
    /// reusable; a same-order, DIFFERENT-amount approved record is never reused.</summary>
    public static PosChargeJournalEntry? ReusableApprovedCharge(PosChargeJournalEntry? e, string? orderId, long amountMinor)
    {
        // A record in the sent stage is never reused, because its result is not yet known.
        if (e is null || e.Stage != PosChargeJournalEntry.StageApproved) return null;
        // A blank order id never matches, even when the record's OrderId is also blank.
        if (string.IsNullOrWhiteSpace(orderId) || e.OrderId != orderId) return null;
        if (e.AmountMinor != amountMinor) return null;
        return e;
    }

    /// <summary>Converts a major-unit amount to minor units, rounding half up.</summary>
    public static long ToMinor(double amount) => JavaRound(amount * 100.0);

    /// <summary>
    /// This rounds half toward positive infinity: 2.5 becomes 3, but -2.5 becomes -2. This differs
    /// from Math.Round's default to-even rounding, which turns 2.5 into 2.
    /// </summary>
    internal static long JavaRound(double x) => (long)Math.Floor(x + 0.5);
}
