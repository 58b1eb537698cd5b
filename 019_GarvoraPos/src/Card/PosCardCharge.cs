using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Print;

namespace Garvora.Pos.Card;

/// <summary>Outcome of reading the durable journal without conflating missing, corrupt, and storage-unavailable.</summary>
public sealed record JournalRead(
    JournalReadStatus Status,
    PosChargeJournalEntry? Entry = null,
    string? Error = null)
{
    /// <summary>
    /// Missing counts as readable because absence is a known state. Corrupt and Unreadable do not.
    /// </summary>
    public bool Readable => Status is JournalReadStatus.Missing or JournalReadStatus.Valid;

    public static JournalRead Missing { get; } = new(JournalReadStatus.Missing);
}

/// <summary>PAN-free card-reader payment evidence from a terminal adapter, shared by every POS driver.</summary>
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
    public JsonObject ToJson() {
        var o = new JsonObject();
        Put(o, "deviceId", DeviceId);
        Put(o, "vendor", Vendor);
        Put(o, "transactionId", TransactionId);
        Put(o, "authCode", AuthCode);
        Put(o, "rrn", Rrn);
        Put(o, "cardBrand", CardBrand);
        Put(o, "last4", Last4);
        Put(o, "entryMode", EntryMode);
        return o;
    }

    /// <summary>
    /// Null or whitespace values are left out rather than written as JSON null.
    /// </summary>
    private static void Put(JsonObject o, string k, string? v) {
        if (!string.IsNullOrWhiteSpace(v)) o[k] = v;
    }
}

/// <summary>
/// Card-charge decision + recovery logic shared by every POS driver — the driver supplies the
/// record write, toast and reconcile UX. Journal entry shape is the CL store's
/// <c>pos-terminal-charge:&lt;locationId&gt;</c> entry (storage-neutral).
/// </summary>
public static partial class PosCardCharge
{
    /// <summary>First state seen from the terminal charge; the driver renders toast/dialog from the decision.</summary>
    public static PosChargeDecision DecideCharge(TerminalOutcome<TerminalChargeResult> outcome) {
        // Skipped is checked before Result, and Manual is checked before the outcome string.
        if (outcome.Skipped) return new PosChargeDecision.Unavailable(outcome.Error);
        var res = outcome.Result;
        if (res is { Manual: true }) return PosChargeDecision.Manual.Instance;
        // A null result or any other outcome string maps to Reconcile, because the charge state is
        // not known.
        return res?.Outcome switch {
            "approved" => new PosChargeDecision.Approved(res),
            "declined" or "cancelled" => new PosChargeDecision.Declined(res.DeclineReason),
            _ => PosChargeDecision.Reconcile.Instance
        };
    }

    /// <summary>Resolve an uncertain charge's last-known terminal transaction, if any.</summary>
    public static PosReconcileDecision DecideReconcile(TerminalOutcome<TerminalTransactionStatus> rc) {
        var r = rc.Result;
        // Both Ok and Found must hold. Everything else, including unrecognised outcomes, falls
        // through to Unknown.
        if (rc.Ok && r is { Found: true }) {
            if (r.Outcome == "approved")
                return new PosReconcileDecision.Approved(r.TransactionId, r.TipMinor, r.TipUnknown);
            if (r.Outcome is "declined" or "cancelled")
                // Cancelled is a no-card outcome: nothing was charged.
                return PosReconcileDecision.Declined.Instance;
        }
        return PosReconcileDecision.Unknown.Instance;
    }

    [GeneratedRegex("[^A-Za-z0-9_-]")]
    private static partial Regex UnsafeOpIdChars();

    /// <summary>
    /// Driver-neutral charge request id (<c>card_&lt;orderId&gt;_&lt;hex&gt;</c>): the adapter forwards it to
    /// the bridge's retry dedupe and the journal correlates a processor return to the order with it.
    /// </summary>
    /// <param name="rand">Injectable random suffix (tests); defaults to 8 random bytes in hex.</param>
    public static string OpId(string? orderId, string? rand = null) {
        // A null orderId is treated as "new".
        var safe = UnsafeOpIdChars().Replace(orderId ?? "new", "");
        if (safe.Length > 40) safe = safe[..40];
        if (safe.Length == 0) safe = "new";
        // The suffix is the first 16 hex characters of a new Guid. The order of steps matters:
        // strip, cut to 40, then fall back. "A/B#12" gives "AB12", and "#/" strips to empty so it
        // becomes "new".
        return $"card_{safe}_{rand ?? Guid.NewGuid().ToString("N")[..16]}";
    }

    /// <summary>
    /// Risk-event fields for a charged entry: amounts as major number + compact display string. The
    /// driver builds its record with these (and adds its own terminal/surface keys).
    /// </summary>
    public static PosChargeRiskFields RiskFields(PosChargeJournalEntry e, string head) {
        // The tip is the charged amount minus the order amount. With an amount of 1000 and 1150
        // charged, the tip is 150 and the note reads " · tip=1.50". Invariant culture keeps "." as
        // the separator in every locale.
        long tip = e.ChargedMinor - e.AmountMinor;
        var tipPart = tip > 0
            ? " · tip=" + (tip / 100m).ToString("0.00", CultureInfo.InvariantCulture)
            : (e.TipUnknown ? " · tip=unknown" : "");
        // The tip field passes the raw difference, while the note only shows it when it is
        // positive.
        return new PosChargeRiskFields(e.ChargedMinor / 100d, tip / 100d, head + " · opId=" + e.OpId + tipPart);
    }

    /// <summary>
    /// Durable-journal key <c>pos-terminal-charge:&lt;locationId&gt;</c>: one entry per location.
    /// </summary>
    public static string JournalKey(string? locationId)
        => "pos-terminal-charge:" + (string.IsNullOrWhiteSpace(locationId) ? "default" : locationId);

    /// <summary>
    /// Only these exception types count as storage faults. Any other exception propagates to the
    /// caller.
    /// </summary>
    internal static bool IsStorageFault(Exception ex)
        => ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException
            or NotSupportedException or ArgumentException or InvalidOperationException;

    /// <summary>
    /// Single authority for reading the durable uncertain-charge journal: every POS driver observes/restores
    /// charges through this helper so missing, corrupt and unavailable storage stay distinct.
    /// </summary>
    public static JournalRead ReadJournalState(IJournalStorage? storage, string? locationId) {
        // Null storage reports Unreadable rather than Missing, so an unconfigured store never
        // reads as "no pending charge".
        if (storage == null) return new JournalRead(JournalReadStatus.Unreadable, null, "card journal storage is not configured");
        string? raw;
        try {
            raw = storage.GetItem(JournalKey(locationId));
        } catch (Exception ex) when (IsStorageFault(ex)) {
            return new JournalRead(JournalReadStatus.Unreadable, null, ex.Message);
        }
        // Only a null from storage means Missing. An empty string goes on to the parser.
        if (raw == null) return JournalRead.Missing;
        try {
            var entry = PosChargeJournalEntry.FromJson(JsonNode.Parse(raw));
            // Parsed JSON with a blank OpId counts as Corrupt, not Valid.
            return entry != null && !string.IsNullOrWhiteSpace(entry.OpId)
                ? new JournalRead(JournalReadStatus.Valid, entry)
                : new JournalRead(JournalReadStatus.Corrupt, null, "card journal entry has no required fields");
        } catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException) {
            return new JournalRead(JournalReadStatus.Corrupt, null, ex.Message);
        }
    }

    public static PosChargeJournalEntry? ReadJournal(IJournalStorage? storage, string? locationId)
        => ReadJournalState(storage, locationId).Entry;

    /// <summary>Durable write before capture; false means "storage unavailable" (the driver blocks the charge).</summary>
    public static bool WriteJournal(IJournalStorage? storage, string? locationId, PosChargeJournalEntry e)
        => TryWriteJournal(storage, locationId, e, out _);

    /// <summary>Durable write with the storage fault surfaced so the driver can name it in the guidance toast.</summary>
    public static bool TryWriteJournal(IJournalStorage? storage, string? locationId, PosChargeJournalEntry e, out string? error) {
        error = null;
        if (storage == null) { error = "card journal storage is not configured"; return false; }
        try {
            // This overwrites whatever entry the location already has, since there is one key per
            // location.
            storage.SetItem(JournalKey(locationId), e.ToJson().ToJsonString());
            return true;
        } catch (Exception ex) when (IsStorageFault(ex)) {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>Remove an entry only if it is the one we cleared (lost another-tab race); errors → kept.</summary>
    public static bool ClearJournal(IJournalStorage? storage, string? locationId, string opId) {
        var key = JournalKey(locationId);
        var read = ReadJournalState(storage, locationId);
        switch (read.Status) {
            case JournalReadStatus.Missing:
                return true;
            case JournalReadStatus.Valid:
                if (read.Entry!.OpId != opId) return true; // Lost another-tab race.
                try {
                    storage!.RemoveItem(key);
                    return true;
                } catch (Exception ex) when (IsStorageFault(ex)) {
                    return false; // Kept for the next boot.
                }
            // Corrupt and Unreadable both return false, so the entry stays in place.
            default:
                return false;
        }
    }

    /// <summary>Preserve an unreadable entry instead of guessing from its string shape.</summary>
    public static bool SetAsideCorruptJournal(IJournalStorage? storage, string? locationId, string tag, out string? error) {
        error = null;
        var read = ReadJournalState(storage, locationId);
        if (read.Status == JournalReadStatus.Missing) return true;
        // Valid and Unreadable entries are never moved aside, only Corrupt ones.
        if (read.Status != JournalReadStatus.Corrupt) { error = read.Error ?? "card journal entry is not corrupt"; return false; }
        try {
            var key = JournalKey(locationId);
            // A Corrupt status is only reached when storage was non-null, so the null-forgiving
            // operator holds here.
            storage!.SetAside(key, key + ":corrupt-" + tag);
            // Success is confirmed by re-reading the key. If the key still holds anything after
            // the set-aside, the call returns false.
            return ReadJournalState(storage, locationId).Status == JournalReadStatus.Missing;
        } catch (Exception ex) when (IsStorageFault(ex)) {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// An approved prior charge that <b>exactly</b> matches this order + amount, or null. Reuse
    /// only on exact amount and order.
    /// </summary>
    public static PosChargeJournalEntry? ReusableApprovedCharge(PosChargeJournalEntry? e, string orderId, long amountMinor) {
        // Only the "approved" stage is reused. A blank orderId never matches, even against a blank
        // entry.
        if (e == null || e.Stage != "approved") return null;
        if (string.IsNullOrWhiteSpace(orderId) || e.OrderId != orderId) return null;
        if (e.AmountMinor != amountMinor) return null;
        return e;
    }

    /// <summary>Decimal major amount → minor units (cents), halves rounded up.</summary>
    public static long ToMinor(double amount) => JavaRound(amount * 100d);

    /// <summary>Math.Floor(x + 0.5): halves round towards positive infinity.</summary>
    internal static long JavaRound(double x) => (long)Math.Floor(x + 0.5);
}

/// <summary>
/// Tolerant readers for driver-typed card-charge payloads (the in-tab object shapes). Shared by every POS driver:
/// one lenient rule set for parity across drivers. Not for the bridge's raw responses, which have their
/// own strict rules (<c>PosDeviceBridgeResponses</c>).
/// </summary>
internal static class CardJson
{
    /// <summary>
    /// Non-string values, including numbers, yield null rather than being converted.
    /// </summary>
    public static string? Str(JsonObject o, string k)
        => o[k] is JsonValue { } v && v.GetValueKind() == System.Text.Json.JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Only JSON true or the exact string "true" counts as true. "True", 1 and absent fields are
    /// false.
    /// </summary>
    public static bool Bool(JsonObject o, string k)
        => o[k] is JsonValue { } v && (v.GetValueKind() == System.Text.Json.JsonValueKind.True
            || (v.GetValueKind() == System.Text.Json.JsonValueKind.String && v.GetValue<string>() == "true"));

    /// <summary>
    /// Zero is returned for absent and invalid fields alike. Use TryLong where the two must differ.
    /// </summary>
    public static long Long(JsonObject o, string k) => TryLong(o, k, out var v) ? v : 0L;

    /// <summary>
    /// Number-or-numeric-string → long, or false when the field is absent/NaN/fractional. Runtime-bound
    /// (restored) values can arrive as a string or a fractional (3.7) number; truncating-to-0 would fabricate
    /// a payable state instead of "amount not finite".
    /// </summary>
    public static bool TryLong(JsonObject o, string k, out long value) {
        value = 0;
        if (o[k] is not JsonValue v) return false;
        if (v.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            return v.TryGetValue(out value) || TryWhole(v, out value);
        return v.GetValueKind() == System.Text.Json.JsonValueKind.String
            && long.TryParse(v.GetValue<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    public static bool IsTrue(JsonObject? o, string k) => o != null && Bool(o, k);

    public static JsonObject? ParseObject(string? raw) {
        if (raw == null) return null;
        // Valid JSON that is not an object, such as an array, yields null. Only JsonException is
        // caught.
        try { return JsonNode.Parse(raw) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>The {ok:false,error} envelope's error string, or null (rejection/absence).</summary>
    public static string? BridgeError(string? raw) {
        var o = ParseObject(raw);
        // A blank or non-string error yields null.
        return o != null && Str(o, "error") is { } e && !string.IsNullOrWhiteSpace(e) ? e : null;
    }

    private static bool TryWhole(JsonValue v, out long value) {
        value = 0;
        // NaN fails the d == Math.Floor(d) test, but infinity passes it, so infinity needs its own
        // check. 3.7 fails here, while 1500.0 gives 1500.
        if (!v.TryGetValue(out double d) || d != Math.Floor(d) || double.IsInfinity(d)) return false;
        value = (long)d;
        return true;
    }
}
